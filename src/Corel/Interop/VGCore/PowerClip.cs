/*
 * Declares a PowerClip's contents and an operation that takes them back out.
 */
namespace Corel.Interop.VGCore;

public interface PowerClip
{
	Shapes Shapes { get; }
	ShapeRange ExtractShapes();
}
