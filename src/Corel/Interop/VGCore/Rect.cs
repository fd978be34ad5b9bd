/*
 * Declares a rectangle type with no members, which appears as the type of the export-area
 * argument.
 */
namespace Corel.Interop.VGCore;

public interface Rect
{
}
