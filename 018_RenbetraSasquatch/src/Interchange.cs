/*
 * Defines the records shared by interchange writers: diagnostics, progress reports, write results
 * and size limits. The CSV and Excel option records inherit the common limits. When no resource
 * options are set, the writer limits fall back to a default. An extension swaps in new resources
 * while keeping the derived record type.
 */
namespace Renbetra.Sasquatch;

using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;

public readonly record struct InterchangeDiagnostic(
    string Code,
    string Message,
    long Count = 1,
    int? ColumnIndex = null);

public readonly record struct InterchangeProgress(long CompletedRows, long TotalRows, bool IsCompleted);

public sealed record InterchangeWriteResult(long RowCount, IReadOnlyList<InterchangeDiagnostic> Diagnostics);

public record InterchangeWriterLimits
{
    public WriterResourceOptions? Resources { get; init; }


    /// <summary>
    /// Resolves a null Resources to WriterResourceOptions.Default, so internal readers always get
    /// an instance.
    /// </summary>
    internal WriterResourceOptions Limits => this.Resources ?? WriterResourceOptions.Default;
    /// <summary>
    /// Defaults to 16 MiB, which is 16,777,216 bytes.
    /// </summary>
    public int MaximumValueBytes { get; init; } = 16 * 1024 * 1024;
    /// <summary>
    /// The 64L literal keeps the product in long; 64 GiB is 68,719,476,736 bytes, which exceeds
    /// int.MaxValue.
    /// </summary>
    public long MaximumOutputBytes { get; init; } = 64L * 1024 * 1024 * 1024;
}

internal static class InterchangeWriterLimitsExtensions
{
    /// <summary>
    /// Returns a copy via with, leaving the options unchanged; the copy keeps the options' own type.
    /// </summary>
    internal static T WithResources<T>(this T limits, WriterResourceOptions resources) where T : InterchangeWriterLimits
        => (T)((InterchangeWriterLimits)limits with { Resources = resources });
}

public sealed record CsvWriterOptions : InterchangeWriterLimits
{
    /// <summary>
    /// The encoding writes no byte order mark of its own and throws on invalid characters instead
    /// of substituting them.
    /// </summary>
    public Encoding Encoding { get; init; } = new UTF8Encoding(false, true);
    public bool EmitByteOrderMark { get; init; }
    public char Delimiter { get; init; } = ',';
    public bool IncludeHeader { get; init; } = true;
    public string NewLine { get; init; } = "\r\n";
    public string NullRepresentation { get; init; } = "";
    public bool IncludeMissingCompanions { get; init; } = true;
    public bool Overwrite { get; init; }
}

public sealed record ExcelWriterOptions : InterchangeWriterLimits
{
    public string WorksheetName { get; init; } = "Data";
    public bool IncludeHeader { get; init; } = true;
    public ExcelRowOverflowPolicy RowOverflow { get; init; }
    public ExcelPrecisionPolicy Precision { get; init; }
    public bool ShadeMissingCells { get; init; } = true;
    public bool IncludeMissingCompanions { get; init; } = true;
    public bool Overwrite { get; init; }
}
