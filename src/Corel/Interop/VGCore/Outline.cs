/*
 * Declares a shape's outline: its kind and width, removing it, and copying another outline.
 */
namespace Corel.Interop.VGCore;

public interface Outline
{
	cdrOutlineType Type { get; }
	double Width { get; }
	void SetNoOutline();
	void CopyAssign(Outline Source);
}
