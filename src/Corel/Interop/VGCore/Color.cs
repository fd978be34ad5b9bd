/*
 * Declares a color whose one operation compares it with another color.
 */
namespace Corel.Interop.VGCore;

public interface Color
{
	bool IsSame(Color Color);
}
