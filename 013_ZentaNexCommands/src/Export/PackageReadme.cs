using System.Text;
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Builds a package's <c>README.md</c> from its <see cref="ExportRecord"/>: the dataset description a data archive expects at
/// the top level of an exported package.
/// </summary>
public static class PackageReadme
{
    /// <summary>The body width used to wrap long or multi-line values.</summary>
    private const int LineWidth = 80;

    /// <summary>The column at which a label's value begins, kept consistent across the document.</summary>
    private const int LabelWidth = 24;

    /// <summary>
    /// Builds the readme for the package: a title, a creation date, an optional dataset-information section (the descriptive
    /// metadata, grouped into topics), an optional listing of the package's files by top-level folder, and a closing section.
    /// </summary>
    /// <param name="packageName">The package's base name, used as the title.</param>
    /// <param name="record">The project's assembled export record.</param>
    /// <param name="files">Every file in the package, with a short description; grouped into folders here.</param>
    /// <param name="datasetInformation">Whether to include the dataset-information section.</param>
    /// <param name="fileList">Whether to include the package-contents section.</param>
    /// <param name="utcNow">When the package was created, for the title header.</param>
    /// <param name="leftOut">What each part that could not be written as configured, and was left out, would have held.</param>
    public static string Build(string packageName, ExportRecord record, IReadOnlyList<ReadmeFile> files,
        bool datasetInformation, bool fileList, DateTime utcNow, IReadOnlyList<string>? leftOut = null)
    {
        StringBuilder body = new();

        body.AppendLine($"# Readme for {packageName}");
        body.AppendLine();
        body.AppendLine($"Date Created: {utcNow:yyyy-MM-dd HH:mm:ss} UTC");
        body.AppendLine();

        if (datasetInformation)
            AppendDatasetInformation(body, record);

        // An empty file list suppresses the whole section, heading included, rather than showing
        // an empty listing.
        if (fileList && files.Count > 0)
        {
            body.AppendLine("## Package Contents");
            body.AppendLine();
            body.AppendLine("This package contains the following files:");
            body.AppendLine();

            // The three well-known folders, each introduced with its location. Each is omitted when it holds nothing. Any
            // other file -- at the package root or in another folder -- is listed in a final "Package Files" section.
            (string title, string folder)[] sections =
            [
                ("Data Files", "data"),
                ("Data Dictionary Files", "data-dictionary"),
                ("Structured Metadata Files", "structured-metadata"),
                ("Package Files", string.Empty),
            ];

            foreach ((string title, string folder) in sections)
            {
                // Each file lands in exactly one section, because FolderOf maps anything outside
                // the three known folders to "", which is the Package Files key. A nested path
                // such as "data/raw/x.csv" still falls under Data Files.
                List<ReadmeFile> inSection = files.Where(file => FolderOf(file.RelativePath) == folder).ToList();

                if (inSection.Count == 0)
                    continue;

                body.AppendLine($"### {title}");
                body.AppendLine(folder.Length == 0 ? "Located in: ./" : $"Located in: ./{folder}/");
                body.AppendLine();

                foreach (ReadmeFile file in inSection)
                    body.AppendLine($"- `{file.RelativePath}`: {file.Description}");

                body.AppendLine();
            }
        }

        if (leftOut is { Count: > 0 })
        {
            body.AppendLine("## Left Out");
            body.AppendLine();
            body.AppendLine("These parts could not be written as configured and were left out of this package:");
            body.AppendLine();
            foreach (string part in leftOut)
                body.AppendLine($"- {part}");
            body.AppendLine();
        }

        body.AppendLine("---");
        body.AppendLine("This readme describes the contents of this package.");

        // This checks the full file list, not just the listed sections, so the pointer still
        // appears when fileList is false or the contents section was skipped.
        if (files.Any(file => FolderOf(file.RelativePath) is "data-dictionary" or "structured-metadata"))
            body.AppendLine("For detailed information about the dataset, refer to the data dictionary and structured metadata files.");

        return body.ToString();
    }

    /// <summary>The well-known top-level folder of a relative path -- "" for a file at the package root or in any other folder.</summary>
    private static string FolderOf(string relativePath)
    {
        int slash = relativePath.IndexOf('/');
        // A path with no slash, such as "README.md", yields "" and so counts as a root file. Only
        // '/' is recognised as a separator, so a backslash path is also treated as a root file.
        string first = slash < 0 ? string.Empty : relativePath[..slash];
        // Any other top-level folder folds into "", so "docs/a.txt" is listed under Package Files
        // together with the root files.
        return first is "data" or "data-dictionary" or "structured-metadata" ? first : string.Empty;
    }

