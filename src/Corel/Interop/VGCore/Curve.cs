/*
 * Declares a curve that reports whether it is closed and lists its subpaths.
 */
namespace Corel.Interop.VGCore;

public interface Curve
{
	bool Closed { get; }
	SubPaths SubPaths { get; }
}
