/*
 * Declares the layer type without adding members to IVGLayer.
 */
namespace Corel.Interop.VGCore;

public interface Layer : IVGLayer
{
}
