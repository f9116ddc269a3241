using System.Collections.Concurrent;
using System.Globalization;
using System.IO;

using CsvHelper;
using CsvHelper.Configuration;

namespace Renbetra.Data.Metadata;

/// <summary>
/// A class to represent a DCTap profile.
/// </summary>
/// <remarks>
/// <para>
/// DCTap is a data format for representing
/// profiles independently of specific data formats or serialization formats as described at https://www.dcmi.org/dctap/.
/// </para>
/// <para>
/// A DCTap profile uses the 'shapeID' field to indicate the kind of node the Metadata Record represents.
/// The valid values are the profile shapes, such as: Package, Dataset, DataColumn.
/// The remaining fields declare specific constraints on the values of nodes referenced from the Metadata Record.
/// </para>
/// </remarks>
public class DcTap
{
    /// <summary>
    /// An identifier used in the DCTap file.
    /// </summary>
    public string? Slug { get; set; }

    /// <summary>
    /// Get the list of properties that belong to the specified shape, based on the shape's URI.
    /// </summary>
    /// <param name="shapeUri">The URI of the shape to return.</param>
    /// <returns>An enumeration of properties for a shape.</returns>
    /// <exception cref="ArgumentException">The passed in shapeUri is empty or null.</exception>
    public IReadOnlyList<DcTapProperty> GetProperties(string shapeUri)
    {
        // Blank or whitespace URIs are rejected rather than falling through to the empty-list
        // default, so callers can tell a bad argument from an unknown shape.
        if (string.IsNullOrWhiteSpace(shapeUri))
        {
            throw new ArgumentException(null, nameof(shapeUri));
        }

        // Matching is exact and case-sensitive on the full shape URI. Any other URI reaches the
        // default branch.
        switch (shapeUri)
        {
            case "https://datadocumentation.org/ns/datadoc#Package":
                {
                    return PackageProperties;
                }
            case "http://www.w3.org/ns/dcat#Dataset":
                {
                    return DatasetProperties;
                }
            case "http://www.w3.org/ns/dcat#DatasetSeries":
                {
                    return DatasetSeriesProperties;
                }
            case "https://datadocumentation.org/ns/datadoc#Figure":
                {
                    return FigureProperties;
                }
            case "http://www.w3.org/ns/dcat#Distribution":
                {
                    return DistributionProperties;
                }
            case "https://datadocumentation.org/ns/datadoc#DataFrame":
                {
                    return DataFrameProperties;
                }
            case "https://datadocumentation.org/ns/datadoc#DataColumn":
                {
                    return DataColumnProperties;
                }
            case "https://datadocumentation.org/ns/datadoc#ValueLabels":
                {
                    return ValueLabelsProperties;
                }
            case "https://datadocumentation.org/ns/datadoc#ValueLabel":
                {
                    return ValueLabelProperties;
                }
            case "https://datadocumentation.org/ns/datadoc#Person":
                {
                    return PersonProperties;
                }
            case "https://datadocumentation.org/ns/datadoc#Organization":
                {
                    return OrganizationProperties;
                }
            default:
                {
                    // Unknown shapes get a fresh empty list that is not stored on the profile, so
                    // adding to it changes nothing. FindProperty sees its count of zero and
                    // returns null before touching the index cache.
                    return new List<DcTapProperty>();
                }
        }
    }

