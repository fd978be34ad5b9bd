/*
 * Declares the shape operations the program uses. These are identity and kind, bounding edges,
 * center and size, children, PowerClip contents, text, fill, outline and effects. It also covers
 * deleting, duplicating, moving, changing layers, stacking, resizing, rotating and intersecting.
 */
namespace Corel.Interop.VGCore;

public interface Shape
{
	Application Application { get; }
	string Name { get; set; }
	int StaticID { get; }
	cdrShapeType Type { get; }
	Page Page { get; }
	Layer Layer { get; }
	double LeftX { get; }
	double RightX { get; }
	double TopY { get; }
	double BottomY { get; }
	double CenterX { get; }
	double CenterY { get; }
	double SizeWidth { get; }
	double SizeHeight { get; }
	Shapes Shapes { get; }
	PowerClip PowerClip { get; }
	Text Text { get; }
	Fill Fill { get; }
	Outline Outline { get; }
	Effects Effects { get; }
	Curve DisplayCurve { get; }
	void Delete();
	Shape Duplicate(double OffsetX, double OffsetY);
	void Move(double DeltaX, double DeltaY);
	void MoveToLayer(Layer Layer);
	void OrderToFront();
	void OrderToBack();
	void SetSize(double Width, double Height);
	void SetSizeEx(double CenterX, double CenterY, double Width, double Height);
	void Rotate(double Angle);
	/// <summary>
	/// LeaveSource and LeaveTarget choose whether each input shape survives the intersection.
	/// </summary>
	Shape Intersect(Shape TargetShape, bool LeaveSource, bool LeaveTarget);
}
