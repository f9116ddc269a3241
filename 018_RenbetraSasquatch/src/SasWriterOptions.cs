using System.Text;

namespace Renbetra.Sasquatch;

/// <summary>
/// Configures creating a SAS7BDAT file from Arrow record batches.
/// </summary>
public sealed class SasWriterOptions {
    /// <summary>
    /// Backing field lets WithResources replace the budget on a memberwise copy after init-only
    /// construction.
    /// </summary>
    private WriterResourceOptions _resources;

    /// <summary>Gets the caller-supplied resource budget.</summary>
    public WriterResourceOptions Resources { get => _resources;
        init => _resources = value; }

    internal SasWriterOptions WithResources(WriterResourceOptions resources) {
        // MemberwiseClone keeps every other setting, including the internal budget and conversion
        // plan, and changes only the resources.
        var options = (SasWriterOptions)MemberwiseClone();
        options._resources = resources;
        return options;
    }

    /// <summary>
    /// Falls back to the default budget when the caller left Resources null.
    /// </summary>
    internal WriterResourceOptions Limits => Resources ?? WriterResourceOptions.Default;
    internal Internal.WriterTemporaryBudget? SharedBudget { get; init; }
    internal Internal.WriterMissingPlan? ConversionPlan { get; init; }

    /// <summary>Gets the compression algorithm.</summary>
    public SasCompressionKind Compression { get; init; }

    /// <summary>Gets the target encoding.</summary>
    public Encoding Encoding { get; init; } = new UTF8Encoding(false, true);

    /// <summary>
    /// Gets optional caller-approved dataset and column metadata.
    /// Leave null for generic metadata.
    /// </summary>
    public SasWriteDefinition? Definition { get; init; }

    /// <summary>Gets SAS-native missing-value-code mappings.</summary>
    public MissingValueConversionOptions MissingValueConversion { get; init; } = new();

    /// <summary>Gets whether SAS-native missing-value codes are permitted.</summary>
    public bool NativeMissingCodes { get; init; }

    /// <summary>Gets whether existing SAS and sidecar files can be replaced.</summary>
    public bool Overwrite { get; init; }

    /// <summary>Gets the explicit sidecar catalog file.</summary>
    public string? CatalogPath { get; init; }

    /// <summary>Gets the optional diagnostics reporter.</summary>
    public IProgress<SasWriteDiagnostic>? Diagnostics { get; init; }

    /// <summary>
    /// Builds a fresh instance with the shared budget and optional missing-column map; without a
    /// map, the existing MissingColumns are carried over. Resources becomes the effective Limits,
    /// so the copy never holds null.
    /// </summary>
    internal SasWriterOptions WithBudget(Internal.WriterTemporaryBudget budget,
        IReadOnlyDictionary<int, int>? missingColumns = null) => new() {
            SharedBudget = budget, ConversionPlan = ConversionPlan, Compression = Compression,
            Encoding = Encoding, Definition = Definition,
            MissingValueConversion =
                (MissingValueConversion ?? new MissingValueConversionOptions())
                    .WithMissingColumns(missingColumns ??
                        MissingValueConversion?.MissingColumns),
            NativeMissingCodes = NativeMissingCodes, Overwrite = Overwrite,
            CatalogPath = CatalogPath, Diagnostics = Diagnostics, Resources = Limits
        };
}
