/*
 * Turns one catalogued data file's descriptive and structural record into a Frictionless Data
 * Package JSON object, and returns it as text together with the issues collected along the way.
 * Build assembles the record and hands it to BuildJson. BuildJson fills the package-level
 * identity, dates, licence, contributors and relations, then adds one resource per data file
 * through BuildResource. BuildResource derives a path, a unique name and the size and hash from
 * the file facts cache, and builds a Table Schema whose fields come from BuildField and
 * WriteCategories. Every helper reports into one shared issue collector, and Set and SetArray
 * leave a property out rather than write a blank one.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Writes the rich metadata and structure of the catalogued data file as a
/// Frictionless Data Package (<c>datapackage.json</c>, profile 2.0), the de facto
/// standard interchange format for tabular datasets. Each data file the catalog
/// records becomes a resource: Table Schema fields built from the catalogued
/// variable formats and roles, the dataset's license and creators, and the file's
/// <c>bytes</c> and <c>hash</c>. Profile terms that nothing maps to carry the
/// <c>renbetra:</c> prefix.
/// </summary>
public sealed class FrictionlessDataPackageExporter : IMetadataExporter
{
    /// <summary>The Data Package profile this exporter writes.</summary>
    public const string Profile = "https://datapackage.org/profiles/2.0/datapackage.json";

    /// <summary>
    /// The Frictionless contributor role for the dataset's publisher. The profile
    /// does not enumerate roles, and Frictionless practice uses this one.
    /// </summary>
    public const string PublisherRole = "Distributor";

    /// <summary>
    /// Supplies the language, DOI, dataset URL, data path, data folder and target file name;
    /// several of these override what the catalog record holds.
    /// </summary>
    private readonly FrictionlessExportOptions options;
    private readonly DataFrameContext context;
    /// <summary>
    /// Asked once per data file for its name, size and hash; it can be shared with other exporters
    /// when one is passed in.
    /// </summary>
    private readonly ExportFileFactsCache facts;

    /// <summary>Creates an exporter for the catalogued data file.</summary>
    /// <param name="options">The export options, including an explicit data path.</param>
    /// <param name="context">The catalogued data file to export.</param>
    /// <param name="fileFacts">The per-batch cache of opened data files; one is created when none is given.</param>
    public FrictionlessDataPackageExporter(FrictionlessExportOptions options, DataFrameContext context, ExportFileFactsCache? fileFacts = null)
    {
        this.options = options;
        this.context = context;
        // With no cache passed in, the exporter gets one of its own, so it can run on its own.
        this.facts = fileFacts ?? new ExportFileFactsCache(null);
    }

    /// <inheritdoc />
    public ExportResult Export() => Build().Export(options.TargetFileName);

    /// <inheritdoc />
    public ExportDocument Build(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before the record is assembled and after the JSON is built;
        // BuildJson takes no token, so once it has started it runs to the end.
        cancellationToken.ThrowIfCancellationRequested();

        // The record is assembled in the option's language; every record.Text call below reads
        // from it.
        ExportRecord record = ExportRecordBuilder.Build(context, options.Language);
        ExportIssueCollector issues = new ExportIssueCollector();
        JsonObject datapackage = BuildJson(record, issues);

        cancellationToken.ThrowIfCancellationRequested();
        // The collected issues are returned beside the serialized text with the format tag json
        // rather than thrown, so the document carries its own notes and requirements.
        return new ExportDocument(ExportJson.Text(datapackage), "json", issues.Items);
    }

    /// <summary>
    /// Builds the <c>datapackage.json</c> object from an assembled record, sizing
    /// and hashing the catalogued data file (or the file at the given data file path).
    /// </summary>
    /// <param name="record">The assembled record.</param>
    /// <param name="issues">Collects any mapping notes and Frictionless requirements.</param>
    /// <returns>The populated datapackage.json</returns>
    public JsonObject BuildJson(ExportRecord record, ExportIssueCollector issues)
    {
        DescriptiveRecord descriptive = record.Descriptive;
        StructuralRecord frame = record.Structural;
        // Materialized once because it is counted inside the resource loop and enumerated again
        // for the final required checks.
        List<StructuralRecord> dataFiles = record.AllDataFiles.ToList();

        // The dataset title falls back to the frame label and the description to the frame
        // description; a null here later leads to a recommendation.
        string? title = record.Text(descriptive.Title) ?? record.Text(frame.FrameLabel);
        string? description = record.Text(descriptive.Description) ?? record.Text(frame.FrameDescription);

        // The package name is a slug of the title, with dataset passed as the fallback for a
        // missing title.
        JsonObject package = new JsonObject /*@formatter:wrap_chained_method_calls wrap_before_dot*/
        {
            ["$schema"] = Profile,
            ["name"] = ExportIdentifiers.ToSlug(title, "dataset"),
        };
        // A command-line DOI wins over the catalogued one.
        string? datasetDoi = options.Doi != null
            ? ExportIdentifiers.ToBareDoi(options.Doi)
            : descriptive.Doi;

        package["id"] = datasetDoi != null
            ? "https://doi.org/" + datasetDoi
            : descriptive.DatasetId.ToString("D");

        // Set writes nothing for null or whitespace, so absent metadata leaves the property out
        // instead of writing an empty string.
        Set(package, "title", title);
        Set(package, "description", description);
        Set(package, "version", descriptive.Version);
        // An empty DatasetUrl option counts as absent, so the catalogued landing page is used in
        // its place.
        Set(package, "homepage", ExportFormatting.NullIfEmpty(options.DatasetUrl) ?? descriptive.LandingPage);

        // Rfc3339 returns null both when there is no date and when the date is not precise enough;
        // the two branches below tell those cases apart only for the wording of the note.
        string? created = Rfc3339(descriptive.Created);
        if (created != null)
        {
            package["created"] = created;
        }
        else if (descriptive.Created == null)
        {
            issues.Note(
                "created is omitted: the dataset has no dct:created date-time.",
                "http://purl.org/dc/terms/created");
        }
        else
        {
            // For example, a created value holding only a year and month reaches this branch and
            // is quoted in the note.
            issues.Note(
                $"created is omitted: Frictionless requires an RFC 3339 date-time with seconds and an offset, and dct:created is '{ExportFormatting.Iso(descriptive.Created)}'.",
                "http://purl.org/dc/terms/created");
        }

        // Subjects are written as keywords with blank entries and exact duplicates dropped by
        // SetArray.
        SetArray(package, "keywords", descriptive.SubjectText);
        WriteLicenses(package, descriptive.License, issues);
        WriteContributors(package, descriptive);
        // Provenance text becomes a single sources entry that carries only a title.
        string? provenance = record.Text(descriptive.Provenance);
        if (provenance != null)
        {
            package["sources"] = new JsonArray /*@formatter:wrap_chained_method_calls wrap_before_dot*/
            {
                new JsonObject { ["title"] = provenance },
            };
        }

        // Related works: the generic dct:relation array for the unqualified
        // entries, plus a dct:<property> array per qualified property.
        SetArray(package, "dct:relation", descriptive.RelatedResources);
        // Qualified relations are grouped by their property identifier, and each group becomes one
        // array named after that property.
        foreach (IGrouping<string, TypedRelation> group in descriptive.TypedRelations.GroupBy(static relation => relation.Property))
        {
            // Keeps the text after the last slash or hash, so a property ending in terms/isPartOf
            // becomes dct:isPartOf; with neither character present, LastIndexOfAny gives -1 and
            // the whole key is kept.
            string localName = group.Key[(group.Key.LastIndexOfAny(['/', '#']) + 1)..];
            SetArray(package, "dct:" + localName, group.Select(static relation => relation.Identifier));
        }

        JsonArray resources = new JsonArray();
        // Shared across all resources so BuildResource can make each resource name unique within
        // the package.
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        foreach (StructuralRecord dataFile in dataFiles)
        {
            // The explicit data file path and data path options apply only when the package holds
            // exactly one data file; with several, each file is described from the catalog alone.
            bool single = dataFiles.Count == 1;
            DataFileFacts file = facts.Describe(single ? options.DataFilePath : null, dataFile);
            resources.Add(BuildResource(record, dataFile, file, single, names, issues));
        }
        package["resources"] = resources;

        // Recommendations are added after the package is built; they never stop properties from
        // being written.
        if (title is null)
        {
            issues.Recommended("A title is recommended.", "http://purl.org/dc/terms/title");
        }
        if (description is null)
        {
            issues.Recommended("A description is recommended.", "http://purl.org/dc/terms/description");
        }
        if (descriptive.License is null)
        {
            issues.Recommended(
                "A licence is recommended; Frictionless names it by its Open Definition identifier or URL.",
                "http://purl.org/dc/terms/license");
        }
        // For example, 1.2 fails the pattern, while 1.2.0 and 1.2.0-beta+5 pass.
        if (descriptive.Version != null && !SemanticVersion.IsMatch(descriptive.Version))
        {
            issues.Recommended(
                $"The version '{descriptive.Version}' does not follow Semantic Versioning (MAJOR.MINOR.PATCH), which Frictionless recommends.",
                "http://www.w3.org/ns/dcat#version");
        }

        // With no data files the package still gets an empty resources array, and one required
        // issue is recorded.
        if (dataFiles.Count == 0)
        {
            issues.Required("A Data Package requires at least one resource, and there is no data file to describe.");
        }
        else if (dataFiles.Any(static dataFile => dataFile.Variables.Count == 0))
        {
            // Only one issue is recorded however many data files have no variables.
            issues.Required("The Table Schema requires at least one field, and the data file has no variables.");
        }

        return package;
    }

    /// <summary>
    /// Writes licenses only for a URL licence; any other licence text is left out with a
    /// recommendation.
    /// </summary>
    private static void WriteLicenses(JsonObject package, string? license, ExportIssueCollector issues)
    {
        if (license is null)
        {
            return;
        }

        if (!ExportIdentifiers.IsUrl(license))
        {
            issues.Recommended(
                $"The licence '{license}' is not a URL or a known open licence, so licenses is omitted; Frictionless needs an Open Definition identifier or a URL.",
                "http://purl.org/dc/terms/license");
            return;
        }

        JsonObject licenseObject = new JsonObject();
        // A known licence supplies its Open Definition id, canonical URL and title, and that URL
        // replaces the catalogued one; an unknown URL is kept as the path alone.
        ExportLicense? known = ExportLicenses.Lookup(license);
        if (known is null)
        {
            licenseObject["path"] = license;
            issues.Note(
                "The licence URL is not one of the known open licences, so licenses[].name and title are omitted.",
                "http://purl.org/dc/terms/license");
        }
        else
        {
            // Set is used because the Open Definition id may be blank, in which case name is left
            // out.
            Set(licenseObject, "name", known.OpenDefinitionId);
            licenseObject["path"] = known.Url;
            licenseObject["title"] = known.Title;
        }

        package["licenses"] = new JsonArray { licenseObject };
    }

    /// <summary>
    /// Merges the creators, contributors, publisher and contact into one contributor list with
    /// unioned roles, keeping first-seen order.
    /// </summary>
    private static void WriteContributors(JsonObject package, DescriptiveRecord d)
    {
        // One contributor per agent (by id, falling back to name), unioning the
        // roles it holds across the four agent slots, in slot order.
        List<(AgentRecord Agent, List<string> Roles)> grouped = new List<(AgentRecord, List<string>)>();

        void Add(AgentRecord? agent, string? role)
        {
            if (agent == null)
            {
                return;
            }

            // Agents are matched by Id when the incoming agent has a non-empty Guid, otherwise by
            // exact Name; a creator who is also the contact therefore ends up as one entry with
            // roles creator and contact.
            int index = grouped.FindIndex(entry => agent.Id != Guid.Empty ? entry.Agent.Id == agent.Id : entry.Agent.Name == agent.Name);
            if (index < 0)
            {
                grouped.Add((agent, new List<string>()));
                index = grouped.Count - 1;
            }

            // A role is added once per agent, so an agent listed twice as creator still has a
            // single creator role.
            if (role != null && !grouped[index].Roles.Contains(role))
            {
                grouped[index].Roles.Add(role);
            }
        }

        foreach (AgentRecord creator in d.Creators)
        {
            Add(creator, "creator");
        }
        foreach (AgentRecord contributor in d.Contributors)
        {
            // Plain contributors are added with no role, so they appear in the list without adding
            // one.
            Add(contributor, null);
        }
        // Publisher and Contact may be null; Add returns early for them.
        Add(d.Publisher, PublisherRole);
        Add(d.Contact, "contact");

        JsonArray contributors = new JsonArray();
        foreach ((AgentRecord agent, List<string> roles) in grouped)
        {
            JsonObject contributor = new JsonObject { ["title"] = agent.Name };
            // Given and family names are written only for persons; organisations carry only their
            // title.
            if (agent.IsPerson)
            {
                Set(contributor, "givenName", agent.GivenName);
                Set(contributor, "familyName", agent.FamilyName);
            }
            // Only the first non-null of ORCID, ROR and URL is checked; if that one is not a URL,
            // no path is written and the later ones are not tried.
            string? url = agent.OrcidUrl ?? agent.Ror ?? agent.Url;
            if (ExportIdentifiers.IsUrl(url))
            {
                contributor["path"] = url;
            }
            Set(contributor, "email", agent.Email);
            // A contributor with no roles gets no roles property at all.
            SetArray(contributor, "roles", roles);
            contributors.Add(contributor);
        }

        // The contributors property is omitted when no agent was added.
        if (contributors.Count > 0)
        {
            package["contributors"] = contributors;
        }
    }

    private JsonObject BuildResource(
        ExportRecord record,
        StructuralRecord dataFile,
        DataFileFacts file,
        bool single,
        HashSet<string> names,
        ExportIssueCollector issues)
    {
        // Path choice comes first because the extension, the name slug and the media type are all
        // derived from it.
        string path = ResourcePath(file, single, issues);
        // The extension is lower-cased and loses its dot, so Survey.CSV gives csv, which then
        // decides whether the file counts as textual.
        string extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        bool textual = TextualFormats.Contains(extension);

        string baseName = ExportIdentifiers.ToSlug(Path.GetFileNameWithoutExtension(path), "data");
        string name = baseName;
        // names.Add fails for a name already taken, so three files that all slug to data become
        // data, data-2 and data-3.
        for (int i = 2; !names.Add(name); i++)
        {
            name = baseName + "-" + i; // resource names are unique within a package
        }

        JsonObject resource = new JsonObject { ["name"] = name, ["type"] = "table", ["path"] = path };
        // The format is left out when the path has no extension.
        Set(resource, "format", extension);
        Set(resource, "mediatype", ExportMediaTypes.FromFileName(path));
        // Size and hash are written only when the facts cache could supply them.
        if (file.Size.HasValue)
        {
            resource["bytes"] = file.Size.Value;
        }
        if (file.Sha256 != null)
        {
            resource["hash"] = "sha256:" + file.Sha256;
        }

        // Identifier-role variables, in variable order, become the primary key and are never
        // marked required.
        List<string> keys = dataFile.Variables.Where(static variable => variable.Role == VariableRole.Identifier).Select(static variable => variable.Name).ToList();
        JsonArray fields = new JsonArray();
        foreach (VariableRecord variable in dataFile.Variables)
        {
            fields.Add(BuildField(record, dataFile, variable, textual, keys.Contains(variable.Name), issues));
        }

        JsonObject schema = new JsonObject { ["fields"] = fields };
        if (textual)
        {
            // Textual files declare the empty string as missing for the whole schema.
            schema["missingValues"] = new JsonArray { string.Empty };
        }
        if (keys.Count > 0)
        {
            schema["primaryKey"] = new JsonArray(keys.Select(static key => (JsonNode?)JsonValue.Create(key)).ToArray());
        }

        resource["schema"] = schema;
        return resource;
    }

    /// <summary>
    /// Picks the resource path: a valid explicit data path, then the catalogued file name placed in
    /// the data folder, then the bare file name, with data.csv as the last fallback.
    /// </summary>
    private string ResourcePath(DataFileFacts file, bool single, ExportIssueCollector issues)
    {
        // An explicit data path wins when it is a shareable path or URL.
        string? explicitPath = single ? NormalizePath(options.DataPath) : null;
        // For example, a single file with DataPath .\out\data.csv normalizes to out/data.csv,
        // passes validation and is returned unchanged.
        if (explicitPath is not null && IsValidPath(explicitPath))
        {
            return explicitPath;
        }

        // Otherwise the catalogued file name, kept in its own folder or beside the
        // datapackage.json.
        string? fileName = NormalizePath(file.FileName);
        // A missing catalogued name, or one that fails validation such as an absolute path, is
        // replaced by data.csv.
        string name = fileName is not null && IsValidPath(fileName) ? fileName : "data.csv";

        if (explicitPath is null)
        {
            // The data folder is used only when no explicit path was given; a rejected explicit
            // path skips it and leads to the note below.
            string? folder = NormalizePath(options.DataFolder);
            if (folder != null && IsValidPath(folder + "/" + name))
            {
                // A trailing slash on the folder is trimmed, so export/ plus file.csv gives
                // export/file.csv; a URL file name fails validation here because the joined string
                // contains :// and is returned as it is.
                return folder.TrimEnd('/') + "/" + name;
            }
        }

        if (explicitPath is not null)
        {
            issues.Note($"The data path '{options.DataPath}' is not a relative POSIX path or URL the profile allows, so the resource path is '{name}'.", option: nameof(options.DataPath));
        }

        return name;
    }

    /// <summary>
    /// Trims the text, turns backslashes into slashes and strips every leading ./, so ././a.csv
    /// becomes a.csv, and returns null for blank input or for a lone ./ that leaves nothing.
    /// </summary>
    private static string? NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        string result = path.Trim().Replace('\\', '/');
        while (result.StartsWith("./", StringComparison.Ordinal))
        {
            result = result[2..];
        }

        return result.Length == 0 ? null : result;
    }

    private static bool IsValidPath(string path)
    {
        // An HTTP(S) or FTP(S) URL is always allowed.
        if (Regex.IsMatch(path, "^(http|ftp)s?://", RegexOptions.IgnoreCase))
        {
            return true;
        }

        // A leading dot rejects parent paths such as ../x and also names that start with a dot;
        // file: is rejected in any letter case.
        if (path.Length == 0 || path[0] is '.' or '/' or '~' || path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return false; // must be relative: no leading slash, dot, tilde, or scheme
        }

        // Otherwise the path must not contain /../ or an embedded scheme separator, and must
        // contain no backslash.
        return !path.Contains("/../", StringComparison.Ordinal)
            && !path.Contains("://", StringComparison.Ordinal)
            && !path.Contains('\\');
    }

    /// <summary>
    /// Builds one Table Schema field: the mapped type and format, the label and description,
    /// categories from the code list, and missing values from the missing-code list and the invalid
    /// codes.
    /// </summary>
    private static JsonObject BuildField(
        ExportRecord record,
        StructuralRecord dataFile,
        VariableRecord variable,
        bool textual,
        bool isKey,
        ExportIssueCollector issues)
    {
        (string type, string? format) = ExportMediaTypes.FrictionlessType(variable.DataType);

        // name and type are required by the profile; everything else is optional.
        JsonObject field = new JsonObject { ["name"] = variable.Name, ["type"] = type };
        // The format is omitted when the type mapping gives none.
        Set(field, "format", format);
        Set(field, "title", record.Text(variable.Label));
        Set(field, "description", record.Text(variable.Description));

        // The code list may be absent, so every use below goes through null-conditional access.
        CodeListRecord? codes = dataFile.GetCodeList(variable.CodeListId);

        // Missing categories: from the variable's missing-values list, then any
        // invalid codes it records, first label wins.
        CodeListRecord? missingCodesList = dataFile.GetCodeList(variable.MissingValuesCodeListId);

        List<(string Notation, string? Label)> missingCodes = new List<(string Notation, string? Label)>();
        // Missing codes keep their catalogue order, and a duplicate notation keeps the first label
        // seen.
        foreach (CodeRecord code in missingCodesList?.Codes ?? new List<CodeRecord>())
        {
            if (!missingCodes.Any(entry => entry.Notation == code.Notation))
            {
                missingCodes.Add((code.Notation, record.Text(code.Label)));
            }
        }
        foreach (CategoryStatistic invalid in variable.Statistics?.InvalidCategoryStatistics ?? new List<CategoryStatistic>())
        {
            if (!missingCodes.Any(entry => entry.Notation == invalid.Notation))
            {
                // An invalid code takes its label from the main code list when it is defined
                // there, and otherwise has no label.
                CodeRecord? definition = codes?.Codes.FirstOrDefault(code => code.Notation == invalid.Notation);
                missingCodes.Add((invalid.Notation, definition is null ? null : record.Text(definition.Label)));
            }
        }

        HashSet<string> missingCodeSet = missingCodes.Select(static entry => entry.Notation).ToHashSet(StringComparer.Ordinal);
        // Categories are the code list without the missing codes; codes 1, 2 and 9 with 9 missing
        // give categories 1 and 2 and a missing value 9.
        List<CodeRecord> categories = codes?.Codes.Where(code => !missingCodeSet.Contains(code.Notation)).ToList() ?? [];

        if (categories.Count > 0)
        {
            WriteCategories(record, variable, type, categories, field, issues);
        }

        if (missingCodes.Count > 0)
        {
            JsonArray missingValues = new JsonArray();
            // On textual files the empty string is listed first, so it stays missing next to the
            // codes.
            if (textual)
            {
                missingValues.Add(new JsonObject { ["value"] = string.Empty });
            }

            // A repeated missing-value label is dropped from the later code, which still appears
            // but without a label, and a note records it.
            HashSet<string> usedLabels = new HashSet<string>(StringComparer.Ordinal);
            foreach ((string notation, string? label) in missingCodes)
            {
                JsonObject missing = new JsonObject { ["value"] = notation };
                if (label is null)
                {
                    // No label.
                }
                else if (!usedLabels.Add(label))
                {
                    issues.Note(
                        $"Field '{variable.Name}': the missing-value label '{label}' is repeated for code '{notation}', " +
                        "and Frictionless requires unique labels, so the later code is written without a label.");
                }
                else
                {
                    missing["label"] = label;
                }

                missingValues.Add(missing);
            }

            field["missingValues"] = missingValues;
        }

        // A field is marked required only when the catalog rules out nulls, it has
        // no missing codes, and it is not part of the primary key.
        if (variable.Nullable == false && missingCodes.Count == 0 && !isKey)
        {
            // Nullable must be false; a null Nullable, meaning unknown, never produces a required
            // constraint.
            field["constraints"] = new JsonObject { ["required"] = true };
        }

        return field;
    }

    /// <summary>
    /// Writes categories for string and integer fields whose codes fit the type; otherwise writes
    /// an enum constraint (except on boolean fields) plus renbetra:valueLabels.
    /// </summary>
    private static void WriteCategories(
        ExportRecord record,
        VariableRecord variable,
        string type,
        List<CodeRecord> categories,
        JsonObject field,
        ExportIssueCollector issues)
    {
        // Each code's value in the field's own type: integer fields take integers,
        // string fields take strings; every other type falls back to constraints.
        List<(JsonNode Value, string Key)> values = new List<(JsonNode Value, string Key)>();
        // Only string and integer types start out valid; every other type goes straight to the
        // fallback below.
        bool valid = type == "string" || type == "integer";
        foreach (CodeRecord code in categories)
        {
            // Integer codes are parsed with the invariant culture, so 007 becomes 7 with the key
            // 7.
            if (type == "integer" && long.TryParse(code.Notation, NumberStyles.Integer, CultureInfo.InvariantCulture, out long numeric))
            {
                values.Add((JsonValue.Create(numeric)!, numeric.ToString(CultureInfo.InvariantCulture)));
            }
            else if (type == "integer")
            {
                // A single non-numeric code on an integer field abandons categories for the whole
                // field.
                valid = false;
                break;
            }
            else
            {
                values.Add((JsonValue.Create(code.Notation)!, code.Notation));
            }
        }

        // In the fallback the enum lists distinct notations as strings, in code order.
        if (!valid)
        {
            // Boolean fields get no enum constraint, only the renbetra:valueLabels extension.
            if (type != "boolean")
            {
                // Use existing Table Schema terms: the codes give an enum constraint,
                // and the labels ride as a renbetra: extension at field level.
                field["constraints"] = new JsonObject
                {
                    ["enum"] = new JsonArray(
                        categories.Select(static code => code.Notation)
                                  .Distinct(StringComparer.Ordinal)
                                  .Select(static notation => (JsonNode?)JsonValue.Create(notation))
                                  .ToArray()),
                };
            }

            // Every category gets an entry here, with the notation used as the label when it has
            // none.
            field["renbetra:valueLabels"] = new JsonArray(
                categories.Select(code => (JsonNode?)new JsonObject
                {
                    ["value"] = code.Notation,
                    ["label"] = record.Text(code.Label) ?? code.Notation,
                })
                          .ToArray());

            issues.Note(
                $"Field '{variable.Name}' is a {type} field whose value labels cannot be Frictionless categories " +
                "(allowed only on string and integer fields with matching codes); its codes are written as constraints.enum and the labels under renbetra:valueLabels.");
            return;
        }

        JsonArray list = new JsonArray();
        HashSet<string> usedKeys = new HashSet<string>(StringComparer.Ordinal);
        HashSet<string> usedLabels = new HashSet<string>(StringComparer.Ordinal);
        // On the valid path values holds exactly one entry per category, so Zip pairs each code
        // with its own value.
        foreach ((CodeRecord code, (JsonNode Value, string Key) value) in categories.Zip(values))
        {
            // Codes that parse to the same integer, such as 7 and 07, share a key; the later one
            // is skipped with a note.
            if (!usedKeys.Add(value.Key))
            {
                issues.Note(
                    $"Field '{variable.Name}': the codes '{code.Notation}' and '{value.Key}' are the same {type} value, " +
                    "so the later one is left out of categories.");
                continue;
            }

            JsonObject category = new JsonObject { ["value"] = value.Value };
            // As with missing values, a repeated category label is dropped from the later code,
            // which stays in the list without a label.
            string? label = record.Text(code.Label);
            if (label is null)
            {
                // No label.
            }
            else if (!usedLabels.Add(label))
            {
                issues.Note(
                    $"Field '{variable.Name}': the category label '{label}' is repeated for code '{code.Notation}', " +
                    "and Frictionless requires unique labels, so the later code is written without a label.");
            }
            else
            {
                category["label"] = label;
            }

            list.Add(category);
        }

        field["categories"] = list;

        // categoriesOrdered is true for ordinal and false for nominal, and is left out for any
        // other level of measurement.
        if (variable.LevelOfMeasurement == LevelOfMeasurement.Ordinal)
        {
            field["categoriesOrdered"] = true;
        }
        else if (variable.LevelOfMeasurement == LevelOfMeasurement.Nominal)
        {
            field["categoriesOrdered"] = false;
        }
    }

    // The RFC 3339 date-time form of a precise temporal expression, or null.
    private static string? Rfc3339(Iso8601TemporalExpression? expression)
    {
        // A missing expression, a range, or a missing start date gives null.
        PartialDateTime? start = expression?.StartDate;
        if (expression is null || expression.IsRange || start is null)
        {
            return null;
        }

        // Frictionless wants an explicit time and an offset; PartialDateTime's own
        // form carries both as ISO 8601.
        return start.Month.HasValue && start.Day.HasValue && start.Hour.HasValue
            && start.Minute.HasValue && start.Second.HasValue
            && !string.IsNullOrEmpty(start.TimeZone)
            ? start.ToString()
            : null;
    }

    /// <summary>
    /// A blank or null value leaves any existing property untouched rather than clearing it.
    /// </summary>
    private static void Set(JsonObject target, string property, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            target[property] = value;
        }
    }

    private static void SetArray(JsonObject target, string property, IEnumerable<string?> values)
    {
        // Blank entries are dropped and duplicates removed by ordinal comparison, keeping the
        // order in which values first appear.
        List<string> filtered = values.Where(static value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToList()!;
        // An empty result leaves the property out instead of writing an empty array.
        if (filtered.Count > 0)
        {
            target[property] = new JsonArray(filtered.Select(static value => (JsonNode?)JsonValue.Create(value)).ToArray());
        }
    }

    // A textual data file needs the conventional empty missing value.
    private static readonly HashSet<string> TextualFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "csv", "tsv", "tab", "txt",
    };

    /// <summary>
    /// Accepts MAJOR.MINOR.PATCH with an optional hyphen pre-release part and an optional plus
    /// build part, each made of letters, digits, dots and hyphens.
    /// </summary>
    private static readonly Regex SemanticVersion = new Regex(
        @"^\d+\.\d+\.\d+(-[0-9A-Za-z.-]+)?(\+[0-9A-Za-z.-]+)?$",
        RegexOptions.Compiled);
}
