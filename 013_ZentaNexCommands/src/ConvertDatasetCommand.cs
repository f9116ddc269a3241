using System;
using System.IO;
using System.Threading;
using Renbetra.Data;
using Renbetra.Data.CommandContracts;
using Renbetra.Data.CommandContracts.Progress;

namespace ZentaNex.Commands;

/// <summary>
/// Supplies import sessions that read a dataset source file.
/// </summary>
public class ConvertDatasetCommand
{
    /// <summary>
    /// Creates an <see cref="IDatasetImportSession"/> for a dataset source file. Sasquatch
    /// sources use <see cref="SasquatchDatasetImporter"/>, Parquet files use
    /// <see cref="ParquetDatasetImporter"/>, and delimited text files use
    /// <see cref="CsvDatasetImporter"/>. An optional companion file is added to the
    /// Sasquatch options when it is not already listed. Returns <c>null</c> for
    /// unsupported file types.
    /// </summary>
    public static IDatasetImportSession CreateImportSession(
        string sourceFileName,
        string defaultLanguage,
        string? companionFileName = null,
        IProgress<DatasetProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before any options are built. The progress argument is not
        // used on this path.
        cancellationToken.ThrowIfCancellationRequested();

        var options = SasquatchImportOptions.FromPath(sourceFileName, defaultLanguage);
        return CreateFileImportSession(sourceFileName, defaultLanguage, options, companionFileName);
    }

    /// <summary>
    /// Creates a desktop <see cref="IDatasetImportSession"/> for a source file, using
    /// the desktop Sasquatch options for the path. Returns <c>null</c> for unsupported
    /// file types.
    /// </summary>
    public static IDatasetImportSession? CreateDesktopImportSession(string sourceFileName, string defaultLanguage)
    {
        var options = SasquatchImportOptions.FromDesktopPath(sourceFileName, defaultLanguage);
        return CreateFileImportSession(sourceFileName, defaultLanguage, options);
    }

    private static IDatasetImportSession? CreateFileImportSession(
        string sourceFileName,
        string defaultLanguage,
        SasquatchImportOptions? options,
        string? companionFileName = null)
    {
        // A non-null options object means the path was recognized as a Sasquatch source, and it
        // takes precedence over any extension-based dispatch below.
        if (options is not null)
        {
            // The Contains check keeps a companion already listed by the path-derived options from
            // being added twice. A null companion leaves the list unchanged.
            if (companionFileName is not null && !options.CompanionFiles.Contains(companionFileName))
            {
                options.CompanionFiles.Add(companionFileName);
            }

            return new SasquatchDatasetImporter(options);
        }

        // Not a Sasquatch source: dispatch by the file's extension (CSV is a delimited
        // text file, Parquet is binary).
        var extension = Path.GetExtension(sourceFileName);

        // Parquet is checked before delimited text, so a ".parquet" file never reaches the CSV
        // reader even if DatasetFileTypes were to list it. The comparison ignores case, so
        // ".PARQUET" also matches.
        if (extension.Equals(".parquet", StringComparison.OrdinalIgnoreCase))
        {
            var parquetOptions = new ParquetImportOptions(sourceFileName)
            {
                DefaultSourceLanguage = defaultLanguage,
            };
            return new ParquetDatasetImporter(parquetOptions);
        }

        if (DatasetFileTypes.IsDelimitedText(extension))
        {
            var csvOptions = new CsvImportOptions(sourceFileName)
            {
                DefaultSourceLanguage = defaultLanguage,
            };

            return new CsvDatasetImporter(csvOptions);
        }

        // Callers must handle null, because the public file overload is declared non-nullable but
        // passes this result through unchanged.
        return null;
    }

    /// <summary>
    /// Creates an <see cref="IDatasetImportSession"/> for previously configured
    /// <paramref name="options"/>. The option type selects the importer:
    /// <see cref="SasquatchDatasetImporter"/>, <see cref="CsvDatasetImporter"/>, or
    /// <see cref="ParquetDatasetImporter"/>. Other options are converted to Sasquatch
    /// options from their source file; the format catalog of
    /// <see cref="SasImportOptions"/> is added as a companion file.
    /// </summary>
    public static IDatasetImportSession CreateImportSession(ImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Already-configured option types are used as given, so no companion file is merged for
        // them.
        if (options is SasquatchImportOptions sasquatchOptions)
        {
            return new SasquatchDatasetImporter(sasquatchOptions);
        }

        if (options is CsvImportOptions csvOptions)
        {
            return new CsvDatasetImporter(csvOptions);
        }

        if (options is ParquetImportOptions parquetOptions)
        {
            return new ParquetDatasetImporter(parquetOptions);
        }

        // Options of any other type are re-derived from their source path. A path that FromPath
        // does not recognize fails here instead of returning null.
        var derivedOptions = SasquatchImportOptions.FromPath(options.SourceFileName, options.DefaultSourceLanguage)
            ?? throw new NotSupportedException("Unsupported import format.");

        // Only SasImportOptions carries a format catalog. It is added without a duplicate check
        // because the derived options come fresh from the source path.
        if (options is SasImportOptions sasOptions && sasOptions.SourceCatalogFileName is { } formatCatalogFileName)
        {
            derivedOptions.CompanionFiles.Add(formatCatalogFileName);
        }

        return new SasquatchDatasetImporter(derivedOptions);
    }
}
