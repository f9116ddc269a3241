using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renbetra.Catalog.Domain;
using Renbetra.Data.Export;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Describes a CSV file, with its datatypes and its value labels, in CSV on the Web <c>.json</c>
/// notation.
/// </summary>
/// <remarks>
/// The file itself is written separately, by <see cref="CsvExporter"/>; this describes the
/// layout that it was written in.
/// </remarks>
public sealed class CsvwExporter
{
    private CsvwExportRequest request;
    private DataFrameContext context;

    /// <summary>The context IRI of CSV on the Web, so that the file is also valid JSON-LD.</summary>
    public const string ContextUrl = "http://www.w3.org/ns/csvw";

    public CsvwExporter(CsvwExportRequest request, DataFrameContext context)
    {
        this.request = request;
        this.context = context;
    }

    /// <summary>Builds the <c>.json</c> description.</summary>
    public ExportDocument Build(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        ExportRecord record = ExportRecordBuilder.Build(context, request.Language);
        var issues = new ExportIssueCollector();
        JsonObject table = BuildJson(record, issues);

        cancellationToken.ThrowIfCancellationRequested();
        return new ExportDocument(ExportJson.Text(table), "json", issues.Items);
    }

    /// <summary>Builds the <c>.json</c> description from an already assembled model.</summary>
    public JsonObject BuildJson(ExportRecord record, ExportIssueCollector issues)
    {
        StructuralRecord s = record.Structural;
        CsvExportLayout layout = request.Layout;
        string language = record.Language;

        var table = new JsonObject
        {
            ["@context"] = new JsonArray(ContextUrl,
                new JsonObject { ["@language"] = language }),
            ["url"] = ExportIdentifiers.EscapePath(request.CsvFileName)
        };
        WriteDescription(table, record, issues);

        // The dialect describes the layout that CsvExporter wrote, by reading it from the layout.
        table["dialect"] = Dialect(layout, issues);

        // A null marker is written only when the layout has one, so an empty cell is otherwise
        // read as the default.
        if (layout.NullText.Length > 0)
        {
            table["null"] = layout.NullText;
        }

        // The variables and the missing-reason columns, by index, to match each column of the
        // layout to its metadata.
        var variables = s.Variables.Concat(s.MissingReasonColumns)
            .ToDictionary(variable => variable.Index);

        HashSet<string> headers = layout.Columns.Select(column => column.Name)
            .ToHashSet(StringComparer.Ordinal);
        var codeLists = new CodeListWriter(record);

        var columns = new JsonArray();
        var names = new Dictionary<int, string>();
        var written = layout.Columns.Select(column => column.FrameIndex).ToHashSet();
        int escaped = 0;
        int colliding = 0;
        var byName = new List<string>();

        foreach (CsvExportColumn column in layout.Columns)
        {
            // Every column written must be one of the variables or missing-reason columns, under
            // the same name, or the description would not match the file; a mismatch stops the
            // export.
            if (!variables.TryGetValue(column.FrameIndex, out VariableRecord? variable)
                || variable.Name != column.Name)
            {
                throw new InvalidOperationException($"Column {column.FrameIndex} of the CSV "
                    + $"('{column.Name}') does not match the document's metadata.");
            }

            string datatype = CsvwDatatypes.For(column);
            string name = ColumnName(column.Name);
            names[column.FrameIndex] = name;
            // Counted so that a single note reports how many headers had to be percent-encoded.
            if (name != column.Name)
            {
                escaped++;
            }

            // A date and time in a named zone is not an XML Schema date-time, which is reported below.
            if (column.Form == CsvTextForm.DateTime && column.Zone == CsvTimeZoneForm.Named)
            {
                byName.Add(column.Name);
            }

            var col = new JsonObject
            {
                ["name"] = name,
                ["titles"] = Titles(column.Name, variable.Label, language, headers, ref colliding)
            };

            // A missing-reason column names the frame index of the variable it is for; when that
            // variable is not in the metadata the column is treated as an ordinary one.
            VariableRecord? otherColumn = column.MissingFor is int owner && variables.TryGetValue(owner, out VariableRecord? forVariable) ? forVariable : null;

            JsonNode? description = Texts(variable.Description, language);
            if (description == null && otherColumn != null)
            {
                description = new JsonObject
                {
                    ["@value"] = "The reason the value of " + otherColumn.Name + " is missing.",
                    ["@language"] = "en"
                };
            }
            Set(col, "dc:description", description);

            Set(col, "schema:unitText", variable.Unit);

            col["datatype"] = datatype;

            // The value labels are the codes of the variable's code list, leaving out those that
            // are flagged as missing values. A column for the reason a value is missing carries
            // the labels of its own code list, or else the missing codes of the variable it is for.
            string? scheme = otherColumn != null
                ? CompanionScheme(codeLists, s, variable, otherColumn, column, datatype)
                : codeLists.Reference(s.GetCodeList(variable.CodeListId),
                    code => !code.IsMissing, missingValues: false,
                    column: column, datatype: datatype);

            if (scheme != null)
            {
                col["qb:codeList"] = new JsonObject { ["@id"] = scheme };
            }

            columns.Add(col);
        }

        var tableSchema = new JsonObject { ["columns"] = columns };
        // Only identifying variables that were written as columns form the key, in variable order;
        // one key is written as a string and several as an array.
        var identifying = s.Variables.Where(variable => variable.Role == VariableRole.Identifier
                && names.ContainsKey(variable.Index)).Select(variable => names[variable.Index]).ToList();

        if (identifying.Count == 1)
        {
            tableSchema["primaryKey"] = identifying[0];
        }
        else if (identifying.Count > 1)
        {
            tableSchema["primaryKey"] = new JsonArray(identifying.Select(key => (JsonNode?)JsonValue.Create(key)).ToArray());
        }

        table["tableSchema"] = tableSchema;

        if (codeLists.Schemes.Count > 0)
        {
            table["rdfs:seeAlso"] = codeLists.Schemes;
        }

        if (layout.Columns.Count == 0)
        {
            issues.Required("A CSV on the Web table needs at least one column, and the file has none.");
        }

        if (escaped > 0)
        {
            issues.Note(Count(escaped, "column name is", "column names are") + " not valid as a CSV "
                + "on the Web name, so name is percent-encoded; titles holds the header text.");
        }

        if (colliding > 0)
        {
            issues.Note(Count(colliding, "label equals", "labels equal") + " another column's header and "
                + (colliding == 1 ? "is" : "are") + " left out of titles, so that no reader matches the wrong column.");
        }

        if (byName.Count > 0)
        {
            issues.Note(string.Join(", ", byName) + ": a date and time in a named zone is written "
                + "with the zone in brackets, which is not an XML Schema date-time, so the "
                + "datatype is string.");
        }

        // Counts the written variables that have missing codes, in their own code list or a
        // missing-values list, but whose missing-reason column is not in the file, so those labels
        // go unreported otherwise.
        int hasMissingValues = s.Variables.Count(variable => written.Contains(variable.Index)
            && ((s.GetCodeList(variable.CodeListId)?.Codes.Any(code => code.IsMissing) ?? false)
                || (s.GetCodeList(variable.MissingValuesCodeListId)?.Codes.Count ?? 0) > 0)
            && !layout.Columns.Any(column => column.MissingFor == variable.Index));

        if (hasMissingValues > 0)
        {
            issues.Note(Count(hasMissingValues, "variable has", "variables have")
                + " labels for missing values that are left out, because the missing-reason columns are not written.");
        }

        if (codeLists.Unrepresentable > 0)
        {
            issues.Note(Count(codeLists.Unrepresentable, "value label is", "value labels are")
                + " left out because the code is not a value of the column's datatype.");
        }

        return table;
    }

