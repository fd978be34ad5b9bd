/*
 * Declares a page: its name, position, layers, left and top edges, activation, deletion and
 * resizing.
 */
namespace Corel.Interop.VGCore;

public interface Page
{
	string Name { get; set; }
	int Index { get; }
	Layers Layers { get; }
	Layer ActiveLayer { get; }
	double LeftX { get; }
	double TopY { get; }
	void Activate();
	void Delete();
	void SetSize(double Width, double Height);
}
