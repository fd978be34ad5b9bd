/*
 * Declares a set of shapes handled as one unit. It offers combined bounds, adding shapes, copying,
 * deletion, duplication, moving, stacking, resizing, grouping, and placement inside a PowerClip
 * container.
 */
namespace Corel.Interop.VGCore;

public interface ShapeRange
{
	Shape this[int Index] { get; }
	int Count { get; }
	Application Application { get; }
	double LeftX { get; }
	double RightX { get; }
	double TopY { get; }
	double BottomY { get; }
	double SizeWidth { get; }
	double SizeHeight { get; }
	int Add(Shape Shape);
	void AddRange(ShapeRange ShapeRange);
	void AddToPowerClip(Shape PowerClipContainer, cdrTriState CenterInContainer);
	void Copy();
	void Delete();
	ShapeRange Duplicate(double OffsetX, double OffsetY);
	void Move(double DeltaX, double DeltaY);
	void MoveToLayer(Layer Layer);
	void OrderToFront();
	void SetSizeEx(double CenterX, double CenterY, double Width, double Height);
	Shape Group();
}
