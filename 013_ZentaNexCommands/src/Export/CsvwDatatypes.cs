using Renbetra.Data.Export;
using Renbetra.Catalog.Domain;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Maps a DDI <see cref="DataType"/> to the W3C CSVW <c>csvw:datatype</c> base name (XSD name, without the
/// <c>xsd:</c> prefix since the w3c.json context resolves the bare names).
/// </summary>
public static class CsvwDatatypes
{
    /// <summary>The CSVW datatype base name for an exported column, from its bucketed <see cref="CsvExportColumn.Form"/>.</summary>
    public static string For( CsvExportColumn column ) =>
        column.Form switch
        {
            CsvTextForm.Boolean         => "boolean",
            CsvTextForm.Int8            => "byte",
            CsvTextForm.Int16           => "short",
            CsvTextForm.Int32             => "int",
            CsvTextForm.Int64            => "long",
            CsvTextForm.UInt8    => "unsignedByte",
            CsvTextForm.UInt16   => "unsignedShort",
            CsvTextForm.UInt32     => "unsignedInt",
            CsvTextForm.UInt64    => "unsignedLong",
            CsvTextForm.Float           => "float",
            CsvTextForm.Double          => "double",
            CsvTextForm.Decimal         => "decimal",
            CsvTextForm.Base64    => "base64Binary",
            CsvTextForm.Date            => "date",
            CsvTextForm.DateTime        => column.Zone == CsvTimeZoneForm.Named ? "string" : "dateTime",
            CsvTextForm.Time            => "time",
            CsvTextForm.Duration        => "duration",
            _                           => "string"
        };

    /// <summary>The CSVW datatype base for a <see cref="DataType"/> (used for the ORDERED external-code axis column).</summary>
    public static string For( DataType dataType )
    {
        // A TimeSpan holds a duration, which XsdType has no name for.
        if ( dataType == DataType.TimeSpan )
            return "duration";
        // XsdType is expected to return a name with the "xsd:" prefix; the prefix is cut off
        // because the w3c.json context resolves bare names. A result shorter than four characters
        // would make Substring throw.
        return CdifMetadataExporter.XsdType( dataType ).Substring( "xsd:".Length );
    }
}
