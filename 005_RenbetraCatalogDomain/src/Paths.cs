namespace Renbetra.Catalog.Domain;

/// <summary>
/// Well-known URIs for common concepts and terms.
/// </summary>
public static class CommonUriPaths
{
    /// <summary>
    /// Base Renbetra URL for namespaces and the like.
    /// </summary>
    public const string RenbetraRootUrl = "https://schema.metadata.example";

    /// <summary>
    /// Every Renbetra URI below is built from this namespace, so changing it changes every stored
    /// and compared URI at once.
    /// </summary>
    public const string RenbetraV1NamespaceUrl = $"{RenbetraRootUrl}/v1";

    public const string SchemeUrl = $"{RenbetraV1NamespaceUrl}/scheme";

    public const string ConceptUrl = $"{RenbetraV1NamespaceUrl}/concept";

    public const string CategoryUrl = $"{RenbetraV1NamespaceUrl}/category";

    /// <summary>
    /// Built on CategoryUrl so role and scope stay children of the category URI.
    /// </summary>
    public const string CategoryRole = $"{CategoryUrl}/role";

    public const string CategoryScope = $"{CategoryUrl}/scope";

    public const string IdentifierComponentUrl = $"{RenbetraV1NamespaceUrl}/idComponent";

    public const string ShapeUrl = $"{RenbetraV1NamespaceUrl}/shape";

    /// <summary>
    /// Same text as ShapeUrl plus "/property"; editing ShapeUrl does not update it because it
    /// repeats the namespace directly.
    /// </summary>
    public const string ShapeProperty = $"{RenbetraV1NamespaceUrl}/shape/property";

    /// <summary>
    /// Schema.org terms are used for common names so they keep their published meaning instead of a
    /// Renbetra-specific one.
    /// </summary>
    public const string SchemaOrgUrl = "https://schema.org";

    /// <summary>
    /// Friendly name.
    /// </summary>
    public const string Name = $"{SchemaOrgUrl}/name";

    public const string Title = $"{SchemaOrgUrl}/title";

    public const string Label = $"{SchemaOrgUrl}/label";

    public const string Description = $"{SchemaOrgUrl}/description";
}

/// <summary>
/// Paths for Renbetra Designer scheme entities.
/// </summary>
public static class SchemeUriPaths
{ 
    /// <summary>
    /// Scheme URIs are constants so they can be used in attributes and switch cases; renaming one
    /// changes the identity of every entity of that scheme.
    /// </summary>
    public const string ConceptScheme = $"{CommonUriPaths.SchemeUrl}/Concept";
    
    public const string CategoryScheme = $"{CommonUriPaths.SchemeUrl}/Category";

    public const string ArrayScheme = $"{CommonUriPaths.SchemeUrl}/Array";

    public const string QuestionScheme = $"{CommonUriPaths.SchemeUrl}/Question";

    public const string VariableScheme = $"{CommonUriPaths.SchemeUrl}/Variable";

    public const string ControlConstructScheme = $"{CommonUriPaths.SchemeUrl}/ControlConstruct";

    public const string SurveyScheme = $"{CommonUriPaths.SchemeUrl}/Survey";

    public const string AttachmentResourceScheme = $"{CommonUriPaths.SchemeUrl}/AttachmentResource";

    public const string NotebookResourceScheme = $"{CommonUriPaths.SchemeUrl}/NotebookResource";

    public const string ChartResourceScheme = $"{CommonUriPaths.SchemeUrl}/ChartResource";

    public const string RepositoryLinkScheme = $"{CommonUriPaths.SchemeUrl}/RepositoryLink";

    public const string ClassificationScheme = $"{CommonUriPaths.SchemeUrl}/Classification";

    public const string PublicationScheme = $"{CommonUriPaths.SchemeUrl}/Publication";

    public const string GraphicLinkScheme = $"{CommonUriPaths.SchemeUrl}/GraphicLink";

    public const string GraphicLayoutScheme = $"{CommonUriPaths.SchemeUrl}/GraphicLayout";

    public const string LogicalDatasetScheme = $"{CommonUriPaths.SchemeUrl}/LogicalDataset";

    /// <summary>
    /// Unlike the other members here these end in "Uri", but they are built from the same scheme
    /// base.
    /// </summary>
    public const string InstanceSchemeUri = $"{CommonUriPaths.SchemeUrl}/Instance";

    public const string IdentityFilterUri = $"{CommonUriPaths.SchemeUrl}/IdentityFilter";
}

/// <summary>
/// URIs for using when defining shape properties.
/// </summary>
public static class ShapeUriPaths
{
    /// <summary>
    /// These repeat the "/shape" segment instead of using CommonUriPaths.ShapeUrl, so both must
    /// change together if the shape path moves.
    /// </summary>
    public const string ShapeType = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/type";

    public const string ShapeUri = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/uri";

    /// <summary>
    /// A property referencing a listed shape URI.
    /// </summary>
    public const string ShapeEnumProperty = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/enumProperty";

    public const string ShapeMinLength = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/minLength";

    public const string ShapeMaxLength = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/maxLength";

    public const string ShapeMinItems = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/minItems";

    public const string ShapeMaxItems = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/maxItems";

    /// <summary>
    /// Named without the Shape prefix, but it lives under the same shape path as the others.
    /// </summary>
    public const string IsRequired = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/required";

    public const string ShapeValueFormat = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/format";

    public const string ShapeMinDate = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/minDate";

    public const string ShapeMaxDate = $"{CommonUriPaths.RenbetraV1NamespaceUrl}/shape/maxDate";
}
