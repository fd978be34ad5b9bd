/*
 * Declares a node of a curve, which reports its X and Y position.
 */
namespace Corel.Interop.VGCore;

public interface Node
{
	double PositionX { get; }
	double PositionY { get; }
}
