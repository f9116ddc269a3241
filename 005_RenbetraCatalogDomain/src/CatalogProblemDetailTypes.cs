/*
 * Holds one shared definition per catalog error, each pairing a documentation path, a short title
 * and an error code. The definitions are static readonly fields built once when the class is first
 * used. They carry no status code or detail text, so whatever turns one into a response has to
 * supply those. Type paths are relative, not absolute URIs.
 */
namespace Renbetra.Catalog.Domain;

public static class CatalogProblemDetailTypes
{
    /// <summary>
    /// Arguments go in Type, Title, ErrorCode order; all three are strings, so a swapped pair still
    /// compiles.
    /// </summary>
    public static readonly CatalogProblemDetailDefinition CatalogDeletion = new(
        "/docs/errors/catalog-deletion",
        "Catalog content is unavailable for this operation",
        "CATALOG-DELETION");
    /// <summary>
    /// FileWorkCapacity and FileWorkRevision share the upper-case hyphenated code style used by
    /// most definitions here, 14 of 25.
    /// </summary>
    public static readonly CatalogProblemDetailDefinition FileWorkCapacity = new(
        "/docs/errors/file-work-capacity",
        "File work is waiting for capacity",
        "FILE-WORK-CAPACITY");
    public static readonly CatalogProblemDetailDefinition FileWorkRevision = new(
        "/docs/errors/file-work-revision",
        "The file operation changed",
        "FILE-WORK-REVISION");

    /// <summary>
    /// The seven export definitions use lower-case hyphenated codes equal to the last segment of
    /// their Type path, so any comparison against these codes has to keep this exact casing.
    /// </summary>
    public static readonly CatalogProblemDetailDefinition ExportFormatUnknown = new(
        "/docs/errors/export-format-unknown",
        "The export format is not known",
        "export-format-unknown");
    public static readonly CatalogProblemDetailDefinition ExportOptionsInvalid = new(
        "/docs/errors/export-options-invalid",
        "The export options are not valid",
        "export-options-invalid");
    public static readonly CatalogProblemDetailDefinition ExportFormatNotApplicable = new(
        "/docs/errors/export-format-not-applicable",
        "This cannot be exported in the format",
        "export-format-not-applicable");
    public static readonly CatalogProblemDetailDefinition ExportFormatNotForSeries = new(
        "/docs/errors/export-format-not-for-series",
        "The format describes one dataset, not a series",
        "export-format-not-for-series");
    public static readonly CatalogProblemDetailDefinition ExportFormatUnavailable = new(
        "/docs/errors/export-format-unavailable",
        "The export format is not available for this record",
        "export-format-unavailable");
    public static readonly CatalogProblemDetailDefinition ExportInProgress = new(
        "/docs/errors/export-in-progress",
        "The export is already being created",
        "export-in-progress");
    public static readonly CatalogProblemDetailDefinition ExportDeleting = new(
        "/docs/errors/export-deleting",
        "The export is being deleted",
        "export-deleting");
    public static readonly CatalogProblemDetailDefinition ExportTooLarge = new(
        "/docs/errors/export-too-large",
        "The export is too large to create",
        "export-too-large");

    public static readonly CatalogProblemDetailDefinition InvalidRequest = new(
        "/docs/errors/invalid-request",
        "The request is invalid",
        "INVALID-REQUEST");

    /// <summary>
    /// Here the code and the path differ in wording: the path ends in etag-mismatch while the code
    /// starts with ENTITY-, so neither can be derived from the other.
    /// </summary>
    public static readonly CatalogProblemDetailDefinition EntityPropertyEtagMismatch = new(
        "/docs/errors/etag-mismatch",
        "Entity property etag mismatch",
        "ENTITY-ETAG-MISMATCH");

    public static readonly CatalogProblemDetailDefinition EntityPropertyNotEditable = new(
        "/docs/errors/property-not-editable",
        "Entity property is not user editable",
        "ENTITY-PROPERTY-NOT-EDITABLE");

    /// <summary>
    /// The two publication codes differ from their paths only by case, e.g.
    /// publication-transition-blocked becomes PUBLICATION-TRANSITION-BLOCKED.
    /// </summary>
    public static readonly CatalogProblemDetailDefinition PublicationTransitionBlocked = new(
        "/docs/errors/publication-transition-blocked",
        "The record cannot move to the requested status",
        "PUBLICATION-TRANSITION-BLOCKED");

    public static readonly CatalogProblemDetailDefinition PublicationRequestPending = new(
        "/docs/errors/publication-request-pending",
        "A status request or schedule is already pending",
        "PUBLICATION-REQUEST-PENDING");

    public static readonly CatalogProblemDetailDefinition WorkflowStatusInUse = new(
        "/docs/errors/workflow-status-in-use",
        "Records hold this status",
        "WORKFLOW-STATUS-IN-USE");

    public static readonly CatalogProblemDetailDefinition ManualCheckInUse = new(
        "/docs/errors/manual-check-in-use",
        "Records reference this manual check",
        "MANUAL-CHECK-IN-USE");

    /// <summary>
    /// CurationCheckNotFound and the three spelling definitions use lower-case codes with
    /// underscores, a third style; going from such a path to its code means swapping hyphens for
    /// underscores.
    /// </summary>
    public static readonly CatalogProblemDetailDefinition CurationCheckNotFound = new(
        "/docs/errors/curation-check-not-found",
        "The automated curation check was not found",
        "curation_check_not_found");

    /// <summary>
    /// The other curation definitions keep the upper-case hyphenated style.
    /// </summary>
    public static readonly CatalogProblemDetailDefinition CurationDisabled = new(
        "/docs/errors/curation-disabled",
        "Curation is disabled",
        "CURATION-DISABLED");

    public static readonly CatalogProblemDetailDefinition CurationInitialization = new(
        "/docs/errors/curation-initialization",
        "Curation configuration needs attention",
        "CURATION-INITIALIZATION");

    public static readonly CatalogProblemDetailDefinition CurationEnablementConflict = new(
        "/docs/errors/curation-enablement-conflict",
        "Curation enablement could not be changed",
        "CURATION-ENABLEMENT-CONFLICT");

    public static readonly CatalogProblemDetailDefinition CurationSettingsConflict = new(
        "/docs/errors/curation-settings-conflict",
        "Saved curation settings changed",
        "CURATION-SETTINGS-CONFLICT");

    public static readonly CatalogProblemDetailDefinition CurationSpellingDictionaryUnavailable = new(
        "/docs/errors/curation-spelling-dictionary-unavailable",
        "The spelling dictionary is unavailable",
        "curation_spelling_dictionary_unavailable");

    public static readonly CatalogProblemDetailDefinition CurationSpellingOverlayInvalid = new(
        "/docs/errors/curation-spelling-overlay-invalid",
        "The spelling dictionary overlay is invalid",
        "curation_spelling_overlay_invalid");

    /// <summary>
    /// Version conflict on the spelling dictionary, as opposed to CurationSettingsConflict for
    /// saved settings; the two carry separate codes and paths.
    /// </summary>
    public static readonly CatalogProblemDetailDefinition CurationSpellingVersionConflict = new(
        "/docs/errors/curation-spelling-version-conflict",
        "The spelling dictionary was changed by another request",
        "curation_spelling_version_conflict");
}

/// <summary>
/// Value record: two definitions with equal Type, Title and ErrorCode compare equal, so equality
/// checks do not depend on using the shared instances above.
/// </summary>
public sealed record CatalogProblemDetailDefinition(
    string Type,
    string Title,
    string ErrorCode);
