/*
 * Declares a document's collection of pages, indexed by position and counted.
 */
namespace Corel.Interop.VGCore;

public interface Pages
{
	Page this[int Index] { get; }
	int Count { get; }
}
