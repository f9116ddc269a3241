/*
 * Import options for R sources, adding nothing to the shared base settings.
 */
namespace Renbetra.Data;

public sealed class RImportOptions : ImportOptions
{
    public RImportOptions(string sourceFileName)
        : base(sourceFileName)
    {
    }
}