    /// <summary>Appends the dataset-information sections -- Description, Coverage, People and Organizations, Dates, Identifiers and Versions, Rights, and Relations --
    /// each omitted when none of its fields is populated; nothing is written at all when every section is empty.</summary>
    private static void AppendDatasetInformation(StringBuilder readme, ExportRecord record)
    {
        DescriptiveRecord descriptive = record.Descriptive;

        // Each topic accumulates into its own buffer; a topic with nothing to show is left blank and skipped wholesale.
        List<(string Name, StringBuilder Body)> topics = [];
        // Topics are registered in call order, and that registration order is the output order.
        // Reordering the Topic calls below reorders the readme's sections.
        StringBuilder Topic(string name)
        {
            StringBuilder buffer = new();
            topics.Add((name, buffer));
            return buffer;
        }

        StringBuilder description = Topic("Description");
        AppendMultilingualField(description, "Title", descriptive.Title);
        AppendMultilingualField(description, "Alternative title", descriptive.AlternativeTitle);
        AppendTextBlock(description, "Summary", descriptive.Description);
        AppendField(description, "Keywords", JoinValues(descriptive.Keywords));
        AppendField(description, "Subject classification", JoinValues(descriptive.Subjects.Select(TermText)));
        AppendField(description, "Kind of data", descriptive.KindOfData?.Label);
        AppendField(description, "Language of the data", JoinValues(descriptive.Languages, ", "));

        StringBuilder coverage = Topic("Coverage");
        List<string> periods = descriptive.TemporalCoverage
            .Select(period => DescribePeriod(period) ?? string.Empty).ToList();
        AppendList(coverage, "Time period covered", periods);
        AppendMultilingualField(coverage, "Geographic coverage (places)", descriptive.GeographicCoverage);

        if (descriptive.SpatialExtent.Count > 0)
        {
            // Geometries are structured metadata, not prose, so the readme summarizes them.
            string noun = descriptive.SpatialExtent.Count == 1 ? "geometry" : "geometries";
            AppendField(coverage, "Geographic extent (map)", $"{descriptive.SpatialExtent.Count} {noun} on a map (see the structured metadata files)");
        }

        AppendTextBlock(coverage, "Population (universe)", descriptive.Universe);

        StringBuilder people = Topic("People and Organizations");
        AppendList(people, "Creators", descriptive.Creators.Select(DescribeAgent).ToList());
        AppendList(people, "Contributors", descriptive.Contributors.Select(DescribeAgent).ToList());
        AppendField(people, "Publisher", descriptive.Publisher is null ? null : DescribeAgent(descriptive.Publisher));
        AppendField(people, "Contact", descriptive.Contact is null ? null : DescribeAgent(descriptive.Contact));
        AppendList(people, "Funders", descriptive.Funders.Select(DescribeAgent).ToList());
        AppendField(people, "Award numbers", JoinValues(descriptive.GrantNumbers));

        StringBuilder dates = Topic("Dates");
        AppendField(dates, "Publication date", DescribePeriod(descriptive.Issued));
        AppendField(dates, "Data collection period", DescribePeriod(descriptive.CollectionPeriod));
        AppendField(dates, "Last modified", DescribePeriod(descriptive.Modified));
        AppendField(dates, "Created", DescribePeriod(descriptive.Created));

        StringBuilder identifiers = Topic("Identifiers and Versions");
        AppendList(identifiers, "Identifier", descriptive.Identifiers);
        AppendField(identifiers, "DOI", descriptive.DoiUrl);
        AppendField(identifiers, "Version", descriptive.Version);
        AppendField(identifiers, "Landing page", descriptive.LandingPage);
        AppendTextBlock(identifiers, "Preferred citation", descriptive.BibliographicCitation);

        StringBuilder rights = Topic("Rights");
        AppendField(rights, "License", descriptive.License);
        AppendField(rights, "Access conditions", descriptive.AccessRights?.Label);
        AppendTextBlock(rights, "Rights statement", descriptive.Rights);

        StringBuilder relations = Topic("Relations");
        AppendList(relations, "Related resources", descriptive.RelatedResources);
        // A grouped series' title is multilingual; the readme lists each one's text.
        List<string> series = descriptive.Series.Select(entry => record.Text(entry.Title) ?? string.Empty).ToList();
        AppendList(relations, "Part of series", series);

        // When every topic is empty the whole section is omitted: an empty heading would be worse than an omitted one.
        if (topics.All(topic => topic.Body.Length == 0))
            return;

        readme.AppendLine("## Dataset Information");
        readme.AppendLine();

        foreach ((string name, StringBuilder buffer) in topics)
        {
            if (buffer.Length == 0)
                continue;

            readme.AppendLine($"### {name}");
            readme.AppendLine();
            // TrimEnd removes the trailing blank line that AppendTextBlock leaves after each
            // block, so every topic ends with exactly the one blank line added next.
            readme.AppendLine(buffer.ToString().TrimEnd());
            readme.AppendLine();
        }
    }

