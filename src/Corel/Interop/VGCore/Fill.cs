/*
 * Declares a shape's fill: its kind, its uniform color, applying a color and copying another fill.
 */
namespace Corel.Interop.VGCore;

public interface Fill
{
	cdrFillType Type { get; }
	Color UniformColor { get; }
	void ApplyUniformFill(Color Color);
	void CopyAssign(Fill Source);
}
