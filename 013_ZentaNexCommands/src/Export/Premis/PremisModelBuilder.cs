/*
 * Builds a format-neutral PREMIS model from an export record and its file list: one intellectual
 * entity, one file object per listed file, one representation per distinct data part, then events,
 * agents and rights statements. Build fills the model in a fixed order: entity, representations,
 * file objects, then the import, packaging, conversion and digest events, then rights. Later steps
 * link objects through identifiers assigned earlier. The file objects are built one-for-one and in
 * order from the files, and FileOf pairs the two lists by index. Agents are shared through
 * model.Agents and looked up by identifier, so repeated requests return the same agent.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Export;

namespace ZentaNex.Commands.Export.Premis;

/// <summary>
/// Turns the shared evidence record and its derived file manifest into a
/// format-neutral PREMIS model. Everything PREMIS-specific - the PRONOM
/// registry as the stable format vocabulary, the SHA-256/SHA-512 fixity pair,
/// the two identifier levels and the relationship of representation to
/// generating process - is decided here and nowhere else.
/// </summary>
public static class PremisModelBuilder
{
    /// <summary>
    /// The significant property PREMIS recommends recording for a tabular object.
    /// </summary>
    public const string RecordCountProperty = "record count";

    /// <summary>
    /// Identifier type used for every locally minted identifier: file paths, representations,
    /// events, rights statements and named agents.
    /// </summary>
    private const string LocalType = "local";
    /// <summary>
    /// Used both in the import event's detail text and as the reader agent's name, so the two
    /// always agree.
    /// </summary>
    private const string SasquatchName = "Renbetra Sasquatch";

    public static PremisModel Build(
        ExportRecord record,
        IReadOnlyList<PremisFile> files,
        PremisBuildContext context,
        ExportIssueCollector issues)
    {
        DescriptiveRecord descriptive = record.Descriptive;
        // The "D" format gives the hyphenated GUID string, which also prefixes every event and
        // rights identifier.
        string datasetId = descriptive.DatasetId.ToString("D");
        // A DOI passed in the context wins over the one in the record, and only the context value
        // is normalised through ToBareDoi.
        string? doi = ExportIdentifiers.ToBareDoi(context.Doi) ?? descriptive.Doi;
        // A URL counts only if it passes both the URL and IRI checks in ValidUrl; otherwise the
        // landing page is tried, and failing both the value is null.
        string? datasetUrl = ValidUrl(context.DatasetUrl) ?? ValidUrl(descriptive.LandingPage);
        // Without a DOI the UUID string serves as the dataset identifier; Created stays null when
        // neither the package start nor the digest time is known.
        var model = new PremisModel
        {
            Title = record.Text(descriptive.Title),
            DatasetIdentifier = doi ?? datasetId,
            DatasetIri = ExportIdentifiers.DatasetIri(doi, datasetUrl, descriptive.DatasetId),
            MintBase = ExportIdentifiers.MintBase(datasetUrl, descriptive.DatasetId),
            Created = context.PackageStarted ?? context.DigestsComputed,
        };

        // The label falls back to the UUID string when the record yields no title text.
        var entity = new PremisObject
        {
            Category = PremisObjectCategory.IntellectualEntity,
            Identifiers = EntityIdentifiers(descriptive, datasetId, doi, datasetUrl),
            Label = model.Title ?? datasetId,
        };
        model.Objects.Add(entity);
        // EntityIdentifiers always starts with the UUID, so a count of one means no DOI, URL or
        // other identifier was found.
        if (entity.Identifiers.Count == 1)
        {
            issues.Recommended(
                "No persistent identifier is recorded, so the dataset is identified only by its internal identifier.",
                "http://purl.org/dc/terms/identifier",
                "Doi");
        }

        // Select keeps the order and count of files, which FileOf depends on when it pairs both
        // lists by index.
        var fileObjects = files.Select(FileObject).ToList();
        // Only the first Parquet data file is kept; it is the source of the conversion events and
        // the outcome of the import event, and null disables both links.
        PremisObject? parquet = FileOf(files, fileObjects, PackagePart.ParquetData).FirstOrDefault();

        // Representations go into model.Objects before the files, giving the order entity,
        // representations, files; this call also adds inclusion links to the file objects in
        // place.
        AddRepresentations(model, entity, files, fileObjects);
        model.Objects.AddRange(fileObjects);
        // Files outside the data role are tied to the entity by a reference link; data files reach
        // it only through the representations built above.
        foreach (PremisObject file in fileObjects.Where(file => file.Role != PremisFileRole.Data))
        {
            file.Relationships.Add(new PremisRelationship(
                PremisVocabulary.RelationshipType.Reference, PremisVocabulary.RelationshipSubType.Documents,
                entity.Identifier, null));
        }

        // A format that is present but has no registry key is still written by name; the note
        // records why no PRONOM key appears.
        foreach (PremisObject file in fileObjects.Where(file => file.Format is not null && file.Format.RegistryKey is null))
        {
            issues.Note(
                $"The format of {file.Label} has no single entry in the PRONOM registry, so only its name is written.",
                null, null);
        }

        // Events are appended in this order, so model.Events lists import, packaging, conversions,
        // documents and digests in that sequence.
        AddImportEvent(model, context, parquet, datasetId, issues);
        AddPackageEvent(model, context, entity, datasetId);
        AddCreationEvents(model, context, files, fileObjects, parquet, datasetId);
        AddDigestEvent(model, context, fileObjects, datasetId);
        AddRights(model, record, entity, datasetId, issues);
        return model;
    }

    private static List<PremisIdentifier> EntityIdentifiers(
        DescriptiveRecord descriptive, string datasetId, string? doi, string? datasetUrl)
    {
        // The UUID is always the first identifier, whatever else is found.
        var identifiers = new List<PremisIdentifier> { new("UUID", datasetId) };
        // The DOI and URL are added without a duplicate check; the later values go through Add,
        // which skips any identifier already present, such as a second copy of the same DOI.
        if (doi is not null)
        {
            identifiers.Add(new PremisIdentifier("DOI", doi));
        }

        if (datasetUrl is not null)
        {
            identifiers.Add(new PremisIdentifier("URI", datasetUrl));
        }

        foreach (string value in descriptive.Identifiers.Concat(descriptive.AlternateIdentifiers))
        {
            // The DOI test comes first, so a value that ToBareDoi accepts is recorded as a DOI
            // even if it is also a URL.
            string? bareDoi = ExportIdentifiers.ToBareDoi(value);
            if (bareDoi is not null)
            {
                Add(new PremisIdentifier("DOI", bareDoi));
            }
            else if (ExportIdentifiers.IsUrl(value))
            {
                Add(new PremisIdentifier("URI", value));
            }
            else
            {
                // Anything that is neither a DOI nor a URL is kept as a local identifier rather
                // than dropped.
                Add(new PremisIdentifier(LocalType, value));
            }
        }

        return identifiers;

        void Add(PremisIdentifier identifier)
        {
            if (!identifiers.Contains(identifier))
            {
                identifiers.Add(identifier);
            }
        }
    }

    private static PremisObject FileObject(PremisFile file)
    {
        // Backslashes are normalised so paths written with either separator give the same
        // identifier and name.
        string relative = file.RelativePath.Replace('\\', '/');
        // LastIndexOf returns -1 when there is no slash, so the slice starts at 0; "data/x.csv"
        // gives "x.csv" and "x.csv" stays whole.
        string name = relative[(relative.LastIndexOf('/') + 1)..];
        var premis = new PremisObject
        {
            Category = PremisObjectCategory.File,
            Identifiers = new List<PremisIdentifier> { new(LocalType, relative) },
            Label = name,
            Role = file.Role,
            RelativePath = relative,
            OriginalName = name,
            Size = file.Size,
            Format = file.Format,
            Written = file.Written,
        };
        // Blank hashes add no fixity entry, and AddDigestEvent treats a file with no fixity as not
        // hashed.
        if (!string.IsNullOrWhiteSpace(file.Sha256))
        {
            premis.Fixity.Add(new PremisFixity(PremisVocabulary.HashFunction.Sha256, file.Sha256!, "Renbetra Datasets"));
        }

        if (!string.IsNullOrWhiteSpace(file.Sha512))
        {
            premis.Fixity.Add(new PremisFixity(PremisVocabulary.HashFunction.Sha512, file.Sha512!, "Renbetra Datasets"));
        }

        // The record count is written only for data-role files that report a row count, formatted
        // invariantly so it never depends on the current culture.
        if (file.Role == PremisFileRole.Data && file.RowCount is { } rows)
        {
            premis.SignificantProperties.Add(new PremisSignificantProperty(RecordCountProperty, rows.ToString(CultureInfo.InvariantCulture)));
        }

        return premis;
    }

    /// <summary>
    /// The stored objects that carry one package role, in package order. The
    /// objects are produced from the files one-for-one and in the same order, so
    /// the two sequences are walked together rather than searched.
    /// </summary>
    private static IEnumerable<PremisObject> FileOf(IReadOnlyList<PremisFile> files, List<PremisObject> fileObjects, PackagePart part)
    {
        // The index walk assumes fileObjects has one entry per file in the same order; Build
        // guarantees that by projecting files with Select.
        for (int index = 0; index < files.Count; index++)
        {
            if (files[index].Part == part)
            {
                yield return fileObjects[index];
            }
        }
    }

    /// <summary>
    /// The distinct analysis-ready parts of the package, in first-appearance
    /// order, so the one representation of a format holds every one of its files.
    /// </summary>
    private static List<PackagePart> DataParts(IReadOnlyList<PremisFile> files)
    {
        // Only data-role files whose part is set and accepted by PackageLayout.IsData count;
        // Distinct keeps first-appearance order, so representations follow package order.
        return files.Where(file => file.Role == PremisFileRole.Data && file.Part is { } part && PackageLayout.IsData(part))
            .Select(file => file.Part!.Value)
            .Distinct()
            .ToList();
    }

    // --- Events -------------------------------------------------------------

    private static void AddRepresentations(
        PremisModel model,
        PremisObject entity,
        IReadOnlyList<PremisFile> files,
        List<PremisObject> fileObjects)
    {
        // Parquet gets a representation here too; it is excluded only from the conversion events.
        foreach (PackagePart part in DataParts(files))
        {
            (string slug, string label) = FormatFamily(part);
            // The representation identifier is just "representations/" plus the slug, for example
            // "representations/csv", with no dataset prefix.
            var representation = new PremisObject
            {
                Category = PremisObjectCategory.Representation,
                Identifiers = new List<PremisIdentifier> { new(LocalType, $"representations/{slug}") },
                Label = label,
            };
            // Each structural link is written in both directions, so the entity and the
            // representation each name the other.
            representation.Relationships.Add(new PremisRelationship(PremisVocabulary.RelationshipType.Structural,
                PremisVocabulary.RelationshipSubType.Represents, entity.Identifier, null));
            entity.Relationships.Add(new PremisRelationship(PremisVocabulary.RelationshipType.Structural,
                PremisVocabulary.RelationshipSubType.IsRepresentedBy, representation.Identifier, null));
            // Every file of this part joins the representation, with the inclusion recorded on
            // both sides.
            foreach (PremisObject file in FileOf(files, fileObjects, part))
            {
                representation.Relationships.Add(new PremisRelationship(PremisVocabulary.RelationshipType.Structural,
                    PremisVocabulary.RelationshipSubType.Includes, file.Identifier, null));
                file.Relationships.Add(new PremisRelationship(PremisVocabulary.RelationshipType.Structural,
                    PremisVocabulary.RelationshipSubType.IsIncludedIn, representation.Identifier, null));
            }

            model.Objects.Add(representation);
        }
    }

    /// <summary>
    /// The data and value-label renderings of one format, given a stable local
    /// identifier and a readable label.
    /// </summary>
    private static (string Slug, string Label) FormatFamily(PackagePart part) =>
        part switch
        {
            PackagePart.CsvData => ("csv", "CSV"),
            PackagePart.SpssData => ("spss", "SPSS"),
            PackagePart.StataData => ("stata", "Stata"),
            PackagePart.SasData => ("sas", "SAS"),
            PackagePart.ExcelData => ("excel", "Excel"),
            _ => ("parquet", "Parquet"),
        };

    /// <summary>
    /// The import from the source file, dated at the source file's own timestamp.
    /// Without source evidence there is no event to write: the export's own
    /// conversion to Parquet is not the dataset's creation.
    /// </summary>
    private static void AddImportEvent(
        PremisModel model,
        PremisBuildContext context,
        PremisObject? parquet,
        string datasetId,
        ExportIssueCollector issues)
    {
        if (parquet is null)
        {
            return;
        }

        SourceEvidence? evidence = context.SourceEvidence;
        // Both the evidence and the time the source was read are required; that read time, not the
        // export time, dates the event.
        if (evidence is null || context.SourceRead is not { } read)
        {
            issues.Note("The document records no import evidence, so no import event is written.", null, null);
            return;
        }

        // With a file name the source reads like: the FORMAT "name"; without one it reads: a
        // FORMAT.
        string source = evidence.SourceFileName is { } fileName
            ? $"the {evidence.FormatLabel} \"{fileName}\""
            : $"a {evidence.FormatLabel}";
        // The version is optional; Agent builds the agent identifier from the same name and
        // version, so the text and agent match.
        string software = evidence.ReaderVersion is null ? SasquatchName : $"{SasquatchName} {evidence.ReaderVersion}";
        PremisEvent imported = NewEvent(datasetId, PremisVocabulary.EventType.Creation, read, "import",
            $"Imported from {source} with {software}. The date is when the source file was read.",
            PremisVocabulary.EventOutcome.Success);
        PremisAgent reader = Agent(model, PremisVocabulary.AgentType.Software, SasquatchName, evidence.ReaderVersion);
        imported.Agents.Add(new PremisAgentLink(reader.Identifier, PremisVocabulary.EventAgentRole.ExecutingProgram));
        // The Parquet file is the outcome of the import, linked on both the event and the object.
        Link(imported, parquet, PremisVocabulary.EventObjectRole.Outcome);
        model.Events.Add(imported);
    }

    private static void AddPackageEvent(PremisModel model, PremisBuildContext context, PremisObject entity, string datasetId)
    {
        // A packaging event needs both a package name and its start time; missing either writes
        // nothing and raises no issue.
        if (context.PackageName is null || context.PackageStarted is not { } packaged)
        {
            return;
        }

        // The leading space lets the detail read "assembled as SHAPE." or simply "assembled." when
        // no shape is given.
        string shape = string.IsNullOrWhiteSpace(context.PackageShape) ? string.Empty : $" as {context.PackageShape}";
        // A null qualifier leaves the identifier as stamp plus event code, and no outcome is
        // recorded for packaging.
        PremisEvent packaging = NewEvent(datasetId, PremisVocabulary.EventType.InformationPackageCreation, packaged, null,
            $"Package \"{context.PackageName}\" assembled{shape}.", null);
        packaging.Agents.Add(new PremisAgentLink(Software(model).Identifier, PremisVocabulary.EventAgentRole.ExecutingProgram));
        if (!string.IsNullOrWhiteSpace(context.SourceOrganization))
        {
            // The organisation name is trimmed before it builds the agent identifier, so padded
            // and unpadded names resolve to the same agent.
            PremisAgent producer = Agent(model, PremisVocabulary.AgentType.Organization, context.SourceOrganization!.Trim(), null);
            packaging.Agents.Add(new PremisAgentLink(producer.Identifier, PremisVocabulary.EventAgentRole.Implementer));
        }

        Link(packaging, entity, null);
        model.Events.Add(packaging);
    }

    /// <summary>
    /// One conversion event per format family actually written, linking the
    /// Parquet source and every file of that family it produced; a family with
    /// nothing written gets no event. The generated documents share one event.
    /// </summary>
    private static void AddCreationEvents(
        PremisModel model,
        PremisBuildContext context,
        IReadOnlyList<PremisFile> files,
        List<PremisObject> fileObjects,
        PremisObject? parquet,
        string datasetId)
    {
        // Parquet is left out because it is the conversion source; every other distinct data part
        // is a candidate family.
        foreach (PackagePart part in DataParts(files).Where(part => part != PackagePart.ParquetData))
        {
            // Only files with a write time count; a family whose files were all unwritten is
            // skipped entirely.
            List<PremisObject> representations = FileOf(files, fileObjects, part).Where(file => file.Written is not null).ToList();
            if (representations.Count == 0)
            {
                continue;
            }

            (string slug, string label) = FormatFamily(part);
            // Without a Parquet file in the package the description names the outside source
            // through Unpackaged instead of a file label.
            string source = parquet?.Label ?? Unpackaged(context);
            // The event is dated at the latest write in the family, for example writes at 10:00
            // and 10:05 give 10:05; the slug keeps identifiers apart when families share a second.
            PremisEvent conversion = NewEvent(datasetId, PremisVocabulary.EventType.Creation, representations.Max(file => file.Written!.Value), slug,
                $"Exported from {source} as {label}.", PremisVocabulary.EventOutcome.Success);
            conversion.Agents.Add(new PremisAgentLink(Software(model).Identifier, PremisVocabulary.EventAgentRole.ExecutingProgram));
            if (parquet is not null)
            {
                Link(conversion, parquet, PremisVocabulary.EventObjectRole.Source);
            }

            foreach (PremisObject representation in representations)
            {
                Link(conversion, representation, PremisVocabulary.EventObjectRole.Outcome);
                if (parquet is not null)
                {
                    // The derivation link names the conversion event as well as the Parquet
                    // source, and is written only when that source is in the package.
                    representation.Relationships.Add(new PremisRelationship(PremisVocabulary.RelationshipType.Derivation,
                        PremisVocabulary.RelationshipSubType.HasSource, parquet.Identifier, conversion.Identifier));
                }
            }

            model.Events.Add(conversion);
        }

        // Documents are the non-data files that were written; they all share one generation event
        // dated at the latest write.
        List<PremisObject> documents = fileObjects.Where(file => file.Role != PremisFileRole.Data && file.Written is not null).ToList();
        if (documents.Count > 0)
        {
            PremisEvent generation = NewEvent(datasetId, PremisVocabulary.EventType.Creation, documents.Max(file => file.Written!.Value),
                "documents", "Generated from the dataset's metadata.", PremisVocabulary.EventOutcome.Success);
            generation.Agents.Add(new PremisAgentLink(Software(model).Identifier, PremisVocabulary.EventAgentRole.ExecutingProgram));
            foreach (PremisObject file in documents)
            {
                Link(generation, file, PremisVocabulary.EventObjectRole.Outcome);
            }

            model.Events.Add(generation);
        }
    }

    private static string Unpackaged(PremisBuildContext context)
    {
        // The result is spliced into "Exported from ... as LABEL.", so the trailing comma closes
        // the clause, for example: Exported from "in.parquet" (SHA-256 abc), which is not among
        // the files described here, as CSV.
        string name = string.IsNullOrWhiteSpace(context.SourceFileName) ? "the Parquet document" : $"\"{context.SourceFileName}\"";
        string digest = string.IsNullOrWhiteSpace(context.SourceSha256) ? string.Empty : $" (SHA-256 {context.SourceSha256})";
        return $"{name}{digest}, which is not among the files described here,";
    }

    private static void AddDigestEvent(PremisModel model, PremisBuildContext context, List<PremisObject> fileObjects, string datasetId)
    {
        // Only files that received at least one hash in FileObject are linked.
        List<PremisObject> hashed = fileObjects.Where(file => file.Fixity.Count > 0).ToList();
        // The event needs both a hashed file and the time digests were computed; otherwise none is
        // written.
        if (hashed.Count == 0 || context.DigestsComputed is not { } computed)
        {
            return;
        }

        // Algorithm labels are taken in first-seen order and de-duplicated ordinally, so two
        // algorithms give a detail of the form "A and B.".
        List<string> algorithms = hashed.SelectMany(file => file.Fixity).Select(fixity => fixity.Algorithm.Label).Distinct(System.StringComparer.Ordinal).ToList();
        PremisEvent digest = NewEvent(datasetId, PremisVocabulary.EventType.MessageDigestCalculation, computed, null,
            $"{string.Join(" and ", algorithms)}.", PremisVocabulary.EventOutcome.Success);
        digest.Agents.Add(new PremisAgentLink(Software(model).Identifier, PremisVocabulary.EventAgentRole.ExecutingProgram));
        foreach (PremisObject file in hashed)
        {
            Link(digest, file, null);
        }

        model.Events.Add(digest);
    }

    /// <summary>
    /// An event with a local identifier - UUIDs being PREMIS 3.0's preferred
    /// form - and a date written in UTC, which is what PREMIS records.
    /// </summary>
    private static PremisEvent NewEvent(
        string datasetId, PremisTerm type, System.DateTimeOffset dateTime, string? qualifier, string? detail, PremisTerm? outcome)
    {
        // The stamp has second resolution in UTC, so event identifiers stay distinct only while
        // type, qualifier or second differ; the event itself keeps the original offset.
        string stamp = dateTime.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        string suffix = qualifier is null ? string.Empty : $"-{qualifier}";
        return new PremisEvent
        {
            Identifier = new PremisIdentifier(LocalType, $"{datasetId}/events/{stamp}-{type.Code}{suffix}"),
            Type = type,
            DateTime = dateTime,
            Detail = detail,
            Outcome = outcome,
        };
    }

    private static void Link(PremisEvent premisEvent, PremisObject premisObject, PremisTerm? role)
    {
        // Both sides are updated together so the event lists the object and the object lists the
        // event.
        premisEvent.Objects.Add(new PremisObjectLink(premisObject.Identifier, role));
        premisObject.LinkingEvents.Add(premisEvent.Identifier);
    }

    /// <summary>
    /// Every event run by the exporter shares this one agent, identified by name and version.
    /// </summary>
    private static PremisAgent Software(PremisModel model) =>
        Agent(model, PremisVocabulary.AgentType.Software, "Renbetra Datasets", ExportSoftware.Version);

    private static PremisAgent Agent(PremisModel model, PremisTerm type, string name, string? version)
    {
        // Name and version form the identifier, so the same name with another version yields a
        // separate agent.
        var identifier = new PremisIdentifier(LocalType, version is null ? name : $"{name} {version}");
        // An existing agent is returned unchanged, so the first caller's type and version stay for
        // that identifier.
        if (model.Agents.FirstOrDefault(agent => agent.Identifier == identifier) is { } existing)
        {
            return existing;
        }

        PremisAgent agent = new() { Identifier = identifier, Name = name, Type = type, Version = version };
        model.Agents.Add(agent);
        return agent;
    }

    private static PremisAgent RightsHolder(PremisModel model, AgentRecord holder)
    {
        string? iri = holder.Iri;
        // With an IRI the scheme is ORCID for a person and ROR otherwise; without one the holder's
        // internal GUID is used.
        PremisIdentifier identifier = iri is not null
            ? new PremisIdentifier(holder.IsPerson ? "ORCID" : "ROR", iri)
            : new PremisIdentifier("UUID", holder.Id.ToString("D"));
        if (model.Agents.FirstOrDefault(agent => agent.Identifier == identifier) is { } existing)
        {
            return existing;
        }

        PremisAgent agent = new()
        {
            Identifier = identifier,
            Name = holder.Name,
            Type = holder.IsPerson ? PremisVocabulary.AgentType.Person : PremisVocabulary.AgentType.Organization,
            Uri = iri,
        };
        model.Agents.Add(agent);
        return agent;
    }

    // --- Rights -------------------------------------------------------------

    /// <summary>
    /// Licence, rights statement and access conditions are different things and
    /// are written as separate statements rather than one that mixes them. The
    /// rights holders go on the first statement, and every statement is linked
    /// to the intellectual entity.
    /// </summary>
    private static void AddRights(
        PremisModel model, ExportRecord record, PremisObject entity, string datasetId, ExportIssueCollector issues)
    {
        DescriptiveRecord descriptive = record.Descriptive;

        // The licence is trimmed first, and only a URL is looked up among known licences; plain
        // text goes into the terms field.
        if (!string.IsNullOrWhiteSpace(descriptive.License))
        {
            string license = descriptive.License!.Trim();
            bool isUrl = ExportIdentifiers.IsUrl(license);
            ExportLicense? known = isUrl ? ExportLicenses.Lookup(license) : null;
            model.Rights.Add(new PremisRightsStatement
            {
                Identifier = new PremisIdentifier(LocalType, $"{datasetId}/rights/license"),
                Basis = PremisVocabulary.RightsBasis.License,
                LicenseUrl = isUrl ? license : null,
                LicenseTerms = isUrl ? null : license,
                LicenseNote = known is null ? null : $"{known.Title} (SPDX {known.SpdxId})",
            });
        }

        // A rights statement is written only when the record's text is non-blank, and it is
        // trimmed before it is stored.
        string? rights = record.Text(descriptive.Rights);
        if (!string.IsNullOrWhiteSpace(rights))
        {
            PremisRightsStatement statement = new()
            {
                Identifier = new PremisIdentifier(LocalType, $"{datasetId}/rights/statement"),
                Basis = PremisVocabulary.RightsBasis.Other,
                OtherBasis = "rights statement",
            };
            statement.OtherNotes.Add(rights!.Trim());
            model.Rights.Add(statement);
        }

        string? access = record.Text(descriptive.ConditionsOfAccess);
        // The access statement is written when either an access level or non-blank conditions text
        // exists, and carries whichever notes are present.
        if (descriptive.AccessRights is not null || !string.IsNullOrWhiteSpace(access))
        {
            PremisRightsStatement position = new()
            {
                Identifier = new PremisIdentifier(LocalType, $"{datasetId}/rights/access"),
                Basis = PremisVocabulary.RightsBasis.Other,
                OtherBasis = "access rights",
            };
            if (descriptive.AccessRights is { } level)
            {
                // The level's URI is appended in parentheses only when it has one.
                string accessLabel = level.Uri is null ? level.Label : $"{level.Label} ({level.Uri})";
                position.OtherNotes.Add($"Access level: {accessLabel}");
            }

            if (!string.IsNullOrWhiteSpace(access))
            {
                position.OtherNotes.Add(access!.Trim());
            }

            model.Rights.Add(position);
        }

        // With no statements at all the rights holders are not written either, because there is no
        // statement to attach them to.
        if (model.Rights.Count == 0)
        {
            issues.Recommended(
                "No licence or rights statement is recorded, so the file states no rights.",
                "http://purl.org/dc/terms/license", null);
            return;
        }

        foreach (AgentRecord holder in descriptive.RightsHolders)
        {
            // Holders attach to the first statement: the licence when present, otherwise the
            // rights or access statement.
            model.Rights[0].Agents.Add(new PremisAgentLink(RightsHolder(model, holder).Identifier, PremisVocabulary.RightsAgentRole.RightsHolder));
        }

        // Each statement and the entity name each other, mirroring how Link handles events.
        foreach (PremisRightsStatement statement in model.Rights)
        {
            statement.Objects.Add(entity.Identifier);
            entity.LinkingRights.Add(statement.Identifier);
        }

        // This note is added whenever at least one statement exists.
        issues.Note(
            "The acts the rights permit (PREMIS rightsGranted) are not written: they are not recorded, and the export does not derive them from a licence or an access level.",
            null, null);
    }

    private static string? ValidUrl(string? value) =>
        ExportIdentifiers.IsUrl(value) && RdfGraph.IsValidIri(value) ? value!.Trim() : null;
}
