/*
 * Declares the document type without adding members to IVGDocument.
 */
namespace Corel.Interop.VGCore;

public interface Document : IVGDocument
{
}
