/*
 * Declares a collection of effects, indexed by position and counted.
 */
namespace Corel.Interop.VGCore;

public interface Effects
{
	Effect this[int Index] { get; }
	int Count { get; }
}
