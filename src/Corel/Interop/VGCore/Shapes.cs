/*
 * Declares a list of shapes, indexed by position, that can return all of them as a range.
 */
namespace Corel.Interop.VGCore;

public interface Shapes
{
	Shape this[int Index] { get; }
	int Count { get; }
	ShapeRange All();
}