    /// <summary>
    /// Escapes a CSV header so that it is a valid CSV on the Web name.
    /// </summary>
    /// <remarks>
    /// A letter and a digit are kept, an underscore is kept except where it starts the name, and
    /// a full stop is kept except where it starts the name or follows another full stop.
    /// Anything else is written as its UTF-8 bytes in upper case percent-escapes, and a full stop
    /// at the end of the name as <c>%2E</c>.
    /// </remarks>
    public static string ColumnName(string header)
    {
        var result = new StringBuilder(header.Length);
        Span<byte> utf8 = stackalloc byte[4];
        // Set once something has been written that a full stop may follow; a leading full stop, or
        // one right after another, therefore falls to the escape branch.
        bool first = false;

        foreach (Rune rune in header.EnumerateRunes())
        {
            int value = rune.Value;
            bool keep = (value is >= 'A' and <= 'Z') || (value is >= 'a' and <= 'z') || (value is >= '0' and <= '9');

            // The underscore test uses the output length, so an underscore is escaped only at the
            // very start of the name; after an escaped character it is kept.
            if (keep || (value == '_' && result.Length > 0))
            {
                result.Append((char)value);
                first = true;
            }
            else if (value == '.' && first)
            {
                result.Append('.');
                // A full stop resets the flag, so a second full stop in a row is escaped rather
                // than kept.
                first = false;
            }
            else
            {
                // A rune is at most four UTF-8 bytes, which is why the buffer above holds four.
                // For example "é" becomes "%C3%A9" and a space becomes "%20".
                int length = rune.EncodeToUtf8(utf8);
                for (int byteIndex = 0; byteIndex < length; byteIndex++)
                {
                    result.Append('%').Append(utf8[byteIndex].ToString("X2", CultureInfo.InvariantCulture));
                }

                first = true;
            }
        }

        // A full stop at the end is written as its percent-escape.
        if (result.Length > 0 && result[^1] == '.')
        {
            result.Length--;
            result.Append("%2E");
        }

        return result.ToString();
    }

