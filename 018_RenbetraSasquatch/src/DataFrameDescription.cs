/*
 * Holds a dataset's source metadata: its name, label, row counts, ordered columns and at most one
 * format-specific attachment. Each internal constructor serves one reader format. It picks the
 * format tag and attachment, then passes everything to the private constructor, which checks the
 * row-count arithmetic and that the tag matches exactly the attachment supplied. Every format
 * except SAS7BDAT reports zero deleted rows, so its logical and physical counts are the same
 * value. Columns and diagnostics are copied into read-only arrays, and the public Create path also
 * requires authored columns to be indexed by position.
 */
namespace Renbetra.Sasquatch;

/// <summary>Preserved source metadata for the dataset and its columns.</summary>
public sealed class DataFrameDescription
{
    /// <summary>
    /// The Feather row count is used as both the logical and the physical count, with no deleted
    /// rows.
    /// </summary>
    internal DataFrameDescription(
        string? name,
        string? label,
        IReadOnlyList<DataFrameColumnDescription> columns,
        FeatherFileMetadata feather) : this(
        name, label, feather.RowCount, feather.RowCount, 0, 0, columns,
        DataFrameSourceFormat.FeatherV2, null, null, null, null, null, null, null, feather)
    { }
    /// <summary>
    /// The format is Rds when r.FileFormat holds its type's default value, and RData otherwise.
    /// Because r is non-null, the private constructor accepts -1 rows here.
    /// </summary>
    internal DataFrameDescription(long rows, IReadOnlyList<DataFrameColumnDescription> columns, RFrameMetadata r) : this(
        r.WorkspaceName, null, rows, rows, 0, 0, columns, r.FileFormat == default ? DataFrameSourceFormat.Rds : DataFrameSourceFormat.RData,
        null, null, null, null, null, null, r, null) { }
    /// <summary>
    /// Used by both description classes so that Rds and RData both pair with the R attachment.
    /// </summary>
    internal static bool IsR(DataFrameSourceFormat format) => format is DataFrameSourceFormat.Rds or DataFrameSourceFormat.RData;
    /// <summary>
    /// The worksheet name becomes the dataset name, and there is no dataset label.
    /// </summary>
    internal DataFrameDescription(long rows, IReadOnlyList<DataFrameColumnDescription> columns, LotusWorksheetMetadata lotus) : this(lotus.Name, null, rows, rows, 0, 0, columns, DataFrameSourceFormat.Lotus, null,null,null,null,null,lotus,null,null) { }
    /// <summary>
    /// Stata supplies only a label, so Name stays null.
    /// </summary>
    internal DataFrameDescription(
        string? label,
        long rowCount,
        IReadOnlyList<DataFrameColumnDescription> columns,
        StataFileMetadata stata) : this(
        null, label, rowCount, rowCount, 0, 0, columns, DataFrameSourceFormat.StataDta, null, null, null, null, stata, null, null, null) { }
    /// <summary>
    /// The SPSS file variant picks the source format, and a row count of -1 is accepted because
    /// spss is non-null.
    /// </summary>
    internal DataFrameDescription(
        string? label,
        long rowCount,
        IReadOnlyList<DataFrameColumnDescription> columns,
        SpssFileMetadata spss) : this(
        null, label, rowCount, rowCount, 0, 0, columns, SpssSourceFormat(spss.Format), null, null, null,
        spss, null, null, null, null)
    { }
    /// <summary>
    /// Any SpssFileFormat value other than Sav, Zsav or Por throws, so no description is built with
    /// an unmapped format.
    /// </summary>
    internal static DataFrameSourceFormat SpssSourceFormat(SpssFileFormat format) => format switch
    { SpssFileFormat.Sav => DataFrameSourceFormat.SpssSav, SpssFileFormat.Zsav => DataFrameSourceFormat.SpssZsav, SpssFileFormat.Por => DataFrameSourceFormat.SpssPor, _ => throw new ArgumentOutOfRangeException(nameof(format)) };
    /// <summary>
    /// Groups the three SPSS variants so the attachment check treats them as one SPSS attachment.
    /// </summary>
    internal static bool IsSpss(DataFrameSourceFormat format) => format is DataFrameSourceFormat.SpssSav or DataFrameSourceFormat.SpssZsav or DataFrameSourceFormat.SpssPor;
    /// <summary>
    /// The SAS7BDAT constructor is the only public-facing path with separate logical, physical and
    /// deleted counts and with diagnostics. A null sas throws ArgumentNullException here, before
    /// the general attachment check would raise a plain ArgumentException.
    /// </summary>
    internal DataFrameDescription(
        string? name,
        string? label,
        long logicalRowCount,
        long physicalRowCount,
        long deletedRowCount,
        long recoverableDeletedRowCount,
        IReadOnlyList<DataFrameColumnDescription> columns,
        Sas7bdatFileMetadata sas,
        IReadOnlyList<Sas7bdatDiagnostic>? diagnostics = null)
        : this(name, label, logicalRowCount, physicalRowCount, deletedRowCount,
            recoverableDeletedRowCount, columns, DataFrameSourceFormat.Sas7bdat,
            sas ?? throw new ArgumentNullException(nameof(sas)), null, diagnostics, null, null, null, null, null)
    {
    }
    /// <summary>
    /// A null xport is rejected the same way, and XPORT rows are never counted as deleted.
    /// </summary>
    internal DataFrameDescription(
        string? name,
        string? label,
        long rowCount,
        IReadOnlyList<DataFrameColumnDescription> columns,
        SasXportMemberMetadata xport)
        : this(name, label, rowCount, rowCount, 0, 0, columns, DataFrameSourceFormat.SasXport, null,
            xport ?? throw new ArgumentNullException(nameof(xport)), null, null, null, null, null, null)
    { }
    private DataFrameDescription(
        string? name,
        string? label,
        long logicalRowCount,
        long physicalRowCount,
        long deletedRowCount,
        long recoverableDeletedRowCount,
        IReadOnlyList<DataFrameColumnDescription> columns,
        DataFrameSourceFormat sourceFormat,
        Sas7bdatFileMetadata? sas,
        SasXportMemberMetadata? xport,
        IReadOnlyList<Sas7bdatDiagnostic>? diagnostics,
        SpssFileMetadata? spss = null,
        StataFileMetadata? stata = null,
        LotusWorksheetMetadata? lotus = null,
        RFrameMetadata? r = null,
        FeatherFileMetadata? feather = null)
    {
        // The lower bound drops to -1 only when an SPSS or R attachment is present, and -1 is how
        // HasKnownRowCount reads an unknown count. Any value below -1 is rejected. Example: SPSS
        // with rowCount -1 gives logical -1, physical -1 and deleted 0, which passes every later
        // check.
        if (logicalRowCount < (spss is null && r is null ? 0 : -1) || physicalRowCount < (spss is null && r is null ? 0 : -1)) throw new ArgumentOutOfRangeException(nameof(logicalRowCount));
        ArgumentOutOfRangeException.ThrowIfNegative(deletedRowCount);
        ArgumentOutOfRangeException.ThrowIfNegative(recoverableDeletedRowCount);
        // This check is skipped when the physical count is -1, because deletions cannot be
        // compared with an unknown total.
        if (physicalRowCount >= 0 && deletedRowCount > physicalRowCount) throw new ArgumentOutOfRangeException(
            nameof(deletedRowCount), "Deleted rows cannot exceed physical rows.");
        if (recoverableDeletedRowCount > deletedRowCount) throw new ArgumentOutOfRangeException(
            nameof(recoverableDeletedRowCount), "Recoverable deleted rows cannot exceed deleted rows.");
        // Example: physical 100 with 3 deleted requires logical 97. For an unknown count, -1
        // equals -1 minus 0.
        if (logicalRowCount != physicalRowCount - deletedRowCount) throw new ArgumentException(
            "Logical rows must equal physical rows minus deleted rows.", nameof(logicalRowCount));
        if (!Enum.IsDefined(sourceFormat)) throw new ArgumentOutOfRangeException(nameof(sourceFormat));
        // Each line is false only when the tag and the presence of its attachment agree. A missing
        // attachment, an extra attachment, or any attachment with the Authored tag therefore
        // throws.
        if ((sourceFormat == DataFrameSourceFormat.Sas7bdat) != (sas is not null) ||
            (sourceFormat == DataFrameSourceFormat.SasXport) != (xport is not null) ||
            IsSpss(sourceFormat) != (spss is not null) ||
            (sourceFormat == DataFrameSourceFormat.StataDta) != (stata is not null) ||
            (sourceFormat == DataFrameSourceFormat.Lotus) != (lotus is not null) ||
            IsR(sourceFormat) != (r is not null) ||
            (sourceFormat == DataFrameSourceFormat.FeatherV2) != (feather is not null))
            throw new ArgumentException("The source format must agree with exactly one parsed format attachment.", nameof(sourceFormat));
        Name = name;
        Label = label;
        LogicalRowCount = logicalRowCount;
        PhysicalRowCount = physicalRowCount;
        DeletedRowCount = deletedRowCount;
        RecoverableDeletedRowCount = recoverableDeletedRowCount;
        // Only authored metadata must have SourceIndex equal to list position; parsed formats keep
        // whatever indices the reader assigned.
        Columns = CopyColumns(columns, sourceFormat == DataFrameSourceFormat.Authored);
        SourceFormat = sourceFormat;
        Sas = sas;
        Xport = xport;
        Spss = spss;
        Stata = stata;
        Lotus = lotus;
        R = r;
        Feather = feather;
        // Diagnostics are snapshotted with ToArray, so later changes to the caller's list are not
        // seen. A null list becomes empty.
        Diagnostics = diagnostics is null ? Array.Empty<Sas7bdatDiagnostic>() : Array.AsReadOnly(diagnostics.ToArray());
    }