    /// <summary>Appends a labelled value, wrapping a long one onto aligned continuation lines; skipped when the value is empty.</summary>
    private static void AppendField(StringBuilder body, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        // With LabelWidth 24, the label "Publication date: " (18 characters) is padded to 24
        // columns, which leaves 56 columns for the value. A label of 24 characters or more is not
        // truncated, so its value starts later and the line can exceed LineWidth.
        string prefix = (label + ": ").PadRight(LabelWidth);
        // Wrapped lines are never empty, because WrapText always returns at least one line and the
        // value has already passed the blank check.
        List<string> wrapped = WrapText(value, LineWidth - LabelWidth);
        body.AppendLine(prefix + wrapped[0]);

        foreach (string continuation in wrapped.Skip(1))
            body.AppendLine(new string(' ', LabelWidth) + continuation);
    }

    /// <summary>Appends a labelled list: a single item follows the label inline; several become an indented bulleted sub-list. Skipped when there are none.</summary>
    private static void AppendList(StringBuilder body, string label, IReadOnlyList<string> items)
    {
        List<string> trimmed = items.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToList();

        if (trimmed.Count == 0)
            return;

        if (trimmed.Count == 1)
        {
            // A single item goes through AppendField, so a multi-line agent is laid out at the
            // label column instead of as a bullet.
            AppendField(body, label, trimmed[0]);
            return;
        }

        body.AppendLine(label + ":");

        foreach (string item in trimmed)
        {
            // The width is 80 - 6 = 74, matching the six-character "    - " bullet prefix and the
            // six-space continuation indent below.
            List<string> wrapped = WrapText(item, LineWidth - 6);
            body.AppendLine("    - " + wrapped[0]);

            foreach (string continuation in wrapped.Skip(1))
                body.AppendLine("      " + continuation);
        }
    }

    /// <summary>Appends a multilingual value keyed by language code: one language alone inline with its language implied (the common case), several as a
    /// labelled list with each code alongside its value.</summary>
    private static void AppendMultilingualField(StringBuilder body, string label, Dictionary<string, string> values)
    {
        List<KeyValuePair<string, string>> entries = values.Where(entry => !string.IsNullOrWhiteSpace(entry.Value)).ToList();

        // When no entry is non-blank, the call falls through to AppendList with an empty list,
        // which writes nothing.
        if (entries.Count == 1)
        {
            AppendField(body, label, entries[0].Value);
            return;
        }

        // For example, {"en": "Soil survey", "fr": "Relevé des sols"} becomes two bullets, "Soil
        // survey [en]" and "Relevé des sols [fr]". The order follows the dictionary's enumeration.
        AppendList(body, label, entries.Select(entry => $"{entry.Value.Trim()} [{entry.Key}]").ToList());
    }

    /// <summary>Appends a single-valued multilingual text block (a summary, say) with each language's value kept on its own block,
    /// preceded by its language code if more than one language is present; skipped when there are none.</summary>
    private static void AppendTextBlock(StringBuilder body, string label, Dictionary<string, string> values)
    {
        List<KeyValuePair<string, string>> entries = values.Where(entry => !string.IsNullOrWhiteSpace(entry.Value)).ToList();

        if (entries.Count == 0)
            return;

        body.AppendLine($"{label}:");

        foreach (KeyValuePair<string, string> entry in entries)
        {
            // The language code is shown only when there are several languages. With one language
            // it is implied, as AppendMultilingualField does.
            if (entries.Count > 1)
                body.AppendLine($"    [{entry.Key}]");

            // A consecutive blank line in the source collapses to one, so a single paragraph break stays a single break.
            bool previousBlank = false;

            // Splitting on '\n' leaves any '\r' from CRLF text at the end of the line, and Trim
            // removes it, so CRLF and LF text render the same.
            foreach (string sourceLine in entry.Value.Split('\n'))
            {
                string trimmed = sourceLine.Trim();

                if (trimmed.Length == 0)
                {
                    // A run of blank source lines collapses to one output blank line, so
                    // "a\n\n\nb" produces one paragraph break.
                    if (!previousBlank)
                        body.AppendLine();

                    previousBlank = true;
                    continue;
                }

                previousBlank = false;

                // The width is 80 - 4 = 76 to allow for the four-space block indent.
                foreach (string wrapped in WrapText(trimmed, LineWidth - 4))
                    body.AppendLine("    " + wrapped);
            }

            body.AppendLine();
        }
    }

