namespace ZentaNex.Commands.Export;

/// <summary>Names the SKOS vocabularies for the code lists.</summary>
public static class SkosCodeLists
{
    public const string ConceptScheme = "skos:ConceptScheme";

    public const string Concept = "skos:Concept";

    /// <summary>The identifier for a code list, held in the standard's format.</summary>
    public static string SchemeIri( CodeListRecord codes )
        => "urn:uuid:" + codes.Id.ToString( "D" );

    /// <summary>
    /// The name given to the scheme, preferring the list's own label to the
    /// name it is filed under.
    /// </summary>
    public static string? SchemeLabel( ExportRecord record, CodeListRecord codes )
        => record.Text( codes.Label ) ?? ExportFormatting.NullIfEmpty( codes.Name );

    /// <summary>Describes a scheme or concept held in the standard's format.</summary>
    public static System.Text.Json.Nodes.JsonObject Scheme(
        string iri,
        System.Text.Json.Nodes.JsonNode type,
        string? label )
    {
        // The caller supplies the type node, so one builder serves both a scheme and a concept.
        System.Text.Json.Nodes.JsonObject concept = new()
        {
            [ "@id" ] = iri,
            [ "@type" ] = type
        };
        // A missing label leaves out skos:prefLabel altogether rather than writing an empty value.
        if ( label is not null )
        {
            concept[ "skos:prefLabel" ] = label;
        }

        return concept;
    }
}
