/*
 * Describes the teams proposed for a new organization as immutable records: each
 * DefaultTeamDefinition carries a key, display name, description, slug and base role id, and each
 * DefaultTeamGroup bundles five of them under a heading and caption. DefaultTeamCatalog builds the
 * seven groups once in a static list and flattens them into a private dictionary keyed by team
 * key, which TryGet reads. In every definition shown the slug equals the key. TryGet returns false
 * for an unknown key and fills the definition only on success, as NotNullWhen(true) tells the
 * compiler.
 */
using System.Diagnostics.CodeAnalysis;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// A team proposed when an organization is created. <see cref="BaseRoleId"/>
/// names one of the well-known <c>org_*</c> base roles, so the same ladder
/// applies to every default team.
/// </summary>
public record DefaultTeamDefinition(string Key, string Name, string Description, string Slug, string BaseRoleId);

/// <summary>
/// A group of related default teams, offered together as a heading on the
/// organization setup screen.
/// </summary>
public record DefaultTeamGroup(string Key, string Heading, string Caption, IReadOnlyList<DefaultTeamDefinition> Teams);

/// <summary>
/// The default teams offered when an organization is created, grouped by the
/// kind of organization whose staff they serve. Each team's base role follows
/// the same ladder - reader, proposer, writer, maintainer, admin - so the
/// proposal workflow behaves the same no matter which group a team belongs
/// to. The server resolves a requested team to one of these definitions; a
/// team named outside this catalog is rejected rather than defined from free
/// text.
/// </summary>
public static class DefaultTeamCatalog
{
    /// <summary>
    /// Seven groups of five teams give thirty-five definitions, and each key appears once across
    /// all groups. Five groups run reader, proposer, writer, maintainer, admin; the statistical
    /// office and survey firm groups have no reader team and two writer teams instead. A new team
    /// needs a key that is unused everywhere in this list, not just within its own group, because
    /// the dictionary below is built from all groups together.
    /// </summary>
    public static IReadOnlyList<DefaultTeamGroup> Groups { get; } =
    [
        new("statoffice",
            "Statistical office",
            "For a national statistical office or agency",
            [
                new("datacollection", "Data Collection", "Field operations staff who propose updates from collection.", "datacollection", "org_proposer"),
                new("subjectmatter", "Subject Matter", "Domain experts who document studies and series.", "subjectmatter", "org_writer"),
                new("methodology", "Methodology", "Designs questionnaires, classifications, and methods.", "methodology", "org_writer"),
                new("dissemination", "Dissemination", "Reviews and publishes metadata for release.", "dissemination", "org_maintainer"),
                new("datastewards", "Data Stewards", "Owns metadata standards and administers the catalog.", "datastewards", "org_admin")
            ]),
        new("archive",
            "Data archive",
            "For a data archive or repository",
            [
                new("accessservices", "Access Services", "Supports discovery and answers user questions.", "accessservices", "org_reader"),
                new("depositors", "Depositors", "Researchers who deposit data and propose new records.", "depositors", "org_proposer"),
                new("curators", "Curators", "Prepares and enhances deposited metadata.", "curators", "org_writer"),
                new("archivists", "Archivists", "Approves and publishes curated records.", "archivists", "org_maintainer"),
                new("repositorymanagers", "Repository Managers", "Administers the repository, its settings, and membership.", "repositorymanagers", "org_admin")
            ]),
        new("research",
            "Research team",
            "For a research project or institute",
            [
                new("collaborators", "Collaborators", "External partners with read access to the catalog.", "collaborators", "org_reader"),
                new("assistants", "Research Assistants", "Drafts and proposes metadata updates.", "assistants", "org_proposer"),
                new("researchers", "Researchers", "Creates and edits study documentation.", "researchers", "org_writer"),
                new("investigators", "Principal Investigators", "Leads the project and approves what is published.", "investigators", "org_maintainer"),
                new("datamanagers", "Data Managers", "Administers the organization and its settings.", "datamanagers", "org_admin")
            ]),
        new("surveyfirm",
            "Survey research firm",
            "For a survey research or polling organization",
            [
                new("fieldoperations", "Field Operations", "Runs data collection and proposes updates from the field.", "fieldoperations", "org_proposer"),
                new("questionnairedesign", "Questionnaire Design", "Designs and documents survey instruments.", "questionnairedesign", "org_writer"),
                new("analysts", "Research Analysts", "Analyzes data and documents derived variables.", "analysts", "org_writer"),
                new("projectdirectors", "Project Directors", "Oversees studies and approves releases.", "projectdirectors", "org_maintainer"),
                new("dataoperations", "Data Operations", "Administers the catalog and data pipelines.", "dataoperations", "org_admin")
            ]),
        new("longitudinal",
            "Longitudinal study",
            "For a cohort or panel study program",
            [
                new("advisors", "Scientific Advisors", "Advisory board members with read access to the study.", "advisors", "org_reader"),
                new("fieldwork", "Fieldwork", "Fieldwork partners who propose updates from each wave.", "fieldwork", "org_proposer"),
                new("surveymanagers", "Survey Managers", "Documents instruments and data wave by wave.", "surveymanagers", "org_writer"),
                new("studydirectors", "Study Directors", "Leads the study and approves releases.", "studydirectors", "org_maintainer"),
                new("datamanagement", "Data Management", "Administers the study's catalog and settings.", "datamanagement", "org_admin")
            ]),
        new("university",
            "University data service",
            "For a library or campus research data service",
            [
                new("campusresearchers", "Campus Researchers", "Faculty and students with read access to the collection.", "campusresearchers", "org_reader"),
                new("studentassistants", "Student Assistants", "Drafts and proposes metadata under supervision.", "studentassistants", "org_proposer"),
                new("liaisonlibrarians", "Liaison Librarians", "Documents deposits from their departments.", "liaisonlibrarians", "org_writer"),
                new("datalibrarians", "Data Librarians", "Curates and approves the data collection.", "datalibrarians", "org_maintainer"),
                new("librarysystems", "Library Systems", "Administers the catalog and its integrations.", "librarysystems", "org_admin")
            ]),
        new("international",
            "International organization",
            "For a development agency or microdata library",
            [
                new("partneragencies", "Partner Agencies", "Partner organizations with read access to the library.", "partneragencies", "org_reader"),
                new("countryoffices", "Country Offices", "Country teams that deposit surveys and propose records.", "countryoffices", "org_proposer"),
                new("surveyprograms", "Survey Programs", "Documents survey programs and their datasets.", "surveyprograms", "org_writer"),
                new("microdatacurators", "Microdata Curators", "Reviews and approves records for the microdata library.", "microdatacurators", "org_maintainer"),
                new("libraryadministrators", "Library Administrators", "Administers the microdata library and membership.", "libraryadministrators", "org_admin")
            ])
    ];

    /// <summary>
    /// Static field initializers run in textual order, so this line must stay below Groups or it
    /// would read a null list. ToDictionary throws on a duplicate key, and during static
    /// initialization that surfaces as a TypeInitializationException on first use of the class.
    /// Keys compare ordinally, so lookups are case-sensitive: "Curators" does not match "curators".
    /// A null key passed to TryGet makes Dictionary.TryGetValue throw ArgumentNullException rather
    /// than return false.
    /// </summary>
    private static readonly Dictionary<string, DefaultTeamDefinition> teamsByKey = Groups.SelectMany(group => group.Teams).ToDictionary(team => team.Key, StringComparer.Ordinal);

    /// <summary>Looks up a default team by its key.</summary>
    public static bool TryGet(string key, [NotNullWhen(true)] out DefaultTeamDefinition? definition) =>
        teamsByKey.TryGetValue(key, out definition);
}
