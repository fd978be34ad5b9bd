/*
 * Declares a list of paragraphs whose indexer takes a start index and a count.
 */
namespace Corel.Interop.VGCore;

public interface TextRanges
{
	TextRange this[int Index, int Count] { get; }
	int Count { get; }
}
