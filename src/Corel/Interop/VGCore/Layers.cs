/*
 * Declares a page's collection of layers, indexed by position and counted.
 */
namespace Corel.Interop.VGCore;

public interface Layers
{
	Layer this[int Index] { get; }
	int Count { get; }
}
