/*
 * Declares a window whose only operation is refreshing its display.
 */
namespace Corel.Interop.VGCore;

public interface Window
{
	void Refresh();
}