    /// <summary>Creates caller-authored metadata for data-frame writers.</summary>
    public static DataFrameDescription Create(string? name, string? label, long rowCount, IReadOnlyList<DataFrameColumnDescription> columns) => new(name, label, rowCount, rowCount, 0, 0, columns, DataFrameSourceFormat.Authored, null, null, null, null, null, null, null, null);

    /// <summary>Dataset name, when the source format records one.</summary>
    public string? Name { get; }

    /// <summary>Dataset label, when present.</summary>
    public string? Label { get; }

    /// <summary>Non-deleted rows, or a negative value when the count is unknown.</summary>
    public long LogicalRowCount { get; }

    /// <summary>Whether <see cref="LogicalRowCount"/> is known.</summary>
    public bool HasKnownRowCount => LogicalRowCount >= 0;

    /// <summary>Physical rows declared in the source.</summary>
    public long PhysicalRowCount { get; }

    /// <summary>Physical rows marked deleted.</summary>
    public long DeletedRowCount { get; }

    /// <summary>Deleted rows whose bytes are recoverable.</summary>
    public long RecoverableDeletedRowCount { get; }

    /// <summary>Deleted rows that are not recoverable.</summary>
    public long UnrecoverableDeletedRowCount => DeletedRowCount - RecoverableDeletedRowCount;

