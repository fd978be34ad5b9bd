/*
 * Declares a curve's list of subpaths, indexed by position and counted.
 */
namespace Corel.Interop.VGCore;

public interface SubPaths
{
	SubPath this[int Index] { get; }
	int Count { get; }
}
