/*
 * Declares the handle an export returns; calling Finish carries out that export.
 */
namespace Corel.Interop.VGCore;

public interface ExportFilter
{
	void Finish();
}
