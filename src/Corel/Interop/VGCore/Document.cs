namespace Corel.Interop.VGCore;

public interface Document : IVGDocument
{
	Page ActivePage { get; }
	Layer ActiveLayer { get; }
}
