using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Writes <c>ro-crate-metadata.json</c>, the RO-Crate 1.1 description of a package: the metadata
/// descriptor, the root dataset with the record's title, description, dates, licence, creators and
/// identifier, and one File entity per packed file with its size, SHA-256 and description.
/// </summary>
public static class RoCrateMetadataWriter
{
    public const string FileName = "ro-crate-metadata.json";
    private const string Context = "https://w3id.org/ro/crate/1.1/context";
    private const string Specification = "https://w3id.org/ro/crate/1.1";

    /// <summary>The crate's JSON-LD. The root dataset is <paramref name="objectId"/>, or <c>./</c> for a crate of a folder.</summary>
    public static JsonObject Build(
        ExportRecord record, IReadOnlyList<PackagedFile> files, ExportIssueCollector? issues, string? objectId)
    {
        DescriptiveRecord descriptive = record.Descriptive;
        string rootId = string.IsNullOrWhiteSpace(objectId) ? "./" : objectId;
        var graph = new JsonArray
        {
            new JsonObject
            {
                ["@id"] = FileName,
                ["@type"] = "CreativeWork",
                ["conformsTo"] = new JsonObject { ["@id"] = Specification },
                ["about"] = new JsonObject { ["@id"] = rootId },
            },
        };

        var root = new JsonObject { ["@id"] = rootId, ["@type"] = "Dataset" };
        graph.Add(root);

        // RO-Crate 1.1 requires the root dataset to carry a name, a description, a publication date
        // and a licence.
        if (record.Text(descriptive.Title) is { } title) root["name"] = title;
        else issues?.Required("RO-Crate requires a name for the dataset; the record has no title.", ExportFields.Title);

        if (record.Text(descriptive.Description) is { } description) root["description"] = description;
        else issues?.Required("RO-Crate requires a description of the dataset; the record has none.", ExportFields.Description);

        string? published = ExportFormatting.IsoStart(descriptive.Issued)
            ?? descriptive.EffectivePublicationYear?.ToString("D4", CultureInfo.InvariantCulture);
        if (published is not null) root["datePublished"] = published;
        else issues?.Required("RO-Crate requires a publication date; the record has neither an issued date nor a publication year.", ExportFields.Issued);

        if (ExportIdentifiers.IsUrl(descriptive.License))
        {
            string license = descriptive.License!.Trim();
            root["license"] = new JsonObject { ["@id"] = license };
            var licenseEntity = new JsonObject { ["@id"] = license, ["@type"] = "CreativeWork" };
            if (ExportLicenses.Lookup(license) is { } known)
            {
                licenseEntity["name"] = known.Title;
                licenseEntity["identifier"] = known.SpdxId;
            }
            graph.Add(licenseEntity);
        }
        else if (!string.IsNullOrWhiteSpace(descriptive.License))
        {
            root["license"] = descriptive.License.Trim();
            issues?.Recommended("The licence is not a URL, so RO-Crate consumers cannot resolve it.", ExportFields.License);
        }
        else
        {
            issues?.Required("RO-Crate requires a licence for the dataset; the record has none.", ExportFields.License);
        }

        if (descriptive.DoiUrl is { } doi) root["identifier"] = doi;
        if (ExportFormatting.IsoStart(descriptive.Modified) is { } modified) root["dateModified"] = modified;
        if (descriptive.Keywords.Count > 0) root["keywords"] = string.Join(", ", descriptive.Keywords);

        var authors = new JsonArray();
        foreach (AgentRecord creator in descriptive.Creators)
        {
            string id = creator.Iri ?? "#" + ExportIdentifiers.ToSlug(creator.Name, creator.Id.ToString("N"));
            authors.Add(new JsonObject { ["@id"] = id });
            var person = new JsonObject { ["@id"] = id, ["@type"] = creator.IsPerson ? "Person" : "Organization", ["name"] = creator.Name };
            graph.Add(person);
        }
        if (authors.Count > 0) root["author"] = authors;
        else issues?.Recommended("No creator is recorded, so the crate names no author.", ExportFields.Creator);

        var parts = new JsonArray();
        foreach (PackagedFile file in files)
        {
            string id = ExportIdentifiers.EscapePath(file.RelativePath);
            parts.Add(new JsonObject { ["@id"] = id });
            var entity = new JsonObject
            {
                ["@id"] = id,
                ["@type"] = "File",
                ["name"] = Path.GetFileName(file.RelativePath),
            };
            if (file.Description is not null) entity["description"] = file.Description;
            if (file.Size is { } size) entity["contentSize"] = size.ToString(CultureInfo.InvariantCulture);
            if (ExportMediaTypes.FromFileName(file.RelativePath) is { } mediaType) entity["encodingFormat"] = mediaType;
            if (file.Sha256 is not null) entity["sha256"] = file.Sha256;
            graph.Add(entity);
        }
        root["hasPart"] = parts;

        return new JsonObject { ["@context"] = Context, ["@graph"] = graph };
    }

    /// <summary>Writes the crate's metadata file into the folder it describes.</summary>
    public static async Task WriteAsync(
        string directory, ExportRecord record, IReadOnlyList<PackagedFile> files, ExportIssueCollector? issues,
        CancellationToken cancellationToken = default)
    {
        string text = ExportJson.Text(Build(record, files, issues, objectId: null));
        await File.WriteAllTextAsync(Path.Combine(directory, FileName), text,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), cancellationToken).ConfigureAwait(false);
    }
}
