/*
 * Declares one subpath of a curve and gives access to its nodes.
 */
namespace Corel.Interop.VGCore;

public interface SubPath
{
	Nodes Nodes { get; }
}
