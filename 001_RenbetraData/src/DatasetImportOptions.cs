/*
 * Carries per-format settings for import commands: an abstract base holds the required source file
 * name and a default source language of "en", and each sealed subclass adds only its own format's
 * flags, with Parquet and Stata adding none.
 */
namespace Renbetra.Data;

/// <summary>
/// Options shared by all catalog/importer commands.
/// </summary>
public abstract class ImportOptions
{
    /// <summary>
    /// Protected, so only subclasses build it; the file name must be supplied, while the language
    /// keeps "en" unless set afterwards.
    /// </summary>
    protected ImportOptions(string sourceFileName)
    {
        SourceFileName = sourceFileName;
    }

    public string SourceFileName { get; set; }

    public string DefaultSourceLanguage { get; set; } = "en";
}

public sealed class ParquetImportOptions : ImportOptions
{
    public ParquetImportOptions(string sourceFileName)
        : base(sourceFileName)
    {
    }
}

public sealed class SpssImportOptions : ImportOptions
{
    public SpssImportOptions(string sourceFileName)
        : base(sourceFileName)
    {
    }

    public bool ConvertToIntBasedOnDecimalDisplay { get; set; } = true;

    public bool TreatEmptyStringsAsSystemMissing { get; set; } = true;
}

public sealed class PorImportOptions : ImportOptions
{
    public PorImportOptions(string sourceFileName)
        : base(sourceFileName)
    {
    }

    public bool TreatEmptyStringsAsSystemMissing { get; set; } = true;
}

public sealed class StataImportOptions : ImportOptions
{
    public StataImportOptions(string sourceFileName)
        : base(sourceFileName)
    {
    }
}

public sealed class SasImportOptions : ImportOptions
{
    public SasImportOptions(string sourceFileName)
        : base(sourceFileName)
    {
    }

    /// <summary>
    /// Has no default, so it stays null unless a caller assigns a catalog file name.
    /// </summary>
    public string? SourceCatalogFileName { get; set; }

    public bool TreatEmptyStringsAsSystemMissing { get; set; } = true;
}
