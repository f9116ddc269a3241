using System.IO.Compression;
using System.Text;

namespace Renbetra.Sasquatch;

/// <summary>What the SPSS writer does with source metadata the target cannot hold: fail, or omit it with a diagnostic.</summary>
public enum SpssUnsupportedMetadataPolicy { Throw, Omit }

/// <summary>
/// Configures creating an SPSS sav, zsav or por file from Arrow record batches.
/// </summary>
public sealed class SpssWriterOptions {
    /// <summary>
    /// Backing field lets WithResources replace the budget on a memberwise copy after init-only
    /// construction.
    /// </summary>
    private WriterResourceOptions _resources;

    /// <summary>Gets the caller-supplied resource budget.</summary>
    public WriterResourceOptions Resources { get => _resources;
        init => _resources = value; }

    internal SpssWriterOptions WithResources(WriterResourceOptions resources) {
        var options = (SpssWriterOptions)MemberwiseClone();
        options._resources = resources;
        return options;
    }

    /// <summary>
    /// Falls back to the default budget when the caller left Resources null.
    /// </summary>
    internal WriterResourceOptions Limits => Resources ?? WriterResourceOptions.Default;
    internal Internal.WriterTemporaryBudget? SharedBudget { get; init; }
    internal Internal.WriterMissingPlan? ConversionPlan { get; init; }

    /// <summary>Gets the output container.</summary>
    public SpssFileFormat Format { get; init; }

    /// <summary>Gets the compression: None or Bytecode for sav, Zlib for zsav, None for por.</summary>
    public SpssCompression Compression { get; init; }

    /// <summary>Gets the zlib level of zsav blocks.</summary>
    public CompressionLevel CompressionLevel { get; init; } = CompressionLevel.Optimal;

    /// <summary>Gets what the portable writer does with characters outside its table.</summary>
    public SpssPorUnsupportedCharacterPolicy PorUnsupportedCharacters { get; init; }

    /// <summary>Gets the target encoding of sav and zsav text.</summary>
    public Encoding TextEncoding { get; init; } = new UTF8Encoding(false, true);

    /// <summary>Gets optional caller-approved file and column metadata.</summary>
    public SpssWriteDefinition? Definition { get; init; }

    /// <summary>Gets native missing-value-code mappings.</summary>
    public MissingValueConversionOptions MissingValueConversion { get; init; } = new();

    /// <summary>Gets whether native missing-value codes are permitted.</summary>
    public bool NativeMissingCodes { get; init; }

    /// <summary>Gets what happens to source metadata the target cannot hold.</summary>
    public SpssUnsupportedMetadataPolicy UnsupportedMetadata { get; init; }

    /// <summary>Gets the optional diagnostics reporter.</summary>
    public IProgress<SpssDiagnostic>? Diagnostics { get; init; }
}

/// <summary>File-level metadata for writing an SPSS file; unset members keep the source's.</summary>
public sealed class SpssWriteDefinition
{
    /// <summary>Gets an optional definition for each input column, by position.</summary>
    public IReadOnlyList<SpssWriteColumn>? Columns { get; init; }
    public string? Product { get; init; }
    public string? Author { get; init; }
    public string? Subproduct { get; init; }
    public string? CreationDate { get; init; }
    public string? CreationTime { get; init; }
    public int? WeightVariableIndex { get; init; }
    public IReadOnlyList<string>? Documents { get; init; }
    public IReadOnlyList<SpssAttribute>? Attributes { get; init; }
    public IReadOnlyList<SpssVariableSet>? VariableSets { get; init; }
    public IReadOnlyList<SpssMultipleResponseSet>? MultipleResponseSets { get; init; }
}

/// <summary>Explicit SPSS metadata for one column; unset members keep the source's.</summary>
public sealed class SpssWriteColumn
{
    public int? StringWidth { get; init; }
    public SpssFormat? PrintFormat { get; init; }
    public SpssFormat? WriteFormat { get; init; }
    public SpssMissingValues? MissingValues { get; init; }
    public IReadOnlyList<SpssValueLabel>? ValueLabels { get; init; }
    public IReadOnlyList<SpssAttribute>? Attributes { get; init; }
    public int? Measure { get; init; }
    public int? DisplayWidth { get; init; }
    public int? Alignment { get; init; }
}

/// <summary>The name an Arrow column was written under.</summary>
public sealed record SpssColumnNameMapping(int SourceIndex, int ArrowIndex, string Name, string ShortName);

/// <summary>Result of writing an SPSS file.</summary>
public sealed record SpssWriteResult(SpssFileFormat Format, SpssCompression Compression, long RowCount,
    IReadOnlyList<SpssDiagnostic> Diagnostics)
{
    public IReadOnlyList<SpssColumnNameMapping> ColumnNames { get; init; } = [];
    public MissingValueConversionReport? Conversion { get; init; }
}