    /// <summary>
    /// Converts a CSV cell, which is in the writer's notation for a date and time or a number,
    /// into the notation that the datatype of the column requires.
    /// </summary>
    /// <remarks>
    /// A cell that does not have a value in that notation is returned as <c>null</c>.
    /// Text, and a date and time in a named zone, are returned as written.
    /// </remarks>
    public static string? CellText(string notation, CsvExportColumn column)
    {
        string text = notation.Trim();
        switch (column.Form)
        {
            case CsvTextForm.Date:
            {
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date))
                {
                    return null;
                }

                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            case CsvTextForm.DateTime:
            {
                // A date and time in a named zone has no lexical form in the datatypes, so it is
                // left as written.
                if (column.Zone == CsvTimeZoneForm.Named)
                {
                    // The untrimmed text is returned here and in the default branch, unlike the
                    // converted forms, which work from the trimmed text.
                    return notation;
                }

                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime moment)
                    || Fraction(moment.Ticks, column.FractionDigits) is not string fraction)
                {
                    return null;
                }

                return moment.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + fraction
                    + (column.Zone == CsvTimeZoneForm.Utc ? "Z" : string.Empty);
            }

            case CsvTextForm.Time:
            {
                // Only a time of day, from midnight up to but not including the next, is a time.
                if (!TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan time)
                    || time < TimeSpan.Zero
                    || time >= TimeSpan.FromDays(1)
                    || Fraction(time.Ticks, column.FractionDigits) is not string part)
                {
                    return null;
                }

                return time.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture) + part;
            }

            case CsvTextForm.Duration:
            {
                if (!TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan span)
                    || Fraction(Math.Abs(span.Ticks), column.FractionDigits) is not string part)
                {
                    return null;
                }

                // The whole seconds of the span, with no minutes or hours, so 90 minutes becomes
                // "PT5400S"; the sign is applied once, in front, and the fraction comes from the
                // absolute ticks too.
                long seconds = Math.Abs(span.Ticks) / TimeSpan.TicksPerSecond;
                return (span < TimeSpan.Zero ? "-PT" : "PT") + seconds.ToString(CultureInfo.InvariantCulture) + part + "S";
            }

            case CsvTextForm.Int8:
            case CsvTextForm.Int16:
            case CsvTextForm.Int32:
            case CsvTextForm.Int64:
            case CsvTextForm.UInt8:
            case CsvTextForm.UInt16:
            case CsvTextForm.UInt32:
            case CsvTextForm.UInt64:
            {
                (decimal minimum, decimal maximum) = IntegerRange(column.Form);
                // Parsed as a decimal with exponents allowed, so "1e2" and "100.0" are accepted as
                // 100, while "1.5" fails the truncation test and a value outside the form's range
                // is rejected.
                if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal integer)
                    || integer != decimal.Truncate(integer)
                    || integer < minimum
                    || integer > maximum)
                {
                    return null;
                }

                // Written without a fraction or an exponent, which an integer datatype does not lex.
                return decimal.Truncate(integer).ToString("0", CultureInfo.InvariantCulture);
            }

            case CsvTextForm.Float:
                // The value is rounded to single precision before printing, so the text matches
                // what a float column holds, not the longer double the cell may have spelled out.
                return !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double single) ? null
                    : ((float)single).ToString("R", CultureInfo.InvariantCulture);

            case CsvTextForm.Double:
                return !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double floating) ? null
                    : floating.ToString("R", CultureInfo.InvariantCulture);

            case CsvTextForm.Boolean:
                // Only these four spellings, in any case, map to a boolean; any other text has no
                // boolean value.
                return text.ToLowerInvariant() switch
                {
                    "true" or "1" => "true",
                    "false" or "0" => "false",
                    _ => null
                };

            default:
                return notation;
        }
    }

    /// <summary>
    /// The fraction of a second in the given number of digits, or <c>null</c> when nonzero
    /// ticks would be lost.
    /// </summary>
    private static string? Fraction(long ticks, int digits)
    {
        // The sub-second part as seven digits, one per tick of 100 nanoseconds; 1.25 seconds gives
        // "2500000".
        string whole = (ticks % TimeSpan.TicksPerSecond).ToString(@"D7", CultureInfo.InvariantCulture);
        // Digits past the requested count must all be zero, so with two digits "2500000" gives
        // ".25", while "2510000" gives null rather than rounding away a value.
        if (digits < whole.Length && whole.AsSpan(digits).IndexOfAnyExcept('0') >= 0)
        {
            return null;
        }

        // More digits than ticks hold are padded with zeros; nine digits for "2500000" give
        // ".250000000".
        return digits == 0 ? string.Empty
            : "." + (digits <= whole.Length ? whole[..digits] : whole.PadRight(digits, '0'));
    }

    /// <summary>
    /// The minimum and maximum of the integer type of the form.
    /// </summary>
    private static (decimal Minimum, decimal Maximum) IntegerRange(CsvTextForm form) => form switch
    {
        CsvTextForm.Int8 => (sbyte.MinValue, sbyte.MaxValue),
        CsvTextForm.Int16 => (short.MinValue, short.MaxValue),
        CsvTextForm.Int32 => (int.MinValue, int.MaxValue),
        CsvTextForm.Int64 => (long.MinValue, long.MaxValue),
        CsvTextForm.UInt8 => (byte.MinValue, byte.MaxValue),
        CsvTextForm.UInt16 => (ushort.MinValue, ushort.MaxValue),
        CsvTextForm.UInt32 => (uint.MinValue, uint.MaxValue),
        _ => (ulong.MinValue, ulong.MaxValue)
    };

    /// <summary>
    /// The texts that are not blank, with a blank key read as the language, the language's text
    /// first and then the others by key.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Ordered(IReadOnlyDictionary<string, string> values, string language)
        => values.Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => new KeyValuePair<string, string>(string.IsNullOrWhiteSpace(pair.Key) ? language : pair.Key, pair.Value))
            .OrderBy(pair => pair.Key == language ? 0 : 1).ThenBy(pair => pair.Key, StringComparer.Ordinal);

    /// <summary>
    /// A text is, in CSV on the Web notation, a plain literal, or an array of language-tagged
    /// literals when there are further languages.
    /// </summary>
    private static JsonNode? Texts(IReadOnlyDictionary<string, string> values, string language)
    {
        List<KeyValuePair<string, string>> ordered = Ordered(values, language).ToList();
        if (ordered.Count == 0)
        {
            return null;
        }

        // A single text in the default language is a plain string, which the @language in the
        // context already tags; any other language needs explicit tags.
        return ordered.Count == 1 && ordered[0].Key == language
            ? JsonValue.Create(ordered[0].Value)
            : new JsonArray(ordered.Select(text => new JsonObject
            {
                ["@value"] = text.Value,
                ["@language"] = text.Key
            }).ToArray());
    }

    /// <summary>
    /// Writes the concept schemes of the value labels, so that two columns with the same labels
    /// share one scheme.
    /// </summary>
    private sealed class CodeListWriter
    {
        private ExportRecord record;
        private readonly Dictionary<string, string> identifiersByContent = new(StringComparer.Ordinal);
        private readonly Dictionary<string, (JsonObject Scheme, string Label)> schemes = new(StringComparer.Ordinal);

        public CodeListWriter(ExportRecord record)
        {
            this.record = record;
            Schemes = new JsonArray();
        }

        public JsonArray Schemes { get; }
        public int Unrepresentable { get; private set; }

        /// <summary>
        /// The scheme of a column's value labels, created from the codes that count, or reused
        /// when the code list gives identical labels to another column, or <c>null</c> when it
        /// gives none that count.
        /// </summary>
        public string? Reference(CodeListRecord? set, Func<CodeRecord, bool> include, bool missingValues,
            CsvExportColumn column, string datatype)
        {
            if (set == null)
            {
                return null;
            }

            var concepts = new List<(string Notation, IReadOnlyDictionary<string, string> Label)>();
            var notations = new HashSet<string>(StringComparer.Ordinal);
            // The content key starts with the datatype and then each notation and label, separated
            // by a newline and a unit separator, so two columns share a scheme only when the
            // datatype, notations and labels all match.
            var labels = new StringBuilder(datatype);
            foreach (CodeRecord code in set.Codes.Where(include))
            {
                JsonNode? label = Texts(code.Label, record.Language);
                if (label == null)
                {
                    continue;
                }

                string? notation = CsvwExporter.CellText(code.Notation, column);
                if (notation == null)
                {
                    Unrepresentable++;
                    continue;
                }

                // A second code with the same converted notation is dropped, so a scheme never
                // lists one notation twice; the first code in list order wins.
                if (notations.Add(notation))
                {
                    concepts.Add((notation, code.Label));
                    labels.Append('\n').Append(notation).Append('\u001F').Append(label.ToJsonString());
                }
            }

            if (concepts.Count == 0)
            {
                return null;
            }

            string? baseLabel = SkosCodeLists.SchemeLabel(record, set);
            string? label1 = baseLabel != null && missingValues ? baseLabel + " (missing values)" : baseLabel;

            string content = labels.ToString();
            // Reusing an identical scheme keeps the content key unique to one identifier, so the
            // shared scheme is listed once in Schemes.
            if (identifiersByContent.TryGetValue(content, out string? identifier))
            {
                (JsonObject existing, string existingLabel) = schemes[identifier];
                // Two columns share one scheme but give it different labels, so the label is
                // removed rather than left to match only one of them.
                if (existingLabel != label1)
                {
                    existing.Remove("skos:prefLabel");
                }

                return identifier;
            }

            identifier = SkosCodeLists.SchemeIri(set);
            if (missingValues)
            {
                identifier = ExportIdentifiers.Fragment(identifier, "missing");
            }

            // The same code list can yield different content for columns of different datatypes;
            // the datatype and then a counter keep each scheme's identifier unique.
            if (schemes.ContainsKey(identifier))
            {
                identifier = ExportIdentifiers.Fragment(identifier, datatype);
            }
            for (int attempt = 2; schemes.ContainsKey(identifier); attempt++)
            {
                identifier = ExportIdentifiers.Fragment(SkosCodeLists.SchemeIri(set),
                    datatype + "-" + attempt.ToString(CultureInfo.InvariantCulture));
            }

            JsonObject scheme = SkosCodeLists.Scheme(identifier, "skos:ConceptScheme",
                label1);
            var topConcepts = new JsonArray();
            foreach ((string notation, IReadOnlyDictionary<string, string> concept) in concepts)
            {
                topConcepts.Add(new JsonObject
                {
                    ["@type"] = "skos:Concept",
                    ["skos:notation"] = new JsonObject { ["@value"] = notation, ["@type"] = "xsd:" + datatype },
                    ["skos:prefLabel"] = Texts(concept, record.Language)
                });
            }

            scheme["skos:hasTopConcept"] = topConcepts;
            Schemes.Add(scheme);
            identifiersByContent[content] = identifier;
            schemes[identifier] = (scheme, label1);
            return identifier;
        }
    }

    /// <summary>
    /// The scheme of a missing-reason column: its own code list when that has codes, or else the
    /// missing codes of the code list of the variable it is for.
    /// </summary>
    private static string? CompanionScheme(CodeListWriter codeLists, StructuralRecord s,
        VariableRecord companion, VariableRecord primary, CsvExportColumn column, string datatype)
    {
        CodeListRecord? own = s.GetCodeList(companion.CodeListId);
        // A missing-reason column's own code list wins when it has any codes; an empty one falls
        // back to the missing codes of the variable's list.
        if (own != null && own.Codes.Count > 0)
        {
            return codeLists.Reference(own, code => true, missingValues: false, column: column, datatype: datatype);
        }

        return codeLists.Reference(s.GetCodeList(primary.CodeListId), code => code.IsMissing,
            missingValues: true, column: column, datatype: datatype);
    }

    private void WriteDescription(JsonObject table, ExportRecord record, ExportIssueCollector issues)
    {
        DescriptiveRecord d = record.Descriptive;
        StructuralRecord s = record.Structural;
        string language = record.Language;

        JsonNode? title = Texts(d.Title, language) ?? Texts(s.FrameLabel, language);
        JsonNode? description = Texts(d.Description, language) ?? Texts(s.FrameDescription, language);

        Set(table, "dc:title", title);
        Set(table, "dc:alternative", Texts(d.AlternativeTitle, language));
        Set(table, "dc:description", description);
        SetArray(table, "dc:creator", d.Creators.Select(Agent));
        SetArray(table, "dc:contributor", d.Contributors.Select(Agent));
        if (d.Publisher != null)
        {
            table["dc:publisher"] = Agent(d.Publisher);
        }

        if (!string.IsNullOrWhiteSpace(d.License))
        {
            table["dc:license"] = LinkOrText(d.License);
        }

        Set(table, "dc:rights", Texts(d.Rights, language));

        if (d.AccessRights != null)
        {
            table["dc:accessRights"] = ExportIdentifiers.IsUrl(d.AccessRights.Uri)
                ? (JsonNode)Link(d.AccessRights.Uri)
                : JsonValue.Create(d.AccessRights.Label);
        }

        // The DOI as a URL first, then the identifiers that are not DOIs, each once.
        var identifiers = new List<string>();
        if (d.DoiUrl != null)
        {
            identifiers.Add(d.DoiUrl);
        }

        // DOIs among the identifiers are left out because the DOI is written once as its URL,
        // which comes first; Distinct then drops exact repeats.
        identifiers.AddRange(d.Identifiers.Where(identifier => !string.IsNullOrWhiteSpace(identifier)
            && ExportIdentifiers.ToBareDoi(identifier) == null));

        SetArray(table, "dc:identifier", identifiers.Distinct(StringComparer.Ordinal)
            .Select(identifier => (JsonNode?)JsonValue.Create(identifier)));
        Set(table, "owl:versionInfo", d.Version);
        if (ExportIdentifiers.IsUrl(d.LandingPage))
        {
            table["dcat:landingPage"] = Link(d.LandingPage);
        }

        SetArray(table, "dcat:keyword", d.SubjectText.Where(text => !string.IsNullOrWhiteSpace(text))
            .Select(text => (JsonNode?)JsonValue.Create(text)));
        SetArray(table, "dcat:theme", d.Themes.Where(theme => ExportIdentifiers.IsUrl(theme.Uri))
            .Select(theme => (JsonNode?)Link(theme.Uri)));
        Set(table, "dc:issued", Date(d.Issued));
        Set(table, "dc:modified", Date(d.Modified));
        Set(table, "dc:created", Date(d.Created));
        SetArray(table, "dc:language", d.Languages.Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => (JsonNode?)JsonValue.Create(code)));
        SetArray(table, "dc:temporal", d.TemporalCoverage.Select(ExportFormatting.Iso)
            .Where(text => text != null).Select(text => (JsonNode?)JsonValue.Create(text)));
        Set(table, "dc:spatial", Texts(d.GeographicCoverage, language));
        Set(table, "dc:provenance", Texts(d.Provenance, language));
        Set(table, "dc:bibliographicCitation", Texts(d.BibliographicCitation, language));

        SetArray(table, "dc:relation", d.RelatedResources.Where(resource => !string.IsNullOrWhiteSpace(resource))
            .Select(resource => (JsonNode?)LinkOrText(resource)));

        // The typed relations, each under the Dublin Core term named by the local name of its
        // property.
        foreach (IGrouping<string, TypedRelation> group in d.TypedRelations.GroupBy(relation => relation.Property))
        {
            // The local name after the last slash or hash; a property with neither is used whole.
            string name = group.Key[(group.Key.LastIndexOfAny(['/', '#']) + 1)..];
            SetArray(table, "dc:" + name, group.Select(relation => (JsonNode?)LinkOrText(relation.Identifier)));
        }

        if (title == null)
        {
            issues.Recommended("A title is recommended.", "http://purl.org/dc/terms/title");
        }

        if (description == null)
        {
            issues.Recommended("A description is recommended.", "http://purl.org/dc/terms/description");
        }

        if (string.IsNullOrWhiteSpace(d.License))
        {
            issues.Recommended("A licence is recommended, so that a reader of the file knows "
                + "how it may be used.", "http://purl.org/dc/terms/license");
        }
    }

    /// <summary>
    /// The dialect is what a reader reads the delimited file by, so it is the layout that
    /// <see cref="CsvExporter"/> wrote it in, and an encoding that a reader may not know is
    /// reported.
    /// </summary>
    private static JsonObject Dialect(CsvExportLayout layout, ExportIssueCollector issues)
    {
        if (!CsvwEncodings.IsLabel(layout.EncodingName))
        {
            issues.Recommended("The text encoding '" + layout.EncodingName + "' is not one that "
                + "CSV on the Web readers are required to know; UTF-8 is read everywhere.");
        }

        return new JsonObject
        {
            ["encoding"] = layout.EncodingName,
            ["delimiter"] = layout.Delimiter.ToString(),
            ["lineTerminators"] = new JsonArray(layout.NewLine),
            ["quoteChar"] = "\"",
            ["doubleQuote"] = true,
            ["header"] = layout.Header,
            ["headerRowCount"] = layout.Header ? 1 : 0,
            ["skipRows"] = 0,
            ["skipColumns"] = 0,
            ["skipBlankRows"] = false,
            ["skipInitialSpace"] = false,
            ["trim"] = false,
            ["commentPrefix"] = null
        };
    }

    /// <summary>
    /// Titles give the column its header and its labels, so that the header, which has been
    /// escaped into the name, remains what the column is called. A header without further
    /// labels becomes just the header.
    /// </summary>
    /// <remarks>
    /// A label that equals the header of another column is left out and counted in
    /// <paramref name="colliding"/>, so that no reader matches the wrong column.
    /// </remarks>
    private static JsonNode Titles(string header, IReadOnlyDictionary<string, string> labels,
        string language, HashSet<string> headers, ref int colliding)
    {
        var shared = new List<KeyValuePair<string, string>>();
        foreach (KeyValuePair<string, string> label in Ordered(labels, language))
        {
            // Ordered puts the default language's label first, so when two labels share a language
            // only the first that survives the checks is used below.
            if (label.Value == header)
            {
                continue; // The label already is the header.
            }

            // A label that is another column's header would let a reader match this column by that
            // title, so it is left out and counted.
            if (headers.Contains(label.Value))
            {
                colliding++; // Another column is called this.
            }
            else
            {
                shared.Add(label);
            }
        }

        if (shared.Count == 0)
        {
            return JsonValue.Create(header);
        }

        // Labels only in the default language give the header and the first of them; this path is
        // taken even when there are several.
        if (shared.All(label => label.Key == language))
        {
            return new JsonArray((JsonNode?)header, (JsonNode?)shared[0].Value);
        }

        var titles = new JsonObject();
        string? own = shared.FirstOrDefault(label => label.Key == language).Value;
        // Under the default language the header stays first, so the header always remains a title
        // of the column.
        titles[language] = own == null ? JsonValue.Create(header) : new JsonArray((JsonNode?)header, (JsonNode?)own);
        foreach (KeyValuePair<string, string> label in shared.Where(label => label.Key != language))
        {
            titles[label.Key] = label.Value;
        }

        return titles;
    }

    private static string Count(int count, string singular, string plural)
        => count.ToString("N0", CultureInfo.InvariantCulture) + " " + (count == 1 ? singular : plural);

    private static JsonNode Agent(AgentRecord agent)
    {
        var result = new JsonObject();
        if (ExportIdentifiers.IsUrl(agent.Iri))
        {
            result["@id"] = agent.Iri;
        }

        result["@type"] = agent.IsPerson ? "schema:Person" : "schema:Organization";
        result["schema:name"] = agent.Name;
        return result;
    }

    private static JsonNode? Date(Renbetra.Catalog.Domain.Entities.Iso8601TemporalExpression? expression)
    {
        string? iso = ExportFormatting.Iso(expression);
        if (iso == null)
        {
            return null;
        }

        // A range is written as a plain string, since no single XML Schema date type covers it.
        if (expression!.IsRange)
        {
            return JsonValue.Create(iso);
        }

        string datatype = ExportFormatting.XsdDateType(iso);
        return new JsonObject
        {
            ["@value"] = iso,
            ["@type"] = "xsd:" + datatype[(datatype.IndexOf('#') + 1)..]
        };
    }

    private static JsonObject Link(string url) => new() { ["@id"] = url };

    private static JsonNode LinkOrText(string value)
        => ExportIdentifiers.IsUrl(value) ? Link(value) : JsonValue.Create(value);

    private static void Set(JsonObject target, string property, JsonNode? value)
    {
        if (value != null)
        {
            target[property] = value;
        }
    }

    private static void Set(JsonObject target, string property, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            target[property] = value;
        }
    }

    private static void SetArray(JsonObject target, string property, IEnumerable<JsonNode?> values)
    {
        JsonNode?[] items = values.ToArray();
        if (items.Length != 0)
        {
            target[property] = new JsonArray(items);
        }
    }
}
