/*
 * Declares a text range with readable and writable text and alignment, plus its paragraphs.
 */
namespace Corel.Interop.VGCore;

public interface TextRange
{
	string Text { get; set; }
	cdrAlignment Alignment { get; set; }
	TextRanges Paragraphs { get; }
}
