using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Export;

namespace ZentaNex.Commands.Export.Premis;

/// <summary>A format held for a file, in the structure it is recorded as.</summary>
/// <param name="Name">The form's name.</param>
/// <param name="Version">The form's version, where one applies.</param>
/// <param name="RegistryKey">The file formats registry's key for the form, where one is held.</param>
public sealed record PremisFormat( string Name, string? Version = null, string? RegistryKey = null )
{
    public const string RegistryName = "PRONOM";

    /// <summary>The registry's web address for the key, the form an identifier's value is held in.</summary>
    public string? RegistryUri => this.RegistryKey is null
        ? null
        : $"http://www.nationalarchives.gov.uk/pronom/{this.RegistryKey}";

    public string? MediaType { get; init; }
}

/// <summary>Describes a file's format to the depth the format known for it allows.</summary>
/// <remarks>
/// Each form a file is written in is given a version and a registry key where
/// the format registry holds them. A delimited file whose delimiter is neither
/// a comma nor a tab is named <c>Delimited text</c> and is given no media type.
/// The identifier scheme is PRONOM throughout.
/// </remarks>
public static class PremisFormats
{
    public static PremisFormat Describe(
        string fileName,
        PackagePart? part = null,
        DatasetExportSettings? settings = null,
        string? localPath = null )
    {
        PremisFormat described = Designate( fileName, part, settings, localPath );
        // Delimited text is left without a media type on purpose; any other form without one takes
        // it from the file name's extension.
        return described.MediaType is null && described.Name != DelimitedText
            ? described with { MediaType = ExportMediaTypes.FromFileName( fileName ) }
            : described;
    }

    /// <summary>The kind of form a file is written in.</summary>
    /// <param name="fileName">The file's name and extension.</param>
    /// <param name="part">The part the file is part of.</param>
    /// <param name="settings">The export settings, giving the target and the delimiter a separated text file is written with.</param>
    /// <param name="localPath">The file, where it is readable.</param>
    /// <returns>The form a file is written in.</returns>
    private static PremisFormat Designate(
        string fileName,
        PackagePart? part,
        DatasetExportSettings? settings,
        string? localPath )
    {
        string extension = Path.GetExtension( fileName ).ToLowerInvariant();
        // A part with a target of its own wins over the settings' target, so a packaged file is
        // described by its part even when the settings say otherwise.
        DatasetExportTarget? target = part is not null && PackageLayout.HasTarget( part.GetValueOrDefault() )
            ? PackageLayout.Target( part.GetValueOrDefault() )
            : settings?.Target;

        switch ( extension )
        {
            case ".parquet":
                return new PremisFormat( "Parquet File", RegistryKey: "fmt/2023" );
            case ".csv":
                // Only exported data uses the configured delimiter; any other .csv is taken to be
                // comma-separated.
                return Delimited( part == PackagePart.CsvData ? settings?.CsvDelimiter ?? ',' : ',' );
            case ".tsv":
            case ".tab":
                return Delimited( '\t' );
            case ".txt":
                return new PremisFormat( "Plain Text File", RegistryKey: "x-fmt/111" );
            case ".sav":
                return new PremisFormat( "SPSS Data File", RegistryKey: "fmt/638" );
            case ".zsav":
                return new PremisFormat( "SPSS Data File (compressed)" );
            case ".por":
                return new PremisFormat( "SPSS Portable Data Format", RegistryKey: "fmt/997" );
            case ".dta":
                // Only version 118 is given a registry key; when the target is 119 no key is
                // recorded.
                return target is DatasetExportTarget.Stata119
                    ? new PremisFormat( "Stata Data (DTA) Format", "119" )
                    : new PremisFormat( "Stata Data (DTA) Format", "118", "fmt/1037" );
            case ".sas7bdat":
                return new PremisFormat( "Statistical Analysis System Data" );
            case ".sas7bcat":
                return new PremisFormat( "Statistical Analysis System Catalog" );
            case ".xpt":
                // Any target other than XptV8 is recorded as version 5.
                return new PremisFormat( "SAS Transport File", target is DatasetExportTarget.Xport8 ? "8" : "5" );
            case ".xlsx":
                return new PremisFormat( "Microsoft Excel for Windows", "2007 onwards", "fmt/214" );
            case ".pdf":
                return Pdf( localPath );
            case ".htm":
            case ".html":
                return new PremisFormat( "Hypertext Markup Language", "5", "fmt/471" );
            case ".xml":
                return new PremisFormat( "Extensible Markup Language", "1.0", "fmt/101" );
            case ".json":
                return new PremisFormat( "JSON Data Interchange Format", RegistryKey: "fmt/817" );
            case ".jsonld":
                return new PremisFormat( "JSON-LD", RegistryKey: "fmt/880" );
            case ".ttl":
                return new PremisFormat( "Turtle", RegistryKey: "fmt/874" );
            default:
                string recognised = ExportMediaTypes.FormatLabel( fileName );
                // A label that is null or empty falls back to "Unknown", so a format always has a
                // name.
                return new PremisFormat( recognised is not null && recognised.Length > 0 ? recognised : "Unknown" );
        }
    }

