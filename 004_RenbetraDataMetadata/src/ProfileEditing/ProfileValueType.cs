namespace Renbetra.Data.Metadata.ProfileEditing;

/// <summary>
/// Stable value kinds understood by the profile editor and catalog.
/// </summary>
public enum ProfileValueType
{
    /// <summary>
    /// Any kind of text or number.
    /// </summary>
    Text,

    /// <summary>
    /// Text expressed in multiple languages.
    /// </summary>
    MultilingualText,
    
    /// <summary>
    /// Any kind of number.
    /// </summary>
    Number,
    
    /// <summary>
    /// Yes or No.
    /// </summary>
    YesOrNo,

    /// <summary>
    /// Dates or time periods.
    /// </summary>
    DateOrPeriod,
    
    /// <summary>
    /// A Uniform Resource Identifier (URI) that is a valid HTTP URL.
    /// </summary>
    WebAddress,

    /// <summary>
    /// A list of defined terms, e.g. 'Male', 'Female', 'Non-Binary'.
    /// </summary>
    PickList,
    
    /// <summary>
    /// A picklist that is favored over PickList, in which each term has
    /// additional metadata such as a URI.
    /// </summary>
    VocabularyTerm,
    
    /// <summary>
    /// A Person who has an agentId, in addition to a name and email address.
    /// </summary>
    PersonOrOrganization,
    
    /// <summary>
    /// A hyperlink to a record in another dataset.
    /// </summary>
    RecordLink,

    /// <summary>
    /// A SHAPEFILE/Geojson shape file representing a geographic boundary.
    /// </summary>
    GeographicShape,
    
    /// <summary>
    /// Any kind of object or structure.
    /// </summary>
    Other
}
