namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Refusing to package a part that cannot write. Carries the part and its report so a
/// caller can show the report and explain.
/// </summary>
public sealed class PackagePartBlockedException : System.InvalidOperationException
{
    /// <param name="part">The part that did not write.</param>
    /// <param name="report">Its report, with the issues that stopped it.</param>
    public PackagePartBlockedException(PackagePart part, DatasetExportReport report)
        : base("This part cannot be written: " +
               string.Join("; ", report.Diagnostics.Select(i => i.Message)))
    {
        // The message is fixed at construction by joining the report's issue messages with "; ".
        // With no issues it ends right after the colon, so callers should read Report for the
        // details.
        Part = part;
        Report = report;
    }

    /// <summary>The part that did not write.</summary>
    public PackagePart Part { get; }

    /// <summary>Its report, with the issues that stopped it.</summary>
    public DatasetExportReport Report { get; }
}
