namespace Corel.Interop.VGCore;

/// <summary>
/// The CorelDRAW object model as the add-in calls it, here and in the files beside this one: only the
/// members the add-in uses, and the enum values cdrOutline and cdrParagraphText, which the CorelDRAW
/// stand-in gives its shapes. The Guids, DispIds and enum values of the application's type library
/// are not known here, so none are given.
/// </summary>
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
