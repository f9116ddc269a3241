/*
 * CSV export options: adds nothing, passes source name, target name and dataset unchanged to the
 * base export options.
 */
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.CommandContracts.Options
{
    public sealed class CsvExportOptions(
        string sourceFileName,
        string targetFileName,
        DataFrameEntity dataset) : ExportOptions(sourceFileName, targetFileName, dataset)
    {
    }
}