    /// <summary>
    /// Get the list of properties that belong to the specified shape.
    /// </summary>
    /// <param name="shape">The shape to return.</param>
    /// <returns>A list of properties for the specified shape.</returns>
    /// <exception cref="ArgumentOutOfRangeException">The shape does not hold properties; for example, shape is ProfileShape.None.</exception>
    public List<DcTapProperty> GetPropertyList(ProfileShape shape)
    {
        // Returns the live list owned by this profile, not a copy. Clone and LoadDcTapProfile rely
        // on this to fill the lists in place.
        switch (shape)
        {
            case ProfileShape.Package:
                {
                    return PackageProperties;
                }
            case ProfileShape.Dataset:
                {
                    return DatasetProperties;
                }
            case ProfileShape.DatasetSeries:
                {
                    return DatasetSeriesProperties;
                }
            case ProfileShape.Figure:
                {
                    return FigureProperties;
                }
            case ProfileShape.Distribution:
                {
                    return DistributionProperties;
                }
            case ProfileShape.DataFrame:
                {
                    return DataFrameProperties;
                }
            case ProfileShape.DataColumn:
                {
                    return DataColumnProperties;
                }
            case ProfileShape.ValueLabels:
                {
                    return ValueLabelsProperties;
                }
            case ProfileShape.ValueLabel:
                {
                    return ValueLabelProperties;
                }
            case ProfileShape.Person:
                {
                    return PersonProperties;
                }
            case ProfileShape.Organization:
                {
                    return OrganizationProperties;
                }
            case ProfileShape.Statistics:
                {
                    return StatisticsProperties;
                }
            default:
                {
                    // ProfileShape.None and any undefined enum value end up here, which is why
                    // Clone skips None.
                    throw new ArgumentOutOfRangeException(nameof(shape), shape, "The shape does not hold properties.");
                }
        }
    }

    /// <summary>
    /// Create a new DcTap that is a deep copy of another one.
    /// </summary>
    /// <returns>A new DcTap.</returns>
    public DcTap Clone()
    {
        // Label and Languages get new collections. The property lists start empty and are filled
        // below. The new instance builds its own FindProperty index cache instead of sharing this
        // one.
        DcTap duplicate = new()
        {
            Slug = Slug,
            Label = new Dictionary<string, string>(Label),
            Languages = new List<string>(Languages)
        };

        foreach (ProfileShape shape in Enum.GetValues<ProfileShape>())
        {
            // GetPropertyList throws for None, so it has to be skipped while walking every enum
            // value.
            if (shape != ProfileShape.None)
            {
                List<DcTapProperty> destination = duplicate.GetPropertyList(shape);
                foreach (DcTapProperty property in GetPropertyList(shape))
                {
                    // Each property is cloned, so editing a property in the copy leaves the
                    // original unchanged.
                    destination.Add(property.Clone());
                }
            }
        }

        return duplicate;
    }