    /// <summary>Source-ordered column metadata.</summary>
    public IReadOnlyList<DataFrameColumnDescription> Columns { get; }

    /// <summary>Format of the parsed source.</summary>
    public DataFrameSourceFormat SourceFormat { get; }

    /// <summary>Parsed SAS7BDAT dataset metadata, or null for another format.</summary>
    public Sas7bdatFileMetadata? Sas { get; }

    /// <summary>Parsed SAS XPORT member metadata, or null for another format.</summary>
    public SasXportMemberMetadata? Xport { get; }

    /// <summary>Parsed SPSS dictionary metadata, or null for another format.</summary>
    public SpssFileMetadata? Spss { get; }

    /// <summary>Parsed Stata dataset metadata, or null for another format.</summary>
    public StataFileMetadata? Stata { get; }
    /// <summary>Parsed Lotus worksheet metadata, or null for another format.</summary>
    public LotusWorksheetMetadata? Lotus { get; }
    /// <summary>Parsed R data metadata, or null for another format.</summary>
    public RFrameMetadata? R { get; }
    /// <summary>Parsed Arrow IPC file metadata, or null for another format.</summary>
    public FeatherFileMetadata? Feather { get; }
    /// <summary>Decoder diagnostics.</summary>
    public IReadOnlyList<Sas7bdatDiagnostic> Diagnostics { get; }

    /// <summary>
    /// Copies the references into a new array wrapped read-only, so the caller's list cannot change
    /// Columns afterwards. An empty list gives an empty result, and a null element throws. With
    /// sequential indices required, indices 0, 1, 2 pass, but 0, 2 fails at position 1.
    /// </summary>
    private static IReadOnlyList<DataFrameColumnDescription> CopyColumns(IReadOnlyList<DataFrameColumnDescription> columns, bool requireSequentialIndices)
    {
        ArgumentNullException.ThrowIfNull(columns);
        var copy = new DataFrameColumnDescription[columns.Count];
        for (int i = 0; i < copy.Length; i++)
        {
            DataFrameColumnDescription column = columns[i] ?? throw new ArgumentException("A column description cannot be null.", nameof(columns));
            if (requireSequentialIndices && column.SourceIndex != i) throw new ArgumentException(
                "Caller-authored columns must have unique, sequential source indices starting at zero.", nameof(columns));
            copy[i] = column;
        }
        return Array.AsReadOnly(copy);
    }
}
