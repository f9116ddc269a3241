using Apache.Arrow;
using Array = System.Array;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>
/// A reusable XPORT conversion result holding the prepared input, options, missing-value plan,
/// output columns, Arrow schema, column projection, and diagnostics used by the writer.
/// </summary>
public sealed class SasXportPreparedPlan
{
    /// <summary>
    /// Empty until the preparation step assigns the collected diagnostics.
    /// </summary>
    public IReadOnlyList<SasXportDiagnostic> Diagnostics { get; internal set; } = Array.Empty<SasXportDiagnostic>();

    internal SasXportPreparedPlan(
        PreparedWriterInput input,
        SasXportWriterOptions options,
        WriterMissingPlan missing,
        DataFrameColumnDescription[] columns,
        Apache.Arrow.Schema schema,
        XportPreparedColumn[] projection)
    {
        Input = input;
        Options = options;
        Missing = missing;
        Columns = columns;
        Schema = schema;
        Projection = projection;
    }

    /// <summary>Missing-value conversion report for the retained variables.</summary>
    public MissingValueConversionReport Conversion => Missing.Report;

    /// <summary>True when the missing-value conversion is writable and no validation error was recorded.</summary>
    public bool CanWrite => Conversion.CanWrite && ValidationError is null;
    /// <summary>
    /// Any non-null message blocks writing even when the conversion itself is writable.
    /// </summary>
    public string? ValidationError { get; internal set; }
    /// <summary>
    /// Returns a read-only wrapper over the same array rather than a copy.
    /// </summary>
    public IReadOnlyList<DataFrameColumnDescription> OutputColumns => Array.AsReadOnly(Columns);
    internal PreparedWriterInput Input { get; }
    internal SasXportWriterOptions Options { get; }
    internal WriterMissingPlan Missing { get; }
    internal DataFrameColumnDescription[] Columns { get; }
    internal Apache.Arrow.Schema Schema { get; }
    internal XportPreparedColumn[] Projection { get; }
}

/// <summary>
/// InputIndex points into the prepared input; Conversion and HasTag control how that column's
/// missing values are written.
/// </summary>
internal sealed record XportPreparedColumn(
    int InputIndex,
    WriterMissingColumnPlan Conversion,
    bool HasTag);