    /// <summary>
    /// Search the DcTap profile's shape for the first property with a given property URI.
    /// </summary>
    /// <param name="shapeUri">The URI of the type of shape to search. For example: 'http://www.w3.org/ns/dcat#Dataset'.</param>
    /// <param name="uri">The URI of the property to find. For example: 'https://ddialliance.github.io/ddi-cdi/vocabulary/v1-draft/quality#uvCodeScope'.</param>
    /// <returns>A DcTapProperty, or null if the property wasn't found.</returns>
    public DcTapProperty? GetProperty(string shapeUri, string uri)
    {
        foreach (DcTapProperty property in GetProperties(shapeUri))
        {
            // Rows without a PropertyId can never match and are skipped. Otherwise the first match
            // in list order wins.
            if (!string.IsNullOrWhiteSpace(property.PropertyId))
            {
                // This might include x: or https:// versions of URIs.
                if (CompareUri(property.PropertyId, uri))
                {
                    return property;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Compare two URIs in a format-agnostic way.
    /// </summary>
    /// <param name="uri1">The first URI.</param>
    /// <param name="uri2">The second URI.</param>
    /// <returns>True if the URIs are equal, otherwise false.</returns>
    private static bool CompareUri(string uri1, string uri2)
    {
        // Remove any internal XMLNS style namespaces from the URI before comparing.
        return string.Equals(Namespaces.NormalizeUrl(uri1), Namespaces.NormalizeUrl(uri2), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Locates the single property with a specified URI within a DcTap shape's property list.
    /// </summary>
    /// <remarks>
    /// For each distinct property list, an index is built the first time it is requested and reused.
    /// The index is keyed on the list reference; it is rebuilt when the size of the list has changed
    /// since the index was built. When several properties share a normalized URI, the first one in
    /// the list is indexed. If an indexed entry no longer matches the list, the index is discarded and
    /// the list is searched directly. Entries with null or white space PropertyId values are omitted
    /// from the index. The indexes are held in a ConcurrentDictionary&lt;TKey,TValue&gt;.
    /// </remarks>
    /// <param name="shapeUri">The URI of the type of shape to search. For example: 'http://www.w3.org/ns/dcat#Dataset'.</param>
    /// <param name="uri">The URI of the property to find. For example: 'https://ddialliance.github.io/ddi-cdi/vocabulary/v1-draft/quality#uvCodeScope'.</param>
    /// <returns>A DcTapProperty, or null if the property (or shape) wasn't found.</returns>
    internal DcTapProperty? FindProperty(string shapeUri, string uri)
    {
        IReadOnlyList<DcTapProperty> properties = GetProperties(shapeUri);

        // Hot path: store per-list indexes in a ConcurrentDictionary, using the List reference for identity.
        // Locations are captured per term so stale same-sized entries are detected instead of returning wrong matches.

        if (properties.Count == 0 || uri is null)
        {
            return null;
        }

        string normalized = Namespaces.NormalizeUrl(uri);

        // Either grab the existing dictionary for this list, or build and insert one.
        if (!_indexes.TryGetValue(properties, out PropertyIndex? index) || index.Count != properties.Count)
        {
            // Keys are compared ignoring case, the same way CompareUri compares them in the linear
            // search.
            Dictionary<string, (DcTapProperty Property, int Location)> byUri = new(StringComparer.OrdinalIgnoreCase);

            for (int location = 0; location < properties.Count; location++)
            {
                DcTapProperty candidate = properties[location];
                if (!string.IsNullOrWhiteSpace(candidate.PropertyId))
                {
                    // TryAdd keeps the first property for a duplicate normalized URI. This matches
                    // GetProperty, which returns the first match in list order.
                    byUri.TryAdd(Namespaces.NormalizeUrl(candidate.PropertyId), (candidate, location));
                }
            }

            index = new PropertyIndex(properties.Count, byUri);
            // The indexer overwrites, so if two threads build at once the last index stored wins.
            // Both were built from the same list, so either one answers the lookup.
            _indexes[properties] = index;
        }

        if (!index.ByUri.TryGetValue(normalized, out (DcTapProperty Property, int Location) indexed))
        {
            return null;
        }

        // A same-sized list can still have been edited in place. The entry is trusted only if the
        // same object still sits at the recorded position and its PropertyId still normalizes to
        // the requested URI. For example, replacing item 3 with a new object fails the reference
        // check.
        if (indexed.Location < properties.Count &&
            ReferenceEquals(properties[indexed.Location], indexed.Property) &&
            !string.IsNullOrWhiteSpace(indexed.Property.PropertyId) &&
            string.Equals(Namespaces.NormalizeUrl(indexed.Property.PropertyId), normalized, StringComparison.OrdinalIgnoreCase))
        {
            return indexed.Property;
        }

        // The index no longer matches its list; discard it and search the list directly.
        _indexes.TryRemove(properties, out _);
        // The linear search gives the same first-match result the index would give for a fresh
        // list.
        return GetProperty(shapeUri, uri);
    }

    /// <summary>
    /// Provides a memoized lookup from a normalized property URI to its DCTap location.
    /// </summary>
    /// <param name="Count">The property-list count represented by this index.</param>
    /// <param name="ByUri">The property and current list location for each normalized property URI.</param>
    private sealed record PropertyIndex(int Count, Dictionary<string, (DcTapProperty Property, int Location)> ByUri);

    /// <summary>
    /// Write a file with the CSV representation of the loaded DCTap profile.
    /// </summary>
    /// <param name="profile">A loaded DCTap profile object.</param>
    /// <returns>A CSV DCTap file.</returns>
    public static string ExportToCsv(DcTap profile)
    {
        // This order fixes the order of the shape groups in the output file. The names must parse
        // back to ProfileShape values when the file is loaded again.
        List<(string Shape, List<DcTapProperty> Properties)> shapeGroups =
        [
            ("Package", profile.PackageProperties),
            ("Dataset", profile.DatasetProperties),
            ("DatasetSeries", profile.DatasetSeriesProperties),
            ("Figure", profile.FigureProperties),
            ("Distribution", profile.DistributionProperties),
            ("DataFrame", profile.DataFrameProperties),
            ("DataColumn", profile.DataColumnProperties),
            ("ValueLabels", profile.ValueLabelsProperties),
            ("ValueLabel", profile.ValueLabelProperties),
            ("Person", profile.PersonProperties),
            ("Organization", profile.OrganizationProperties),
            ("Statistics", profile.StatisticsProperties)
        ];

        // Collect all locales from all properties for the localized columns.
        HashSet<string> allLocales = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string _, List<DcTapProperty> properties) in shapeGroups)
        {
            foreach (DcTapProperty property in properties)
            {
                foreach (string locale in property.PropertyLabel.Keys)
                {
                    // English values go in the plain columns, so "en" gets no [locale=...] columns
                    // of its own.
                    if (!string.Equals(locale, "en", StringComparison.OrdinalIgnoreCase))
                    {
                        allLocales.Add(locale);
                    }
                }
                foreach (string locale in property.Topic.Keys)
                {
                    if (!string.Equals(locale, "en", StringComparison.OrdinalIgnoreCase))
                    {
                        allLocales.Add(locale);
                    }
                }
                foreach (string locale in property.Note.Keys)
                {
                    if (!string.Equals(locale, "en", StringComparison.OrdinalIgnoreCase))
                    {
                        allLocales.Add(locale);
                    }
                }
                foreach (string locale in property.Description.Keys)
                {
                    if (!string.Equals(locale, "en", StringComparison.OrdinalIgnoreCase))
                    {
                        allLocales.Add(locale);
                    }
                }
            }
        }

        // Sorting keeps the column order the same from one export to the next, whatever order the
        // dictionaries hold their keys in.
        List<string> sortedLocales = allLocales.OrderBy(l => l).ToList();

        using StringWriter output = new();
        using CsvWriter writer = new(output, CultureInfo.InvariantCulture);

        // Write header
        writer.WriteField("shapeID");
        writer.WriteField("shapeLabel");
        writer.WriteField("propertyID");
        writer.WriteField("propertyLabel");
        writer.WriteField("mandatory");
        writer.WriteField("recommended");
        writer.WriteField("repeatable");
        writer.WriteField("valueNodeType");
        writer.WriteField("valueDataType");
        writer.WriteField("valueConstraint");
        writer.WriteField("valueConstraintType");
        writer.WriteField("valueShape");
        writer.WriteField("note");
        writer.WriteField("description");
        writer.WriteField("topic");
        foreach (string locale in sortedLocales)
        {
            writer.WriteField($"propertyLabel [locale={locale}]");
            writer.WriteField($"topic [locale={locale}]");
            writer.WriteField($"note [locale={locale}]");
            writer.WriteField($"description [locale={locale}]");
        }
        writer.NextRecord();

        // Write each shape's properties
        foreach ((string shapeName, List<DcTapProperty> properties) in shapeGroups)
        {
            // Shapes with no properties produce no heading row at all.
            if (!properties.Any())
            {
                continue;
            }

            // Shape heading row
            writer.WriteField(shapeName);
            // Every row has 15 fixed columns plus 4 for each extra locale. The shape name has
            // already filled the first one, so the loop starts at 1. For example, with 2 locales
            // it writes 22 empty fields after the name, 23 in total.
            for (int i = 1; i < 15 + (sortedLocales.Count * 4); i++)
            {
                writer.WriteField("");
            }
            writer.NextRecord();

            // Property rows
            foreach (DcTapProperty property in properties)
            {
                // The loader carries the last non-blank shapeID down to the following rows, so
                // leaving it blank here still files each row under its heading.
                writer.WriteField(""); // shapeID is only on the heading
                writer.WriteField(""); // shapeLabel is only on the heading
                writer.WriteField(property.PropertyId ?? "");
                writer.WriteField(property.PropertyLabel.TryGetValue("en", out string? label) ? label : "");
                // Booleans are written as "true" or "false", both of which ParseBoolean reads
                // back.
                writer.WriteField(property.Mandatory ? "true" : "false");
                writer.WriteField(property.Recommended ? "true" : "false");
                writer.WriteField(property.Repeatable ? "true" : "false");
                writer.WriteField(property.ValueNodeType ?? "");
                writer.WriteField(property.ValueDataType ?? "");
                writer.WriteField(property.ValueConstraint ?? "");
                writer.WriteField(property.ValueConstraintType ?? "");
                writer.WriteField(property.ValueShape ?? "");
                writer.WriteField(property.Note.TryGetValue("en", out string? note) ? note : "");
                writer.WriteField(property.Description.TryGetValue("en", out string? desc) ? desc : "");
                writer.WriteField(property.Topic.TryGetValue("en", out string? topic) ? topic : "");
                // The order propertyLabel, topic, note, description must stay the same as in the
                // header loop above, or values land under the wrong locale.
                foreach (string locale in sortedLocales)
                {
                    writer.WriteField(property.PropertyLabel.TryGetValue(locale, out string? pl) ? pl : "");
                    writer.WriteField(property.Topic.TryGetValue(locale, out string? tp) ? tp : "");
                    writer.WriteField(property.Note.TryGetValue(locale, out string? n) ? n : "");
                    writer.WriteField(property.Description.TryGetValue(locale, out string? d) ? d : "");
                }
                writer.NextRecord();
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Parse a string value to a boolean.
    /// </summary>
    /// <param name="value">The text value to convert.</param>
    /// <returns>True if the text was TRUE, T, 1 or YES, otherwise false.</returns>
    private static bool ParseBoolean(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // Leading and trailing spaces and letter case are ignored, so " Yes" counts as true. Any
        // other text, including "no", "false" or "2", counts as false.
        string normalized = value.Trim().ToLower();
        return normalized is "true" or "1" or "yes" or "t";
    }

    /// <summary>
    /// Load a DCTap file from the file system.
    /// </summary>
    /// <param name="filename">The DCTap file.</param>
    /// <returns>A loaded DCTap profile.</returns>
    /// <exception cref="ArgumentNullException">The filename was null.</exception>
    /// <exception cref="FileNotFoundException">The file could not be found.</exception>
    public static DcTap LoadDcTapProfile(string filename)
    {
        if (filename is null)
        {
            throw new ArgumentNullException(nameof(filename));
        }

        // Checking up front gives a FileNotFoundException that names the file, rather than
        // whatever error StreamReader would raise.
        if (!File.Exists(filename))
        {
            throw new FileNotFoundException("DCTap file not found.", filename);
        }

        // Parse the DCTap, file.
        using StreamReader reader = new(filename);
        return LoadDcTapProfile(reader);
    }

    /// <summary>
    /// Load a DCTap file from a text reader (such as a text file or stream).
    /// </summary>
    /// <param name="reader">The DcTap input text-based stream.</param>
    /// <returns>A loaded DCTap profile.</returns>
    /// <exception cref="InvalidDataException">The DCTap file could not be parsed.</exception>
    public static DcTap LoadDcTapProfile(TextReader reader)
    {
        CsvConfiguration config = new(CultureInfo.InvariantCulture)
        {
            // The file has headers, but the columns aren't in order,
            // so we have to handle each header column manually.
            HasHeaderRecord = true,
            AllowComments = true // '#' is a comment character.
        };

        using CsvReader csv = new(reader, config);

        // Create a new profile.
        DcTap retVal = new();
        ProfileShape? shape = null;

        // DCTap files start with a single, mandatory header.
        csv.Read();
        // The first record is taken as the header. Rows after it are matched to columns by header
        // name, so the column order in the file does not matter.
        csv.ReadHeader();

        // Get all header fields before iterating, avoiding repeated HeaderRecord checks.
        string[]? headers = csv.HeaderRecord;

        // The loop below indexes into this array, so a missing header has to stop the load here.
        if (headers == null)
        {
            throw new InvalidDataException("The DCTap must contain a header record.");
        }

        // Read the DCTap.
        while (csv.Read())
        {
            string? shapeId = csv.GetField("shapeID");
            if (!string.IsNullOrWhiteSpace(shapeId))
            {
                // The shape is parsed ignoring case. A name that is not a ProfileShape member
                // throws from Enum.Parse. A blank shapeID keeps the shape from an earlier row.
                shape = Enum.Parse<ProfileShape>(shapeId, true);
            }

            // Only rows before the first shapeID can still have no shape.
            if (!shape.HasValue)
            {
                throw new InvalidDataException("The first row of a DCTap must contain a shapeID.");
            }

            // All of the details in a DCTap are optional.
            DcTapProperty property = new();

            // Set to true if the propertiesID is empty, which means the row is a header in name only.
            // Stop reading the line immediately.
            // We can't just check for empty fields, because any component of the header might be filled in.
            bool propertiesId = false;
            for (int i = 0; i < headers.Length; i++)
            {
                // Headers are compared trimmed and lower-cased, so "PropertyID" and " propertyid "
                // match the same case.
                string header = headers[i].Trim().ToLower();
                string? data = csv.GetField(i);

                // Row is a header and the field is empty.
                if (header == "propertyid" &&
                    string.IsNullOrWhiteSpace(data))
                {
                    // Stop processing this row, and don't add it to the profile.
                    propertiesId = true;
                    break;
                }

                // Blank cells leave the defaults in place: false for flags and null for text. A
                // blank mandatory cell therefore means the same as "false".
                if (!string.IsNullOrWhiteSpace(data))
                {
                    switch (header)
                    {
                        case "shapeid":
                            break;
                        case "shapelabel":
                            break;
                        case "propertyid":
                            // The ID is stored already normalized, so later lookups compare like
                            // with like.
                            property.PropertyId = Namespaces.NormalizeUrl(data);
                            break;
                        case "propertylabel":
                            // Unsuffixed text columns are stored under "en". Export writes "en"
                            // back to these same columns, so a load and export round-trip keeps
                            // them in place.
                            property.PropertyLabel["en"] = data;
                            break;
                        case "topic":
                            property.Topic["en"] = data;
                            break;
                        case "mandatory":
                            property.Mandatory = ParseBoolean(data);
                            break;
                        case "recommended":
                            property.Recommended = ParseBoolean(data);
                            break;
                        case "repeatable":
                            property.Repeatable = ParseBoolean(data);
                            break;
                        case "valuenodetype":
                            property.ValueNodeType = data;
                            break;
                        case "valuedatatype":
                            property.ValueDataType = data;
                            break;
                        case "valueshape":
                            property.ValueShape = data;
                            break;
                        case "valueconstraint":
                            property.ValueConstraint = data;
                            break;
                        case "valueconstrainttype":
                            property.ValueConstraintType = data;
                            break;
                        case "note":
                            property.Note["en"] = data;
                            break;
                        case "description":
                            property.Description["en"] = data;
                            break;
                        default:
                        {
                            // Handle the localized variants.
                            // For example: Label [locale=fr], Note [locale=fr].
                            string[] headerParts = header.Split([' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                            if (headerParts is not null && headerParts.Length == 2)
                            {
                                string locale = headerParts[1].Replace("[locale=", "").Replace("]", "");
                                if (!string.IsNullOrWhiteSpace(locale))
                                {
                                    if (headerParts[0] == "propertylabel")
                                    {
                                        property.PropertyLabel[locale] = data;
                                    }
                                    else if (headerParts[0] == "note")
                                    {
                                        property.Note[locale] = data;
                                    }
                                    else if (headerParts[0] == "topic")
                                    {
                                        property.Topic[locale] = data;
                                    }
                                    else if (headerParts[0] == "description")
                                    {
                                        property.Description[locale] = data;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
            }

            // A dropped heading row adds nothing, but its shapeID still applies to the rows that
            // follow.
            if (!propertiesId && shape.HasValue)
            {
                // Add the property to the correct profile type.
                switch (shape.Value)
                {
                    case ProfileShape.Package:
                        {
                            retVal.PackageProperties.Add(property);
                            break;
                        }
                    case ProfileShape.Dataset:
                        {
                            retVal.DatasetProperties.Add(property);
                            break;
                        }
                    case ProfileShape.DatasetSeries:
                        {
                            retVal.DatasetSeriesProperties.Add(property);
                            break;
                        }
                    case ProfileShape.Figure:
                        {
                            retVal.FigureProperties.Add(property);
                            break;
                        }
                    case ProfileShape.Distribution:
                        {
                            retVal.DistributionProperties.Add(property);
                            break;
                        }
                    case ProfileShape.DataFrame:
                        {
                            retVal.DataFrameProperties.Add(property);
                            break;
                        }
                    case ProfileShape.DataColumn:
                        {
                            retVal.DataColumnProperties.Add(property);
                            break;
                        }
                    case ProfileShape.ValueLabels:
                        {
                            retVal.ValueLabelsProperties.Add(property);
                            break;
                        }
                    case ProfileShape.ValueLabel:
                        {
                            retVal.ValueLabelProperties.Add(property);
                            break;
                        }
                    case ProfileShape.Person:
                        {
                            retVal.PersonProperties.Add(property);
                            break;
                        }
                    case ProfileShape.Organization:
                        {
                            retVal.OrganizationProperties.Add(property);
                            break;
                        }
                    case ProfileShape.Statistics:
                        {
                            retVal.StatisticsProperties.Add(property);
                            break;
                        }
                    // None can be parsed from the text "None", but it names no property list.
                    case ProfileShape.None:
                        throw new InvalidDataException($"{nameof(ProfileShape.None)} is not a valid DCTap shapeID.");
                }
            }
        }

        return retVal;
    }

    /// <summary>
    /// A dictionary of locale to profile node name (PersonShape, OrganizationShape, etc). For the Package container, represents the profile name.
    /// </summary>
    public Dictionary<string, string> Label { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// The sorted list of locales available in the profile.
    /// </summary>
    public List<string> Languages { get; init; } = new List<string>();

    /// <summary>
    /// The list of unique Package profile properties.
    /// </summary>
    /// <remarks>https://www.w3.org/TR/shacl/#core-components-targetClass</remarks>
    public List<DcTapProperty> PackageProperties { get; init; } = new List<DcTapProperty>();

    /// <summary>
    /// The list of unique Dataset profile properties.
    /// </summary>
    public List<DcTapProperty> DatasetProperties { get; init; } = new List<DcTapProperty>();

    public List<DcTapProperty> DatasetSeriesProperties { get; init; } = new List<DcTapProperty>();
    public List<DcTapProperty> FigureProperties { get; init; } = new List<DcTapProperty>();
    public List<DcTapProperty> DistributionProperties { get; init; } = new List<DcTapProperty>();
    public List<DcTapProperty> DataFrameProperties { get; init; } = new List<DcTapProperty>();
    public List<DcTapProperty> DataColumnProperties { get; init; } = new List<DcTapProperty>();
    public List<DcTapProperty> ValueLabelsProperties { get; init; } = new List<DcTapProperty>();
    public List<DcTapProperty> ValueLabelProperties { get; init; } = new List<DcTapProperty>();
    public List<DcTapProperty> PersonProperties { get; init; } = new List<DcTapProperty>();
    public List<DcTapProperty> OrganizationProperties { get; init; } = new List<DcTapProperty>();
    public List<DcTapProperty> StatisticsProperties { get; init; } = new List<DcTapProperty>();

    /// <summary>
    /// The property indexes used by FindProperty, keyed by the identity of each property list.
    /// </summary>
    private readonly ConcurrentDictionary<IReadOnlyList<DcTapProperty>, PropertyIndex> _indexes = new(ReferenceEqualityComparer.Instance);
}
