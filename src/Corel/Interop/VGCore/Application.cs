namespace Corel.Interop.VGCore;

public interface Application
{
	Documents Documents { get; }
	Document ActiveDocument { get; }
	Window ActiveWindow { get; }
	ShapeRange ActiveSelectionRange { get; }
	bool Optimization { get; set; }
	bool EventsEnabled { get; set; }
	Color CreateRGBColor(int Red, int Green, int Blue);
	ShapeRange CreateShapeRange();
	void Refresh();
}
