/*
 * Declares a palette-options type with no members, used as the type of an export argument.
 */
namespace Corel.Interop.VGCore;

public interface StructPaletteOptions
{
}
