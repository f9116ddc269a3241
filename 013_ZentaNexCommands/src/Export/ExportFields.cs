/*
 * Names full property URIs as compile-time constants, so code can match or request metadata
 * properties without repeating the strings. Most come from Dublin Core terms and DCAT, a few from
 * FOAF, schema.org, DPV, DQV and ADMS, and the rest from a health vocabulary and a data
 * documentation namespace. The file also declares the two-method contract for a metadata exporter.
 */
namespace ZentaNex.Commands.Export;

/// <summary>
/// Matching is by exact string, so the scheme matters: the schema.org and DPV entries use https,
/// while the Dublin Core and DCAT entries use http.
/// </summary>
public static class ExportFields
{
    public const string Title = "http://purl.org/dc/terms/title";
    public const string Description = "http://purl.org/dc/terms/description";
    public const string License = "http://purl.org/dc/terms/license";
    public const string Creator = "http://purl.org/dc/terms/creator";
    public const string Contributor = "http://purl.org/dc/terms/contributor";
    public const string Issued = "http://purl.org/dc/terms/issued";
    public const string Modified = "http://purl.org/dc/terms/modified";
    public const string Publisher = "http://purl.org/dc/terms/publisher";
    public const string Identifier = "http://purl.org/dc/terms/identifier";
    public const string Relation = "http://purl.org/dc/terms/relation";
    public const string AccessRights = "http://purl.org/dc/terms/accessRights";
    public const string Rights = "http://purl.org/dc/terms/rights";
    public const string ContactPoint = "http://www.w3.org/ns/dcat#contactPoint";
    public const string Keyword = "http://www.w3.org/ns/dcat#keyword";
    public const string LandingPage = "http://www.w3.org/ns/dcat#landingPage";
    public const string Version = "http://www.w3.org/ns/dcat#version";
    public const string Theme = "http://www.w3.org/ns/dcat#theme";
    public const string Created = "http://purl.org/dc/terms/created";
    public const string Language = "http://purl.org/dc/terms/language";
    public const string Spatial = "http://purl.org/dc/terms/spatial";
    public const string Temporal = "http://purl.org/dc/terms/temporal";
    public const string Subject = "http://purl.org/dc/terms/subject";
    public const string Funder = "https://schema.org/funder";
    public const string BibliographicCitation = "http://purl.org/dc/terms/bibliographicCitation";
    public const string PublicationYear = "https://datadocumentation.org/ns/datadoc#publicationYear";
    public const string Type = "http://purl.org/dc/terms/type";
    public const string Provenance = "http://purl.org/dc/terms/provenance";
    public const string ConformsTo = "http://purl.org/dc/terms/conformsTo";
    /// <summary>
    /// The constant name differs from the URI's local name, accrualPeriodicity, so searching by the
    /// property name will not find this constant.
    /// </summary>
    public const string Frequency = "http://purl.org/dc/terms/accrualPeriodicity";
    public const string Source = "http://purl.org/dc/terms/source";
    public const string IsReferencedBy = "http://purl.org/dc/terms/isReferencedBy";
    /// <summary>
    /// Same URI that DdiStudyFields.Read builds with DataDoc("universe"), so both refer to one
    /// property.
    /// </summary>
    public const string Universe = "https://datadocumentation.org/ns/datadoc#universe";
    public const string TemporalResolution = "http://www.w3.org/ns/dcat#temporalResolution";
    /// <summary>
    /// Documentation maps to the FOAF page property, not to a Dublin Core term.
    /// </summary>
    public const string Documentation = "http://xmlns.com/foaf/0.1/page";
    public const string ApplicableLegislation = "http://data.europa.eu/r5r/applicableLegislation";
    public const string HealthCategory = "http://healthdataportal.eu/ns/health#healthCategory";
    public const string HealthTheme = "http://healthdataportal.eu/ns/health#healthTheme";
    /// <summary>
    /// The local name is the short form hdab, not the spelled-out constant name.
    /// </summary>
    public const string HealthDataAccessBody = "http://healthdataportal.eu/ns/health#hdab";
    public const string Custodian = "http://data.europa.eu/930/custodian";
    public const string MinTypicalAge = "http://healthdataportal.eu/ns/health#minTypicalAge";
    public const string MaxTypicalAge = "http://healthdataportal.eu/ns/health#maxTypicalAge";
    public const string UniqueIndividuals = "http://healthdataportal.eu/ns/health#numberOfUniqueIndividuals";
    public const string RetentionPeriod = "http://healthdataportal.eu/ns/health#retentionPeriod";
    public const string CodingSystem = "http://healthdataportal.eu/ns/health#hasCodingSystem";
    public const string CodeValues = "http://healthdataportal.eu/ns/health#hasCodeValues";
    public const string Analytics = "http://healthdataportal.eu/ns/health#analytics";
    public const string PersonalData = "https://w3id.org/dpv#hasPersonalData";
    /// <summary>
    /// This is the DPV purpose property. It differs from the DDI purpose property that
    /// DdiStudyFields.Read stores in Purpose, so the two are never interchangeable.
    /// </summary>
    public const string Purpose = "https://w3id.org/dpv#hasPurpose";
    public const string LegalBasis = "https://w3id.org/dpv#hasLegalBasis";
    public const string QualityAnnotation = "http://www.w3.org/ns/dqv#hasQualityAnnotation";
    public const string Sample = "http://www.w3.org/ns/adms#sample";
    public const string OrganizationEmail = "https://schema.org/email";
    public const string OrganizationContactPage = "http://data.europa.eu/m8g/contactPage";
    public const string OrganizationTelephone = "https://schema.org/telephone";
}

/// <summary>
/// Contract for a metadata exporter: Build takes a cancellation token and returns an
/// ExportDocument, while Export takes no arguments and returns an ExportResult.
/// </summary>
public interface IMetadataExporter
{
    ExportResult Export();
    ExportDocument Build(CancellationToken cancellationToken = default);
}
