/*
 * Declares a collection of documents that only reports how many it holds.
 */
namespace Corel.Interop.VGCore;

public interface Documents
{
	int Count { get; }
}
