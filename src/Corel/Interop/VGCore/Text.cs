/*
 * Declares a text object with its kind, artistic or paragraph, and its whole story.
 */
namespace Corel.Interop.VGCore;

public interface Text
{
	cdrTextType Type { get; }
	TextRange Story { get; }
}
