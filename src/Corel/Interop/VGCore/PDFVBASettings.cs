/*
 * Declares the PDF publishing options the program reads or sets: the range, the page list, the
 * color mode and downsampling.
 */
namespace Corel.Interop.VGCore;

public interface PDFVBASettings
{
	pdfExportRange PublishRange { get; set; }
	string PageRange { get; set; }
	pdfColorMode ColorMode { get; set; }
	bool DownsampleColor { get; set; }
	bool DownsampleGray { get; set; }
	bool DownsampleMono { get; set; }
}