    /// <summary>A controlled term's label, with its scheme named after it; an uncontrolled term is just its free-text label.</summary>
    private static string TermText(TermRecord term) =>
        term.IsControlled && term.SchemeTitle is not null ? $"{term.Label} ({term.SchemeTitle})" : term.Label;

    /// <summary>The non-blank values, trimmed, joined with the separator -- or <see langword="null"/> when there are none.</summary>
    private static string? JoinValues(IEnumerable<string> values, string separator = "; ")
    {
        List<string> present = values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToList();
        return present.Count == 0 ? null : string.Join(separator, present);
    }

    /// <summary>
    /// A date-time period as a date, or a date range with its open ends spelled out; <see langword="null"/> when there is none.
    /// </summary>
    private static string? DescribePeriod(Iso8601TemporalExpression? expression)
    {
        if (expression is null)
            return null;

        if (!expression.IsRange)
            return ExportFormatting.Iso(expression);

        // Open ends are reported as blank strings, and the checks below spell them out: only an
        // end gives "until 2020", only a start gives "from 2019", and both give "2019 to 2020".
        string? start = ExportFormatting.IsoStart(expression), end = ExportFormatting.IsoEnd(expression);

        if (string.IsNullOrWhiteSpace(start) && string.IsNullOrWhiteSpace(end))
            return null;

        if (string.IsNullOrWhiteSpace(start))
            return $"until {end}";

        if (string.IsNullOrWhiteSpace(end))
            return $"from {start}";

        return $"{start} to {end}";
    }

    /// <summary>
    /// A person or organization's name with its present identifiers beneath it -- an organization's ROR and web site, or a person's ORCID -- and contact
    /// details last. Joined onto a bulleted list's continuation lines.
    /// </summary>
    private static string DescribeAgent(AgentRecord agent)
    {
        List<string> lines = [];
        string unnamed = agent.IsPerson ? "Unnamed person" : "Unnamed organization";
        // A blank name still produces an entry, so an agent is never silently dropped from a list.
        lines.Add(string.IsNullOrWhiteSpace(agent.Name) ? unnamed : agent.Name.Trim());

        if (agent.IsPerson)
        {
            if (agent.OrcidUrl is not null)
                lines.Add("ORCID: " + agent.OrcidUrl);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(agent.Ror))
                lines.Add("ROR: " + agent.Ror.Trim());

            if (!string.IsNullOrWhiteSpace(agent.Url))
                lines.Add("Web: " + agent.Url.Trim());
        }

        if (!string.IsNullOrWhiteSpace(agent.Email))
            lines.Add("Email: " + agent.Email.Trim());

        return string.Join('\n', lines);
    }

    /// <summary>Wraps prose at word boundaries, preserving its own line breaks (blank lines are dropped); a word longer than the width is left whole on its line.</summary>
    private static List<string> WrapText(string text, int width)
    {
        List<string> lines = [];

        foreach (string sourceLine in text.Split('\n'))
        {
            StringBuilder current = new();

            // Tabs and '\r' count as word separators, and runs of spaces collapse into single
            // spaces.
            foreach (string word in sourceLine.Split([' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries))
            {
                // A word is moved to a new line only when the current line already holds
                // something. A word wider than the width therefore lands alone on its line rather
                // than being split.
                if (current.Length > 0 && current.Length + 1 + word.Length > width)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                }

                if (current.Length > 0)
                    current.Append(' ');

                current.Append(word);
            }

            if (current.Length > 0)
                lines.Add(current.ToString());
        }

        if (lines.Count == 0)
            lines.Add(string.Empty);

        return lines;
    }
}