    private const string DelimitedText = "Delimited text";

    /// <summary>
    /// A delimiter other than a comma or a tab gets the generic name, which Describe checks for to
    /// hold back the media type.
    /// </summary>
    private static PremisFormat Delimited( char delimiter ) => delimiter switch
    {
        '\t' => new PremisFormat( "Tab-separated Values", RegistryKey: "x-fmt/13" )
        {
            MediaType = "text/tab-separated-values"
        },
        ',' => new PremisFormat( "Comma Separated Values", RegistryKey: "x-fmt/18" )
        {
            MediaType = "text/csv"
        },
        _ => new PremisFormat( DelimitedText )
    };

    /// <summary>A PDF's version, taken from its header, keys the format.</summary>
    /// <param name="localPath">The PDF's local path, when it can be read.</param>
    /// <returns>The form the file is written in.</returns>
    private static PremisFormat Pdf( string? localPath )
    {
        string? version = PdfHeaderVersion( localPath );
        // Without a readable header the format is named without a version or a key.
        if ( version is null )
        {
            return new PremisFormat( "Acrobat PDF - Portable Document Format" );
        }

        // A version missing from the table still goes into the name and version, but no registry
        // key is recorded.
        PdfKeys.TryGetValue( version, out string? key );
        return new PremisFormat( "Acrobat PDF " + version + " - Portable Document Format", version, key );
    }

    /// <summary>The PDF versions the format registry has a key for.</summary>
    private static readonly Dictionary<string, string> PdfKeys = new( StringComparer.Ordinal )
    {
        ["1.0"] = "fmt/14", ["1.1"] = "fmt/15", ["1.2"] = "fmt/16", ["1.3"] = "fmt/17",
        ["1.4"] = "fmt/18", ["1.5"] = "fmt/19", ["1.6"] = "fmt/20", ["1.7"] = "fmt/276"
    };

    /// <summary>A PDF's version, read from the <c>%PDF-</c> the file opens with.</summary>
    /// <param name="localPath">The PDF's local path.</param>
    /// <returns>The version, as <c>1.4</c>, or <c>null</c> where it cannot be had.</returns>
    private static string? PdfHeaderVersion( string? localPath )
    {
        // A path that is missing or blank, or a file that does not exist, gives no version rather
        // than an error.
        if ( string.IsNullOrWhiteSpace( localPath ) || !File.Exists( localPath ) )
        {
            return null;
        }

        byte[] header = new byte[ 8 ];
        int read;
        using ( FileStream source = File.OpenRead( localPath ) )
        {
            // Up to eight bytes are read without throwing at end of stream, so a short file is
            // caught by the length check below.
            read = source.ReadAtLeast( header, header.Length, throwOnEndOfStream: false );
        }

        // The file has to start with "%PDF-" and give at least eight bytes, as in "%PDF-1.4".
        if ( read < 8 || header[ 0 ] != '%' || header[ 1 ] != 'P'
            || header[ 2 ] != 'D' || header[ 3 ] != 'F' || header[ 4 ] != '-' )
        {
            return null;
        }

        char major = (char)header[ 5 ];
        char minor = (char)header[ 7 ];
        // Only one digit on each side of the dot is read, so the version is always a form like
        // "1.7".
        return char.IsAsciiDigit( major ) && header[ 6 ] == '.' && char.IsAsciiDigit( minor )
            ? $"{major}.{minor}"
            : null;
    }
}
