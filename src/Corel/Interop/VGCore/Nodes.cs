/*
 * Declares a subpath's list of nodes, indexed by position and counted.
 */
namespace Corel.Interop.VGCore;

public interface Nodes
{
	Node this[int Index] { get; }
	int Count { get; }
}
