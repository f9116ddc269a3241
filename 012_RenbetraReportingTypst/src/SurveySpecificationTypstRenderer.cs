/*
 * Builds Typst markup for a question specification of an instrument, either as a paged document or
 * as one web flow when the target is HTML. Build, Write and AppendAppendix all start from
 * CreateSpec, which builds the survey structure, narrows it to an optional scope item and gathers
 * that scope's output rows into a SpecContext that every later helper reads. The paged path writes
 * a cover, front matter, the instrument body and the outputs appendix, each as its own
 * #page(...)[...] group, by walking spec.Items once and dispatching on item kind to a
 * string-building block method. Theme flags IsRegistry and IsV7 choose between layout variants,
 * and BookmarkShift pushes outline levels one deeper when the specification sits inside a larger
 * document.
 */
using System.Globalization;
using System.Text;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Renbetra.Reporting.Typst.Structure;
using Renbetra.Reporting.Typst.Themes;
using TW = Renbetra.Reporting.Typst.Rendering.TypstWriter;

namespace Renbetra.Reporting.Typst;

/// <summary>
/// Developer documentation for a question specification: cover, front
/// matter, then the instrument in the order it is administered — sections
/// with their rosters, questions with their condition and response domain,
/// computation and check actions. Output variables appear in appendix A.
/// </summary>
public static class SurveySpecificationTypstRenderer
{
    /// <summary>
    /// Collects the full document into a string by running Write against a StringWriter; callers
    /// that stream to a file or another writer should call Write directly.
    /// </summary>
    public static string Build(Instrument instrument, IReadOnlyList<string> languages,
        DocumentTheme theme, TypstExportOptions options,
        ActivityBase? scopeActivity = null)
    {
        StringWriter output = new StringWriter();
        Write(output, instrument, languages, theme, options, scopeActivity);
        return output.ToString();
    }

    /// <summary>
    /// With a scopeActivity only that activity's subtree is rendered, and the title and abstract
    /// come from it rather than from the instrument.
    /// </summary>
    public static void Write(TextWriter output, Instrument instrument, IReadOnlyList<string> languages,
        DocumentTheme theme, TypstExportOptions options,
        ActivityBase? scopeActivity = null)
    {
        // CreateSpec returns the shared context and hands back three derived strings: title for
        // the cover, preamble and footers, abstractText for the abstract, and runningId for the
        // running headers.
        SpecContext spec = CreateSpec(instrument, languages, theme, options, scopeActivity,
            out string title, out string abstractText, out string runningId);
        // The preamble gets a composite document title, for example a title "Household survey"
        // becomes "Household survey — " followed by the localized specification name.
        DocumentShell.Preamble(output, theme, options,
            title + " — " + ReportingStrings.SurveySpecification);

        // The HTML branch returns early, so none of the paged helpers run and no #page wrappers or
        // bookmarks are written.
        if (options.Target == TypstOutputFormat.Html)
        {
            // The web document is one flow rather than a front matter and a
            // numbered body, but it leads with the same identity: the
            // eyebrow, the title, and the abstract.
            AppendHtml(output, spec, title, abstractText);
            return;
        }

        // Each of these calls writes a self-contained #page group that opens and closes its own
        // bracket, so their order here is the page order of the document.
        AppendCover(output, spec, options, title);
        AppendFrontMatter(output, spec, title, runningId, abstractText);
        AppendInstrument(output, spec, title, runningId);
        AppendOutputsAppendix(output, spec, title, runningId);
    }

    /// <summary>
    /// Renders the specification as an appendix of a larger document: one
    /// bookmark level lower, with its own outline entry.
    /// </summary>
    public static void AppendAppendix(TextWriter output, Instrument instrument,
        IReadOnlyList<string> languages, DocumentTheme theme, TypstExportOptions options)
    {
        // Scope is always null here, so the appendix covers the whole instrument.
        SpecContext spec = CreateSpec(instrument, languages, theme, options, null,
            out string title, out string abstractText, out string runningId);
        // The heading wraps the title in the localized appendix pattern; it becomes the HTML
        // heading or the cover's outline entry.
        string heading = string.Format(ReportingStrings.Appendix0, title);

        if (options.Target == TypstOutputFormat.Html)
        {
            // A plain level-1 heading stands in for the bookmark, and includeStyle is false so
            // HtmlFragments.Style() is not written a second time inside the host document.
            output.WriteLine("#heading(level: 1)[" + TypstRichText.Inline(heading, null, true, false) + "]");
            AppendHtml(output, spec, title, abstractText, includeStyle: false);
            return;
        }

        // Must be set before the Append calls below, because HeadingLevel and
        // AppendOutputsAppendix read it: every bookmark then lands one level deeper (still capped
        // at 6) and nests under the level-1 outline entry the cover writes.
        spec.BookmarkShift = 1;
        // Passing the heading as outlineEntry makes AppendCover emit a level-1 bookmark; Write
        // passes none, so a standalone document has no such entry.
        AppendCover(output, spec, options, title, heading);
        AppendFrontMatter(output, spec, title, runningId, abstractText);
        AppendInstrument(output, spec, title, runningId);
        AppendOutputsAppendix(output, spec, title, runningId);
    }

    private static SpecContext CreateSpec(Instrument instrument, IReadOnlyList<string> languages,
        DocumentTheme theme, TypstExportOptions options, ActivityBase? scopeActivity,
        out string title, out string abstractText, out string runningId)
    {
        // The structure is built from all given languages plus the requested one in
        // options.Language; its Requested and Source are compared later in the front matter.
        SurveyStructure structure = SurveyStructure.Build(instrument, languages, options.Language);
        // When FindItem yields null the scope is null, and the title and abstract fall back to the
        // instrument's own label and description below.
        SurveyItem? scope = scopeActivity == null ? null : structure.FindItem(scopeActivity);
        SpecContext spec = new SpecContext
        {
            Structure = structure,
            Theme = theme,
            IsHtml = options.Target == TypstOutputFormat.Html,
            Scope = scope,
            Items = structure.ScopedItems(scope)
        };

        // Only the output variables that actually appear in this scope are
        // tabulated: the appendix of a subtree lists its own outputs.
        HashSet<SurveyItem> included = [.. spec.Items];
        // Rows whose SourceItem is null are always dropped, even for an unscoped document; the
        // HashSet makes each membership test constant time instead of a scan of Items.
        spec.Outputs = structure.Outputs.Where(row => row.SourceItem != null && included.Contains(row.SourceItem)).ToList();

        // Title fallback chain: the scope's section title, else the instrument label in any
        // language, else its item name, else the localized specification name.
        title = scope != null
            ? structure.SectionTitle(scope)
            : FirstNonEmpty(structure.TextAnyLanguage(instrument.Label), structure.TextAnyLanguage(instrument.ItemName), ReportingStrings.SurveySpecification);
        // The abstract is normalised to an empty string so later code only needs
        // IsNullOrWhiteSpace checks.
        abstractText = (scope == null
            ? structure.TextAnyLanguage(instrument.Description)
            : structure.TextAnyLanguage(scope.Activity?.Description)) ?? "";
        // The running identifier is the plain text of the title cut to 48 characters, small enough
        // for the running header.
        runningId = RenderFormat.Truncate(TypstRichText.Plain(title), 48);
        return spec;
    }

    /// <summary>
    /// The question specification rendered as one web flow: a small grey
    /// eyebrow, the title, the abstract, and then the instrument in
    /// administration order with sections as headings, each question under
    /// its section, and the output variables closing as an appendix.
    /// </summary>
    private static void AppendHtml(TextWriter output, SpecContext spec,
        string title, string abstractText, bool includeStyle = true)
    {
        // Skipped when the flow is embedded as an appendix, where the host already wrote the style
        // fragment.
        if (includeStyle)
        {
            output.WriteLine(HtmlFragments.Style());
        }
        output.WriteLine(HtmlFragments.Paragraph(TW.Escape(ReportingStrings.SurveyInstrumentSpecification), "eyebrow"));
        output.WriteLine(HtmlFragments.H1(title));
        if (!string.IsNullOrWhiteSpace(abstractText))
        {
            // spec.Block renders the text as rich Typst content with theme-filled alias chips and
            // the HTML flag set.
            output.WriteLine(spec.Block(abstractText));
        }

        // Only Question items are counted as questions and only Section items as sections, so
        // rosters are not included in the section tile.
        int questionCount = spec.Items.Count(x => x.Kind == SurveyItemKind.Question);
        int sectionCount = spec.Items.Count(x => x.Kind == SurveyItemKind.Section);
        // The summary is a flat list of cells, label then value, which the two auto columns of
        // ClassedTable lay out as pairs; with 12 questions and 3 sections the first rows read
        // "Questions | 12" and "Sections | 3".
        string summary = $"[{TW.Escape(ReportingStrings.Questions)}], [{RenderFormat.Count(questionCount)}], "
            + $"[{TW.Escape(ReportingStrings.Sections)}], [{RenderFormat.Count(sectionCount)}], "
            + $"[{TW.Escape(ReportingStrings.OutputVariables)}], [{RenderFormat.Count(spec.Outputs.Count)}], "
            + $"[{TW.Escape(ReportingStrings.Languages)}], [{RenderFormat.Count(spec.Structure.Languages.Count)}]";
        output.WriteLine(HtmlFragments.ClassedTable("file-summary", "(auto, auto)", summary));

        // Items arrive in administration order; kinds not named in the switch write nothing.
        foreach (SurveyItem item in spec.Items)
        {
            switch (item.Kind)
            {
                case SurveyItemKind.Section:
                case SurveyItemKind.Roster:
                    AppendSectionHtml(output, spec, item);
                    break;
                case SurveyItemKind.Question:
                    AppendQuestionHtml(output, spec, item);
                    break;
                case SurveyItemKind.Computation:
                    AppendComputationHtml(output, spec, item);
                    break;
                case SurveyItemKind.EditCheck:
                    AppendEditCheckHtml(output, spec, item);
                    break;
                case SurveyItemKind.Statement:
                case SurveyItemKind.Note:
                    AppendStatementHtml(output, spec, item);
                    break;
            }
        }
        // The outputs appendix always closes the flow, even when no output rows exist, in which
        // case it prints a note instead of a table.
        AppendOutputsHtml(output, spec);
    }

    private static void AppendSectionHtml(TextWriter output, SpecContext spec, SurveyItem section)
    {
        // Sections and rosters share one renderer; only the eyebrow word and the trailing roster
        // sentence differ.
        bool roster = section.Kind == SurveyItemKind.Roster;
        string kind = roster ? ReportingStrings.RepeatingGroup : ReportingStrings.Section;
        string parent = ParentPath(spec, section);
        // The eyebrow names the kind alone at top level, or the kind placed in its ancestor path
        // through the _0In1 pattern, for example a roster inside "Part A › Household".
        output.WriteLine(HtmlFragments.Paragraph(
            TW.Escape(parent.Length == 0 ? kind : string.Format(ReportingStrings._0In1, kind, parent)), "eyebrow"));
        // In the web flow every section or roster is a level-1 heading regardless of its depth;
        // nesting shows only through the eyebrow path.
        output.WriteLine("#heading(level: 1)[" + spec.Inline(spec.Structure.SectionTitle(section)) + "]");
        string desc = spec.Structure.TextAnyLanguage(section.Activity?.Description);
        if (!string.IsNullOrWhiteSpace(desc))
        {
            output.WriteLine(spec.Block(desc));
        }
        AppendLogicHtml(output, spec, section, ReportingStrings.AskWhen);
        if (roster)
        {
            // citeNames is true so the cited count source includes its name, matching the paged
            // roster panel.
            string sentence = RosterSentence(spec.Structure, section, true);
            output.WriteLine(HtmlFragments.Paragraph(
                $"#strong[{TW.Escape(ReportingStrings.RepeatingGroup)}:] {TW.Escape(sentence)} "
                + $"#emph[{TW.Escape(ReportingStrings.RosterOutputsNote)}]", "logic"));
        }
    }

    private static void AppendQuestionHtml(TextWriter output, SpecContext spec, SurveyItem item)
    {
        string number = item.Number ?? "";
        string name = spec.Structure.NameOf(item);
        // Heading reads "number — name", or just the number when the item has no name; with
        // neither it is empty.
        string heading = string.IsNullOrWhiteSpace(name) ? number : number + " — " + name;
        output.WriteLine("#heading(level: 2)[" + spec.Inline(heading) + "]");

        string text = spec.Structure.Text(QuestionTextOf(item));
        if (!string.IsNullOrWhiteSpace(text))
        {
            output.WriteLine(spec.Block(text));
        }
        string instructions = spec.Structure.Text(InstructionsOf(item));
        if (!string.IsNullOrWhiteSpace(instructions))
        {
            output.WriteLine(spec.Block(instructions));
        }
        AppendLogicHtml(output, spec, item, ReportingStrings.AskWhen);

        // The caption joins the type label with the behaviour labels, for example a type "Numeric
        // entry" with Required and Don't know gives "Numeric entry. Required, Don't know allowed."
        // in the localized wording.
        List<string> behavior = BehaviorLabels(spec, item);
        string type = QuestionTypeLabel(item);
        string caption = behavior.Count > 0 ? type + ". " + string.Join(", ", behavior) + "." : type + ".";
        output.WriteLine(HtmlFragments.Paragraph(TW.Escape(caption), "caption"));

        // The response domain follows the caption so the answer format sits directly under the
        // question's behaviour.
        AppendResponseDomainHtml(output, spec, item);
    }

    private static List<string> BehaviorLabels(SpecContext spec, SurveyItem item)
    {
        List<string> behavior = [];
        // Required is shown when the AllowEmpty flag resolves false; the order Required, Don't
        // know, Refused matches BehaviorChips in the paged path.
        if (!spec.Structure.ResolveFlag(item.Activity, "AllowEmpty"))
        {
            behavior.Add(ReportingStrings.Required);
        }
        if (spec.Structure.ResolveFlag(item.Activity, "AllowDK"))
        {
            behavior.Add(ReportingStrings.DontKnowAllowed);
        }
        if (spec.Structure.ResolveFlag(item.Activity, "AllowRF"))
        {
            behavior.Add(ReportingStrings.RefusedAllowed);
        }
        return behavior;
    }

    private static void AppendLogicHtml(TextWriter output, SpecContext spec, SurveyItem item, string eyebrow)
    {
        // One logic div is written per gating condition; conditions for which Describe returns
        // null are skipped, so an item can show several or none.
        foreach (ConditionRef reference in item.GatingConditions())
        {
            ConditionSentence? sentence = ConditionPresenter.Describe(spec.Structure, reference, true);
            if (sentence == null)
            {
                continue;
            }
            string? label = LogicLabel(spec.Structure, reference);
            string? description = LogicDescription(spec.Structure, reference, sentence, label);
            // The rule renders three ways: source code as #raw with literal escaping so quotes and
            // backslashes survive, a description as block rich text, anything else as escaped
            // plain text.
            string rule = sentence.IsSourceCode ? "#raw(\"" + TW.EscapeLiteral(sentence.Text) + "\")"
                : sentence.IsDescription ? spec.Block(sentence.Text)
                : TW.Escape(sentence.Text);
            StringBuilder line = new StringBuilder();
            line.Append($"#strong[{TW.Escape(eyebrow)}:]");
            if (label != null)
            {
                // The label line is written only for labelled conditions, on its own line above
                // the rule.
                line.Append($" #strong[{spec.Inline(label)}] #linebreak()");
            }
            line.Append(" " + rule);
            if (description != null)
            {
                // LogicDescription already returns null when the description would repeat the
                // sentence or the label, so only new text appears here.
                line.Append(" " + spec.Block(description));
            }
            output.WriteLine($"#html.elem(\"div\", attrs: (class: \"logic\"))[{line}]");
        }
    }

    private static void AppendResponseDomainHtml(TextWriter output, SpecContext spec, SurveyItem item)
    {
        // Grids are handled entirely here and return before the single-domain switch, so a grid
        // never shows a question-level domain caption.
        if (item.Grid != null)
        {
            AppendCodedTableHtml(output, spec, ReportingStrings.Rows, GridRows(item.Grid));
            // A choice grid lists both rows and columns as coded tables; any other grid lists its
            // rows as codes and then one numbered entry per column domain.
            if (item.Grid.QuestionGridType == QuestionGridType.ChoiceGrid)
            {
                AppendCodedTableHtml(output, spec, ReportingStrings.Columns, GridChoiceColumns(item.Grid));
            }
            else
            {
                List<ResponseDomain> columns = item.Grid.ResponseDomains.Where(x => x != null).ToList();
                // Numbering counts only the non-null domains kept by the filter above, so numbers
                // run consecutively; an unnamed second column becomes the Column0 pattern filled
                // with "2" followed by its type in parentheses.
                int number = 0;
                StringBuilder rows = new StringBuilder();
                foreach (ResponseDomain column in columns)
                {
                    number++;
                    string name = spec.Structure.TextAnyLanguage(column.Label);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = string.Format(ReportingStrings.Column0, number.ToString(CultureInfo.InvariantCulture));
                    }
                    rows.AppendLine($"[{number.ToString(CultureInfo.InvariantCulture)}], [{spec.Inline(name)} ({TW.Escape(DomainTypeLabel(column))})],");
                }
                // With no column domains nothing is written for columns, not even the caption.
                if (rows.Length > 0)
                {
                    output.WriteLine(HtmlFragments.Paragraph(TW.Escape(ReportingStrings.Columns), "caption"));
                    output.WriteLine(HtmlFragments.ClassedTable("choices", "(auto, auto)", rows.ToString()));
                }
            }
            return;
        }

        // PrimaryDomain skips domains attached to codes, so an open "specify" text box never
        // replaces the coded domain as the question's main answer format.
        ResponseDomain? domain = PrimaryDomain(item.Question);
        switch (domain)
        {
            case CodeDomain codeDomain:
                // The null-forgiving operator holds because PrimaryDomain returns null whenever
                // the question is null, so a CodeDomain match implies a question.
                AppendChoiceTableHtml(output, spec, item.Question!, codeDomain);
                break;
            case NumericDomain numericDomain:
                output.WriteLine(HtmlFragments.Paragraph(TW.Escape(NumericDomainText(numericDomain)), "caption"));
                break;
            case DateTimeDomain dateTimeDomain:
            {
                string? value = dateTimeDomain.DateTimeType?.Value;
                // A null type or exactly "Date" gives the ISO date caption; any other value, such
                // as "DateTime", is inserted as-is into the date-and-time pattern.
                string text = value == null || value == "Date"
                    ? ReportingStrings.DateIso8601
                    : string.Format(ReportingStrings.DateAndTime0, value);
                output.WriteLine(HtmlFragments.Paragraph(TW.Escape(text), "caption"));
                break;
            }
            case TextDomain textDomain:
            {
                // Comparing a null MaxLength with 0 yields false, so null, 0 and negative lengths
                // all read as unrestricted; a MaxLength of 200 gives the "up to 200 characters"
                // pattern.
                string text = textDomain.MaxLength > 0
                    ? string.Format(ReportingStrings.TextUpTo0Characters, RenderFormat.Count(textDomain.MaxLength.Value))
                    : ReportingStrings.TextUnrestricted;
                output.WriteLine(HtmlFragments.Paragraph(TW.Escape(text), "caption"));
                break;
            }
            case ScaleDomain scaleDomain:
            {
                // A range is printed only when both ends are set; a scale with one end shows the
                // bare scale label.
                string range = scaleDomain.Low != null && scaleDomain.High != null
                    ? string.Format(ReportingStrings.Scale0To1, RenderFormat.Number(scaleDomain.Low.Value), RenderFormat.Number(scaleDomain.High.Value))
                    : ReportingStrings.Scale;
                output.WriteLine(HtmlFragments.Paragraph(TW.Escape(range), "caption"));
                break;
            }
            case CategoryDomain:
                output.WriteLine(HtmlFragments.Paragraph(TW.Escape(ReportingStrings.CategoryResponse), "caption"));
                break;
            case NominalDomain:
                output.WriteLine(HtmlFragments.Paragraph(TW.Escape(ReportingStrings.MarkedUnmarkedResponse), "caption"));
                break;
            case RankingDomain:
                output.WriteLine(HtmlFragments.Paragraph(TW.Escape(ReportingStrings.RankingResponse), "caption"));
                break;
            case DistributionDomain:
                output.WriteLine(HtmlFragments.Paragraph(TW.Escape(ReportingStrings.PointDistributionResponse), "caption"));
                break;
            // The default covers a null domain, meaning no question or no qualifying domain, as
            // well as any unlisted domain type.
            default:
                output.WriteLine(HtmlFragments.Paragraph(TW.Escape(ReportingStrings.NoResponseDomainDefined), "caption"));
                break;
        }
    }

    private static void AppendChoiceTableHtml(TextWriter output, SpecContext spec, Question question, CodeDomain codeDomain)
    {
        // Every choice type other than SelectOne counts as multiple; SelectUpTo is appended only
        // then, for example ", up to 3".
        bool multiple = codeDomain.MultipleChoiceType != MultipleChoiceType.SelectOne;
        string caption = multiple ? ReportingStrings.ChoicesMultiSelect : ReportingStrings.ChoicesSingleSelect;
        if (multiple && codeDomain.SelectUpTo != null)
        {
            caption += ", " + string.Format(ReportingStrings.UpTo0, RenderFormat.Count(codeDomain.SelectUpTo.Value));
        }
        output.WriteLine(HtmlFragments.Paragraph(TW.Escape(caption), "caption"));

        List<Code> choices = codeDomain.GetLabelsAsCodes().ToList();
        // An empty code list prints an emphasized note and no table, so the header row never
        // stands alone.
        if (choices.Count == 0)
        {
            output.WriteLine(HtmlFragments.Paragraph("#emph[" + TW.Escape(ReportingStrings.NoChoicesDefined) + "]"));
            return;
        }

        // Codes that carry an attached text domain are flagged as open.
        HashSet<Guid> openCodes = OpenTextCodes(question);
        StringBuilder rows = new StringBuilder();
        // The label heading spans two columns so the third, the flags column, has no heading of
        // its own.
        rows.Append($"table.header([{TW.Escape(ReportingStrings.Value)}], table.cell(colspan: 2)[{TW.Escape(ReportingStrings.Label)}]),\n");
        foreach (Code choice in choices)
        {
            if (choice == null)
            {
                continue;
            }
            List<string> flags = [];
            // A choice can carry both flags: missing when its category is marked missing, open
            // when a text domain attaches to its identifier.
            if (choice.Category?.IsMissing == true)
            {
                flags.Add(ReportingStrings.FlagMiss);
            }
            if (openCodes.Contains(choice.Identifier))
            {
                flags.Add(ReportingStrings.FlagOpen);
            }
            rows.Append($"[{TW.Escape(choice.Value ?? "")}], ");
            rows.Append($"[{spec.ChoiceLabel(choice)}]");
            // Rows without flags still end with an empty cell, so every row fills all three
            // columns of the table.
            rows.AppendLine(flags.Count > 0 ? ", [" + TW.Escape(string.Join(", ", flags)) + "]," : ", [],");
        }
        output.WriteLine(HtmlFragments.ClassedTable("choices", "(auto, auto, auto)", rows.ToString()));
    }

    private static void AppendCodedTableHtml(TextWriter output, SpecContext spec, string caption, List<Code> items)
    {
        // The caption is always written, even when the list is empty and only the NoneDefined note
        // follows.
        output.WriteLine(HtmlFragments.Paragraph(TW.Escape(caption), "caption"));
        if (items.Count == 0)
        {
            output.WriteLine(HtmlFragments.Paragraph("#emph[" + TW.Escape(ReportingStrings.NoneDefined) + "]"));
            return;
        }
        StringBuilder rows = new StringBuilder();
        foreach (Code item in items)
        {
            if (item == null)
            {
                continue;
            }
            rows.AppendLine($"[{TW.Escape(item.Value ?? "")}], [{spec.ChoiceLabel(item)}],");
        }
        output.WriteLine(HtmlFragments.ClassedTable("choices", "(auto, auto)", rows.ToString()));
    }

    private static void AppendComputationHtml(TextWriter output, SpecContext spec, SurveyItem item)
    {
        // Computation items are assumed to carry an action; the heading uses the item name's Best
        // text, falling back to the localized Unnamed.
        ActionActivity action = item.Action!;
        string name = item.Activity.ItemName?.Best ?? "";
        output.WriteLine("#heading(level: 2)[" + TW.Escape(name.Length > 0 ? name : ReportingStrings.Unnamed) + "]");
        output.WriteLine(HtmlFragments.Paragraph(TW.Escape(
            ReportingStrings.Computation + ". " + string.Format(ReportingStrings.OutputType0, OutputTypeLabel(action))), "caption"));

        // Parsed assignment steps win over the description; unlike ComputationBlock there is no
        // further fallback to other source code when both are missing.
        List<string> steps = ComputationSteps(spec, action);
        if (steps.Count > 0)
        {
            // Each step becomes a bracketed #raw string literal inside #enum, so steps are
            // numbered by Typst rather than by this code.
            string entries = string.Join(", ", steps.Select(step => "[#raw(\"" + TW.EscapeLiteral(step) + "\")]"));
            output.WriteLine("#enum(" + entries + ")");
        }
        else
        {
            string desc = spec.Structure.TextAnyLanguage(action.Description);
            if (!string.IsNullOrWhiteSpace(desc))
            {
                output.WriteLine(spec.Block(desc));
            }
        }
        AppendLogicHtml(output, spec, item, ReportingStrings.ComputedWhen);
    }

    private static void AppendEditCheckHtml(TextWriter output, SpecContext spec, SurveyItem item)
    {
        ActionActivity action = item.Action!;
        string name = item.Activity.ItemName?.Best ?? "";
        // Any enforcement level other than the soft one, compared case-insensitively and including
        // a missing attribute, counts as a hard error check.
        bool hard = !string.Equals(action.GetUserAttribute(ActionActivity.EditCheckEnforcementLevelKey)?.Value,
            ActionActivity.SoftEditCheckEnforcementLevel, StringComparison.OrdinalIgnoreCase);
        output.WriteLine("#heading(level: 2)[" + TW.Escape(name.Length > 0 ? name : ReportingStrings.Unnamed) + "]");
        output.WriteLine(HtmlFragments.Paragraph(TW.Escape(hard ? ReportingStrings.ErrorCheck : ReportingStrings.SoftCheck), "caption"));

        string prompt = spec.Structure.Text(action.EditCheckPrompt);
        if (!string.IsNullOrWhiteSpace(prompt))
        {
            output.WriteLine(HtmlFragments.Paragraph("#strong[" + TW.Escape(ReportingStrings.MessageShown) + ":]"));
            output.WriteLine(spec.Block(prompt));
        }
        // Describe works on the action's source code; a null result means no fails-when line is
        // written.
        ConditionSentence? failure = ConditionPresenter.Describe(spec.Structure, action.ActionSourceCode, null, true);
        if (failure != null)
        {
            string rule = failure.IsSourceCode ? "#raw(\"" + TW.EscapeLiteral(failure.Text) + "\")" : TW.Escape(failure.Text);
            output.WriteLine(HtmlFragments.Paragraph("#strong[" + TW.Escape(ReportingStrings.FailsWhen) + ":] " + rule, "logic"));
        }
        AppendLogicHtml(output, spec, item, ReportingStrings.CheckedWhen);
    }

    private static void AppendStatementHtml(TextWriter output, SpecContext spec, SurveyItem item)
    {
        string name = item.Activity.ItemName?.Best ?? "";
        string text = spec.Structure.Text(item.Statement!.StatementText) ?? "";
        output.WriteLine("#heading(level: 2)[" + TW.Escape(name.Length > 0 ? name : ReportingStrings.Unnamed) + "]");
        // Notes show a not-shown caption and their text but skip gating logic; statements get
        // ShownWhen logic after their text.
        if (item.Kind == SurveyItemKind.Note)
        {
            output.WriteLine(HtmlFragments.Paragraph(TW.Escape(ReportingStrings.InternalNoteNotShown), "caption"));
            output.WriteLine(spec.Block(text));
            return;
        }
        output.WriteLine(HtmlFragments.Paragraph(TW.Escape(ReportingStrings.Statement), "caption"));
        output.WriteLine(spec.Block(text));
        AppendLogicHtml(output, spec, item, ReportingStrings.ShownWhen);
    }

    private static void AppendOutputsHtml(TextWriter output, SpecContext spec)
    {
        // The appendix heading is always level 1 in the web flow, whatever the nesting of the
        // document it sits in.
        output.WriteLine("#heading(level: 1)[" + TW.Escape(string.Format(ReportingStrings.AppendixA0, ReportingStrings.OutputVariables)) + "]");
        output.WriteLine(HtmlFragments.Paragraph(TW.Escape(ReportingStrings.OutputsAppendixIntro)));
        if (spec.Outputs.Count == 0)
        {
            output.WriteLine(HtmlFragments.Paragraph("#emph[" + TW.Escape(ReportingStrings.NoOutputVariables) + "]"));
            return;
        }
        StringBuilder rows = new StringBuilder();
        rows.Append(HtmlFragments.HeaderRow(new[] { ReportingStrings.Name, ReportingStrings.Source, ReportingStrings.Rule, ReportingStrings.Type, ReportingStrings.Roster }));
        foreach (SpecOutputRow output2 in spec.Outputs)
        {
            // The null-forgiving operator relies on CreateSpec having dropped every row whose
            // SourceItem is null.
            string source = spec.Structure.Cite(output2.SourceItem, true)!;
            if (!string.IsNullOrWhiteSpace(output2.Detail))
            {
                // Detail is appended after a comma, so a row reads "citation, detail" in one cell.
                source = source + ", " + output2.Detail;
            }
            // Outputs that do not belong to a roster show an em dash in the roster column.
            string roster = output2.RosterItem != null ? spec.Structure.SectionTitle(output2.RosterItem) : "—";
            rows.AppendLine($"[{TW.Escape(output2.Name)}], [{TW.Escape(source)}], [{TW.Escape(output2.Rule)}], [{TW.Escape(output2.TypeLabel)}], [{TW.Escape(roster)}],");
        }
        output.WriteLine(HtmlFragments.ClassedTable("outputs", "(auto, auto, auto, auto, auto)", rows.ToString()));
    }

    private static void AppendCover(TextWriter output, SpecContext spec, TypstExportOptions options,
        string title, string? outlineEntry = null)
    {
        DocumentTheme theme = spec.Theme;
        int questionCount = spec.Items.Count(x => x.Kind == SurveyItemKind.Question);
        int sectionCount = spec.Items.Count(x => x.Kind == SurveyItemKind.Section);
        // The footer stamps the generation time from DateTime.Now, so two runs over the same
        // instrument produce different output.
        string footer = DocumentShell.StaticFooter(theme, ReportingStrings.SurveySpecification,
            string.Format(ReportingStrings.Generated0, RenderFormat.GeneratedOn(DateTime.Now)));
        var tiles = new List<(string, string)>
        {
            (RenderFormat.Count(questionCount), ReportingStrings.Questions),
            (RenderFormat.Count(sectionCount), ReportingStrings.Sections),
            (RenderFormat.Count(spec.Outputs.Count), ReportingStrings.OutputVariables),
            (RenderFormat.Count(spec.Structure.Languages.Count), ReportingStrings.Languages)
        };

        // The whole cover is one page; the optional bookmark is written first so the outline entry
        // points at the cover.
        output.WriteLine("#page(footer: " + footer + ")[");
        if (!string.IsNullOrWhiteSpace(outlineEntry))
        {
            output.WriteLine(TW.Bookmark(1, outlineEntry!));
        }
        output.WriteLine(DocumentShell.Masthead(theme, options, ReportingStrings.SurveySpecification));
        output.WriteLine("#v(60pt)");
        // Title size steps down with length: over 48 plain characters gives 26pt, over 28 gives
        // 34pt, otherwise 42pt; a 35-character title is set at 34pt.
        int titleSize = TypstRichText.Plain(title).Length > 48 ? 26 : TypstRichText.Plain(title).Length > 28 ? 34 : 42;
        output.WriteLine("#align(center)[");
        output.WriteLine("  #block(width: 90%)[#set par(justify: false); #set text(hyphenate: false); #align(center)["
            + TW.Heading(1, $"#text(size: {titleSize}pt, weight: 700)[{TypstRichText.Inline(title, null, false, true)}]") + "]]");
        output.WriteLine("  #v(16pt)");
        // Registry themes show an upright subtitle with no rule; other themes show it in italic
        // followed by a short accent rule.
        if (theme.IsRegistry)
        {
            output.WriteLine($"  #text(size: 16pt, fill: {theme.MutedColor})[{TW.Escape(ReportingStrings.SurveyInstrumentSpecification)}]");
        }
        else
        {
            output.WriteLine($"  #text(size: 18pt, fill: {theme.MutedColor}, style: \"italic\")[{TW.Escape(ReportingStrings.SurveyInstrumentSpecification)}]");
            output.WriteLine("  #v(22pt) #line(length: 64pt, stroke: 2pt + " + theme.AccentColor + ")");
        }
        output.WriteLine("  #v(14pt)");
        // The edition line names the requested language through LanguageDisplay, in uppercase mono
        // text.
        output.WriteLine($"  #text(font: \"{theme.MonoFont}\", size: 10pt, fill: {theme.MutedColor}, tracking: 1.2pt)[#upper[{TW.Escape(string.Format(ReportingStrings.Edition0, LanguageDisplay(spec.Structure.Requested)))}]]");
        output.WriteLine("  #v(30pt)");
        output.WriteLine(StatTiles(theme, tiles));
        // The first bracket closes the centred alignment, the second closes the cover page.
        output.WriteLine("]");
        output.WriteLine("]");
        output.WriteLine();
    }

    private static void AppendFrontMatter(TextWriter output, SpecContext spec, string title, string runningId, string abstractText)
    {
        DocumentTheme theme = spec.Theme;
        SurveyStructure structure = spec.Structure;
        string header = DocumentShell.RunningHeader(theme, runningId, ReportingStrings.FrontMatter);
        string footer = DocumentShell.RunningFooter(theme, title + " — " + ReportingStrings.SurveySpecification);

        // Front matter is one page whose running header carries the FrontMatter label next to the
        // running identifier.
        output.WriteLine($"#page(header: {header}, footer: {footer})[");
        // The abstract heading and text are written only for a non-blank abstract, so a document
        // without one starts with the languages.
        if (!string.IsNullOrWhiteSpace(abstractText))
        {
            output.WriteLine(TW.Heading(2, TW.SectionHeader(theme, ReportingStrings.Abstract)));
            output.WriteLine("#block(width: 100%)[#text(size: 11pt)[" + spec.Block(abstractText) + "]]");
        }

        output.WriteLine(TW.Heading(2, TW.SectionHeader(theme, ReportingStrings.Languages)));
        List<string> languageEntries = [];
        for (int index = 0; index < structure.Languages.Count; index++)
        {
            string label = LanguageDisplay(structure.Languages[index]);
            // The language at index 0 is the one labelled with the LanguageSource0 pattern; the
            // rest are plain display names.
            languageEntries.Add(index == 0 ? string.Format(ReportingStrings.LanguageSource0, label) : label);
        }
        output.WriteLine(TW.Chips(theme, languageEntries));
        // The fallback note appears only when several languages exist and the requested one
        // differs, ignoring case, from the source; for example requested "fr" with source "en"
        // adds the note naming both.
        if (structure.Languages.Count > 1
            && !string.Equals(structure.Requested, structure.Source, StringComparison.OrdinalIgnoreCase))
        {
            output.WriteLine("#v(8pt)");
            output.WriteLine($"#text(size: 10pt, style: \"italic\", fill: {theme.MutedColor})[{TW.Escape(string.Format(ReportingStrings.EditionFallback01, LanguageDisplay(structure.Requested), LanguageDisplay(structure.Source)))}]");
        }

        output.WriteLine("#v(20pt)");
        // Contents and the reading guide sit side by side in two equal columns of one grid.
        string contents = TW.Heading(2, TW.SectionHeader(theme, ReportingStrings.Contents)) + " " + ContentsTable(spec);
        // The logic eyebrow sample is uppercased here to look like the eyebrows LogicEyebrow
        // writes on the logic boxes it describes.
        string logicRule = $"#text(font: \"{theme.MonoFont}\", size: 9.5pt, fill: {theme.AccentColor})[{TW.Escape(ReportingStrings.AskWhen.ToUpperInvariant())}]";
        // The format string is escaped before formatting, and the four arguments are already
        // markup or escaped text, so each is escaped exactly once.
        string statusTypes = string.Format(TW.Escape(ReportingStrings.SpecReadingText0123), logicRule,
            TW.Escape(ReportingStrings.FlagMiss), TW.Escape(ReportingStrings.FlagOpen), TW.Escape(ReportingStrings.AppendixA));
        string reading = TW.Heading(2, TW.SectionHeader(theme, ReportingStrings.ReadingThisDocument))
            + " #text(size: 11pt)[" + statusTypes + "]";
        output.WriteLine($"#grid(columns: (1fr, 1fr), column-gutter: 26pt, align: top, [{contents}], [{reading}])");
        output.WriteLine("]");
        output.WriteLine();
    }

    /// <summary>
    /// The contents: sections and rosters in administration order, indented
    /// beneath their parents, each with its question count, followed by the
    /// outputs appendix.
    /// </summary>
    private static string ContentsTable(SpecContext spec)
    {
        DocumentTheme theme = spec.Theme;
        // Unscoped contents start at depth 0; for a scope at depth 1, its child sections at depth
        // 2 sit at indent 0 and grandchildren at depth 3 indent by 10pt.
        int baseDepth = spec.Scope == null ? 0 : spec.Scope.Depth + 1;
        List<(int, string, string)> entries = [];
        foreach (SurveyItem item in spec.Items)
        {
            // Only sections and rosters become contents entries; questions and actions are
            // reflected only through the counts.
            if (item.Kind is not (SurveyItemKind.Section or SurveyItemKind.Roster))
            {
                continue;
            }
            string title = spec.Structure.SectionTitle(item);
            if (item.Kind == SurveyItemKind.Roster)
            {
                title = title + " (" + ReportingStrings.Repeating + ")";
            }
            // The count covers the whole subtree under the section, and exactly one question uses
            // the singular string.
            int questionCount = CountDescendantQuestions(item);
            string count = questionCount == 1 ? ReportingStrings._1Question : string.Format(ReportingStrings._0Questions, RenderFormat.Count(questionCount));
            // Math.Max clamps any item above the base depth, such as the scope itself, to the left
            // margin.
            entries.Add((Math.Max(0, item.Depth - baseDepth), title, count));
        }
        // The outputs appendix is always the last entry, at depth 0, with its variable count in
        // singular or plural form.
        entries.Add((0, string.Format(ReportingStrings.AppendixA0, ReportingStrings.OutputVariables),
            spec.Outputs.Count == 1 ? ReportingStrings._1Variable : string.Format(ReportingStrings._0Variables, RenderFormat.Count(spec.Outputs.Count))));

        // Both layouts render the same entries; only the framing differs.
        if (theme.IsRegistry)
        {
            // A registry document gets a ruled table of contents rather than
            // a dot-leader list.
            StringBuilder rows = new StringBuilder();
            foreach ((int depth, string title, string count) in entries)
            {
                // Indentation is 10pt per depth level, so a depth-2 entry starts 20pt in.
                string indent = depth > 0 ? $"#h({depth * 10}pt)" : "";
                rows.Append($"[{indent}#text(size: 11.5pt, fill: {theme.InkColor})[{TypstRichText.Inline(title)}]], ");
                rows.Append($"[{TW.Mono(theme, count, 9.5, theme.MutedColor, 400)}],\n");
            }
            // The double-brace-free string here is plain Typst; the table has a flexible title
            // column and an auto-sized count column.
            return $"#box(radius: 8pt, clip: true)[\n  #set par(justify: false)\n  #set text(hyphenate: false)\n  #table(\n    columns: (1fr, auto),\n    stroke: 0.5pt + {theme.RuleColor},\n    inset: (x: 12pt, y: 7pt),\n    align: (left + horizon, right + horizon),\n    fill: white,\n    {rows}\n  )\n]";
        }
        // Item1 is the depth, Item2 the title and Item3 the count, mirroring the registry branch.
        string dotted = TW.DottedRowTable(theme, entries.Select(row => (
            (row.Item1 > 0 ? $"#h({row.Item1 * 10}pt)" : "")
                + "#text(size: 11.5pt)[" + TypstRichText.Inline(row.Item2) + "]",
            TW.Mono(theme, row.Item3, 9.5, theme.MutedColor, 400))));
        return "#block[#set par(justify: false); #set text(hyphenate: false); " + dotted + "]";
    }

    private static int CountDescendantQuestions(SurveyItem item)
    {
        int count = 0;
        // Recursion descends only through sections and rosters; questions under any other kind of
        // child are not counted.
        foreach (SurveyItem child in item.Children)
        {
            if (child.Kind == SurveyItemKind.Question)
            {
                count++;
            }
            else if (child.Kind is SurveyItemKind.Section or SurveyItemKind.Roster)
            {
                count += CountDescendantQuestions(child);
            }
        }
        return count;
    }

    private static void AppendInstrument(TextWriter output, SpecContext spec, string title, string runningId)
    {
        DocumentTheme theme = spec.Theme;
        // The running header carries the model's display label for the instrument item type.
        string header = DocumentShell.RunningHeader(theme, runningId,
            Ixvoria.Renbetra.Model.Utility.ItemFormatPool.Instance.GetLabelForItemType(DdiItemType.Instrument));
        string footer = DocumentShell.RunningFooter(theme, title + " — " + ReportingStrings.SurveySpecification);
        output.WriteLine($"#page(header: {header}, footer: {footer})[");

        // Every item kind listed writes its block as one string; unlisted kinds write nothing.
        foreach (SurveyItem item in spec.Items)
        {
            switch (item.Kind)
            {
                case SurveyItemKind.Section:
                case SurveyItemKind.Roster:
                    output.WriteLine(SectionDivider(spec, item));
                    break;
                case SurveyItemKind.Question:
                    output.WriteLine(QuestionBlock(spec, item));
                    break;
                case SurveyItemKind.Computation:
                    output.WriteLine(ComputationBlock(spec, item));
                    break;
                case SurveyItemKind.EditCheck:
                    output.WriteLine(EditCheckBlock(spec, item));
                    break;
                case SurveyItemKind.Statement:
                case SurveyItemKind.Note:
                    output.WriteLine(StatementBlock(spec, item));
                    break;
            }
        }
        // Closes the single page group opened above that holds the entire instrument body.
        output.WriteLine("]");
        output.WriteLine();
    }

    private static string SectionDivider(SpecContext spec, SurveyItem section)
    {
        DocumentTheme theme = spec.Theme;
        bool roster = section.Kind == SurveyItemKind.Roster;
        string kind = roster ? ReportingStrings.RepeatingGroup : ReportingStrings.Section;
        string parent = ParentPath(spec, section);
        // Same eyebrow rule as the web flow: the bare kind at top level, or the kind within its
        // ancestor path.
        string eyebrow = parent.Length == 0 ? kind : string.Format(ReportingStrings._0In1, kind, parent);
        string title = spec.Structure.SectionTitle(section);
        string desc = spec.Structure.TextAnyLanguage(section.Activity?.Description);

        StringBuilder block = new StringBuilder();
        // breakable: false keeps the eyebrow, heading, description, logic and roster panel of a
        // section together on one page.
        block.AppendLine("#block(breakable: false, above: 28pt, below: 16pt, width: 100%)[");
        block.AppendLine($"  {TW.Eyebrow(theme, eyebrow)}");
        block.AppendLine("  #v(7pt)");
        if (theme.IsV7)
        {
            // The bookmark and the heading are separate: the bookmark level from HeadingLevel
            // drives the outline, while the heading tag level from TagLevel marks document
            // structure.
            block.AppendLine($"  {TW.Bookmark(HeadingLevel(spec, section), title)}{TW.Heading(TagLevel(spec, section), TW.V7Banner(theme, title, 17))}");
        }
        else
        {
            block.AppendLine($"  {TW.Bookmark(HeadingLevel(spec, section), title)}{TW.Heading(TagLevel(spec, section), "#text(size: 19pt, weight: 700)[" + TypstRichText.Inline(title) + "]")}");
            block.AppendLine($"  #v(5pt) #line(length: 100%, stroke: 1pt + {theme.RuleColor})");
        }
        if (!string.IsNullOrWhiteSpace(desc))
        {
            block.AppendLine($"  #v(7pt) #text(size: 10.5pt, fill: {theme.InkColor})[{spec.Block(desc)}]");
        }
        foreach (string logic in LogicBlocks(spec, section, ReportingStrings.AskWhen))
        {
            block.AppendLine("  " + logic);
        }
        // The roster panel follows the logic boxes so the repetition rule reads after the
        // section's ask-when conditions.
        if (roster)
        {
            block.AppendLine("  " + RosterPanel(spec, section));
        }
        block.Append(']');
        return block.ToString();
    }

    private static string RosterPanel(SpecContext spec, SurveyItem roster)
    {
        DocumentTheme theme = spec.Theme;
        string sentence = RosterSentence(spec.Structure, roster, true);
        string eyebrow = $"#text(font: \"{theme.MonoFont}\", size: 7.5pt, fill: {theme.AccentColor}, tracking: 1.2pt)[#upper[{TW.Escape(ReportingStrings.RepeatingGroup)}]]";
        string body = $"{eyebrow} #v(4pt) #text(size: 10.5pt)[{TW.Escape(sentence)}] #v(2pt) #text(size: 9.5pt, style: \"italic\", fill: {theme.MutedColor})[{TW.Escape(ReportingStrings.RosterOutputsNote)}]";
        // Registry themes show a filled, rounded panel; other themes set it off with a left accent
        // rule.
        if (theme.IsRegistry)
        {
            return $"#v(10pt) #block(width: 100%, fill: {theme.SurfaceColor}, radius: 6pt, inset: (x: 14pt, y: 11pt))[{body}]";
        }
        return $"#v(10pt) #block(width: 100%, stroke: (left: 2pt + {theme.AccentColor}), inset: (left: 12pt, top: 2pt, bottom: 2pt))[{body}]";
    }

    /// <summary>Plain English description of a roster’s expansion.</summary>
    internal static string RosterSentence(SurveyStructure structure, SurveyItem roster, bool citeNames)
    {
        // A custom loop builds its sentence from parts: a fixed count gives a once or a times
        // pattern, a dynamic count cites the item its count parameter resolves to (or falls back
        // to once per entry), and a maximum adds an entries pattern; a dynamic count from Q2 with
        // a maximum of 10 reads like "Repeats once per answer to Q2, up to 10 entries." in the
        // localized wording.
        if (roster.Activity is CustomLoopActivity loop)
        {
            List<string> active = [];
            if (loop.IterationCountType == IterationCountType.Fixed && loop.FixedIterationCount is int fixedCount)
            {
                active.Add(fixedCount == 1 ? ReportingStrings.RepeatsOnce : string.Format(ReportingStrings.Repeats0Times, RenderFormat.Count(fixedCount)));
            }
            else if (loop.IterationCountType == IterationCountType.Dynamic)
            {
                var countParameter = loop.GetDynamicIterationCountParameter();
                SurveyItem? source = countParameter == null ? null : structure.ResolveSourceItem(countParameter.Identifier);
                active.Add(source != null ? string.Format(ReportingStrings.RepeatsOncePerAnswerTo0, structure.Cite(source, citeNames)) : ReportingStrings.RepeatsOncePerEntry);
            }
            else
            {
                active.Add(ReportingStrings.RepeatsOncePerEntry);
            }
            if (loop.MaximumIterationsAllowed is int maximum)
            {
                active.Add(string.Format(ReportingStrings.UpTo0Entries, RenderFormat.Count(maximum)));
            }
            string sentence = string.Join(", ", active) + ".";
            string? member = structure.TextAnyLanguage(loop.RosterMemberLabel);
            // The member label, when set, adds a second sentence naming what each entry is.
            if (!string.IsNullOrWhiteSpace(member))
            {
                sentence = sentence + " " + string.Format(ReportingStrings.EachEntryIsA0, member);
            }
            return sentence;
        }
        // Until and while loops are described through their stop condition; a description that is
        // raw source code is not used, so such loops fall through to the generic sentence.
        Condition? stop = (roster.Activity as CustomUntilActivity)?.Condition ?? (roster.Activity as CustomWhileActivity)?.Condition;
        if (stop != null)
        {
            var sentence = ConditionPresenter.Describe(structure, new ConditionRef { Condition = stop }, citeNames);
            if (sentence != null && !sentence.IsSourceCode)
            {
                return roster.Activity is CustomWhileActivity
                    ? string.Format(ReportingStrings.RepeatsWhile0, sentence.Text)
                    : string.Format(ReportingStrings.RepeatsUntil0, sentence.Text);
            }
        }
        // The generic sentence gets a trailing period here, matching the period the loop branch
        // appends.
        return ReportingStrings.RepeatsOncePerEntry + ".";
    }

    private static string QuestionBlock(SpecContext spec, SurveyItem item)
    {
        DocumentTheme theme = spec.Theme;
        string number = item.Number ?? "";
        string name = spec.Structure.NameOf(item);
        string type = QuestionTypeLabel(item);

        // The body order is question text, instructions, logic boxes, behaviour chips and then the
        // response domain.
        StringBuilder body = new StringBuilder();
        string text = spec.Structure.Text(QuestionTextOf(item));
        if (!string.IsNullOrWhiteSpace(text))
        {
            body.AppendLine($"#text(size: 12pt, weight: 500)[{spec.Block(text)}]");
        }
        string instructions = spec.Structure.Text(InstructionsOf(item));
        if (!string.IsNullOrWhiteSpace(instructions))
        {
            body.AppendLine($"#v(4pt) #text(size: 10pt, style: \"italic\", fill: {theme.MutedColor})[{spec.Block(instructions)}]");
        }
        foreach (string logic in LogicBlocks(spec, item, ReportingStrings.AskWhen))
        {
            body.AppendLine(logic);
        }
        string behavior = BehaviorChips(spec, item);
        // BehaviorChips returns an empty string when no behaviour applies, and the row with its
        // spacing is then left out.
        if (behavior.Length > 0)
        {
            body.AppendLine($"#v(7pt) {behavior}");
        }
        body.AppendLine("#v(9pt)");
        body.AppendLine(ResponseDomainBlock(spec, item));
        // V7 themes place number, name and type in a banner; other themes use a three-part header
        // row.
        if (theme.IsV7)
        {
            return ItemBlockV7(theme, number, name, type, body.ToString());
        }
        string left = TW.Mono(theme, number, 14, theme.AccentColor, 600);
        // The name slot stays empty when the item has no name, so the header still keeps three
        // cells.
        string middle = name.Length > 0 ? TW.Mono(theme, name, 9.5, theme.MutedColor) : "";
        string right = TypeChip(theme, type);
        return ItemBlock(theme, left, middle, right, body.ToString());
    }

    /// <summary>Renders the response domain of a question or grid.</summary>
    private static string ResponseDomainBlock(SpecContext spec, SurveyItem item)
    {
        DocumentTheme theme = spec.Theme;
        if (item.Grid != null)
        {
            if (item.Grid.QuestionGridType == QuestionGridType.ChoiceGrid)
            {
                // The caption becomes mark-all only when the grid's first CodeDomain has a type
                // other than SelectOne; with no CodeDomain the pattern fails and the
                // one-answer-per-row caption is used.
                bool markAll = item.Grid.ResponseDomains.OfType<CodeDomain>().FirstOrDefault()?.MultipleChoiceType is MultipleChoiceType choiceType
                    && choiceType != MultipleChoiceType.SelectOne;
                string caption = markAll
                    ? ReportingStrings.GridMarkAllPerRow
                    : ReportingStrings.GridOneAnswerPerRow;
                return DomainCaption(theme, caption) + " #v(6pt) " + GridLists(spec, item.Grid);
            }
            // Non-choice grids add a note that each cell collects the type of its column.
            string note = $"#v(6pt) #text(size: 9.5pt, style: \"italic\", fill: {theme.MutedColor})[{TW.Escape(ReportingStrings.EachCellCollectsColumnType)}]";
            return $"{DomainCaption(theme, ReportingStrings.GridOneResponsePerCell)} #v(6pt) {GridLists(spec, item.Grid)} {note}";
        }

        ResponseDomain? domain = PrimaryDomain(item.Question);
        switch (domain)
        {
            case CodeDomain codeDomain:
            {
                // Same caption rule as the web flow: SelectOne is single select, any other type
                // multi select, with an up-to limit only for multi select.
                string caption = codeDomain.MultipleChoiceType == MultipleChoiceType.SelectOne
                    ? ReportingStrings.ChoicesSingleSelect : ReportingStrings.ChoicesMultiSelect;
                if (codeDomain.MultipleChoiceType != MultipleChoiceType.SelectOne && codeDomain.SelectUpTo != null)
                {
                    caption += ", " + string.Format(ReportingStrings.UpTo0, RenderFormat.Count(codeDomain.SelectUpTo.Value));
                }
                List<Code> choices = codeDomain.GetLabelsAsCodes().ToList();
                if (choices.Count == 0)
                {
                    return $"{DomainCaption(theme, caption)} #v(4pt) #text(size: 10pt, style: \"italic\", fill: {theme.MutedColor})[{TW.Escape(ReportingStrings.NoChoicesDefined)}]";
                }
                return DomainCaption(theme, caption) + " #v(6pt) " + ChoiceTable(spec, item.Question!, choices);
            }
            case NumericDomain numericDomain:
                return MetaRow(theme, NumericDomainText(numericDomain));
            case DateTimeDomain dateTimeDomain:
            {
                string? value = dateTimeDomain.DateTimeType?.Value;
                string text = value == null || value == "Date"
                    ? ReportingStrings.DateIso8601 : string.Format(ReportingStrings.DateAndTime0, value);
                return MetaRow(theme, text);
            }
            case TextDomain textDomain:
            {
                // The pattern requires a non-null MaxLength above zero; anything else reads as
                // unrestricted.
                string text = textDomain.MaxLength is int maximum and > 0
                    ? string.Format(ReportingStrings.TextUpTo0Characters, RenderFormat.Count(maximum))
                    : ReportingStrings.TextUnrestricted;
                return MetaRow(theme, text);
            }
            case ScaleDomain scaleDomain:
            {
                string range = scaleDomain.Low != null && scaleDomain.High != null
                    ? string.Format(ReportingStrings.Scale0To1, RenderFormat.Number(scaleDomain.Low.Value), RenderFormat.Number(scaleDomain.High.Value))
                    : ReportingStrings.Scale;
                return MetaRow(theme, range);
            }
            case CategoryDomain:
                return MetaRow(theme, ReportingStrings.CategoryResponse);
            case NominalDomain:
                return MetaRow(theme, ReportingStrings.MarkedUnmarkedResponse);
            case RankingDomain:
                return MetaRow(theme, ReportingStrings.RankingResponse);
            case DistributionDomain:
                return MetaRow(theme, ReportingStrings.PointDistributionResponse);
            default:
                return MetaRow(theme, ReportingStrings.NoResponseDomainDefined);
        }
    }

    private static string NumericDomainText(NumericDomain domain)
    {
        // Parts are joined with commas: with Low 0, High 120, no DecimalPositions and IsDecimal
        // false the result is the numeric label, a range "0–120" and whole numbers.
        List<string> parts = [ReportingStrings.Numeric];
        if (domain.Low != null && domain.High != null)
        {
            parts.Add(ReportingStrings.Range + " " + RenderFormat.Number(domain.Low.Value) + "–" + RenderFormat.Number(domain.High.Value));
        }
        else if (domain.Low != null)
        {
            parts.Add(ReportingStrings.Minimum + " " + RenderFormat.Number(domain.Low.Value));
        }
        else if (domain.High != null)
        {
            parts.Add(ReportingStrings.Maximum + " " + RenderFormat.Number(domain.High.Value));
        }
        // An explicit DecimalPositions wins over IsDecimal; when it is null and the domain is
        // decimal no precision part is added at all.
        if (domain.DecimalPositions is int positions)
        {
            // Zero positions reads as whole numbers, one uses the singular string, and any other
            // count such as 2 fills the plural pattern.
            parts.Add(positions switch
            {
                0 => ReportingStrings.WholeNumbers,
                1 => ReportingStrings._1DecimalPlace,
                _ => string.Format(ReportingStrings._0DecimalPlaces, positions)
            });
        }
        else if (!domain.IsDecimal)
        {
            parts.Add(ReportingStrings.WholeNumbers);
        }
        return string.Join(", ", parts);
    }

    private static string ChoiceTable(SpecContext spec, Question question, List<Code> choices)
    {
        DocumentTheme theme = spec.Theme;
        // The open-text set is built once per question and consulted for each choice row.
        HashSet<Guid> openCodes = OpenTextCodes(question);
        StringBuilder rows = new StringBuilder();
        // The label heading spans two columns so the flags column is left without a heading.
        rows.Append($"table.header([{TW.ColumnHeading(theme, ReportingStrings.Value)}], table.cell(colspan: 2)[{TW.ColumnHeading(theme, ReportingStrings.Label)}]),\n");
        foreach (Code choice in choices)
        {
            if (choice == null)
            {
                continue;
            }
            string label = spec.ChoiceLabel(choice);
            List<string> flags = [];
            if (choice.Category?.IsMissing == true)
            {
                flags.Add(FlagChip(theme, ReportingStrings.FlagMiss));
            }
            if (openCodes.Contains(choice.Identifier))
            {
                flags.Add(FlagChip(theme, ReportingStrings.FlagOpen));
            }
            rows.Append($"[{TW.Mono(theme, choice.Value ?? "", 10.5, theme.AccentColor, 600)}], ");
            rows.Append($"[#text(size: 10.5pt)[{label}]], ");
            // Flag chips are separated by spaces and pushed right with a 10pt gap; a choice
            // without flags gets an empty cell.
            rows.Append($"[{(flags.Count > 0 ? "#h(10pt) " + string.Join(" ", flags) : "")}],\n");
        }
        // The stroke closure draws a top rule on every row except the header at y 0; the doubled
        // braces are escapes that emit the literal braces of the Typst closure.
        return $"#table(\n  columns: (40pt, 1fr, auto),\n  inset: (x: 0pt, y: 5.5pt),\n  align: (left + horizon, left + horizon, right + horizon),\n  stroke: (x, y) => if y > 0 {{ (top: 0.5pt + {theme.RuleColor}) }},\n  {rows}\n)";
    }

    /// <summary>The codes to which a question’s open text responses attach.</summary>
    internal static HashSet<Guid> OpenTextCodes(Question? question)
    {
        // A null question yields an empty set, so no choice is ever flagged open.
        HashSet<Guid> codes = new HashSet<Guid>();
        if (question == null)
        {
            return codes;
        }
        foreach (TextDomain domain in question.ResponseDomains.OfType<TextDomain>())
        {
            // Each text domain may attach to several codes; their identifiers are gathered across
            // all text domains of the question.
            foreach (var triple in domain.AttachedToCodes)
            {
                if (triple != null)
                {
                    codes.Add(triple.Identifier);
                }
            }
        }
        return codes;
    }

    private static string GridLists(SpecContext spec, QuestionGrid grid)
    {
        // Rows always come from the grid's first dimension; the columns come from codes for a
        // choice grid or from the response domains for other grids.
        List<Code> rows = GridRows(grid);
        string rowCode = CodedList(spec, ReportingStrings.Rows, rows);
        string colCode;
        if (grid.QuestionGridType == QuestionGridType.ChoiceGrid)
        {
            List<Code> columns = GridChoiceColumns(grid);
            colCode = CodedList(spec, ReportingStrings.Columns, columns);
        }
        else
        {
            colCode = ColumnDomainList(spec, grid);
        }
        // Rows and columns are laid out side by side in two equal columns.
        return $"#grid(columns: (1fr, 1fr), column-gutter: 22pt, align: top, [{rowCode}], [{colCode}])";
    }

    internal static List<Code> GridRows(QuestionGrid? grid)
    {
        // Any null along the path (grid, dimensions, first dimension, its code domain) yields an
        // empty list instead of an exception.
        CodeDomain? row = grid?.Dimensions?.FirstOrDefault()?.CodeDomain;
        return row == null ? [] : row.GetLabelsAsCodes().ToList();
    }

    internal static List<Code> GridChoiceColumns(QuestionGrid? grid)
    {
        // Only the first CodeDomain among the response domains supplies the columns.
        CodeDomain? column = grid?.ResponseDomains?.OfType<CodeDomain>().FirstOrDefault();
        return column == null ? [] : column.GetLabelsAsCodes().ToList();
    }

    private static string CodedList(SpecContext spec, string caption, List<Code> items)
    {
        DocumentTheme theme = spec.Theme;
        // An empty list prints the caption with an italic NoneDefined note instead of an empty
        // grid.
        if (items.Count == 0)
        {
            return $"{DomainCaption(theme, caption)} #v(4pt) #text(size: 10pt, style: \"italic\", fill: {theme.MutedColor})[{TW.Escape(ReportingStrings.NoneDefined)}]";
        }
        StringBuilder rows = new StringBuilder();
        foreach (Code code in items)
        {
            // Null codes are skipped without consuming a row, so the grid keeps its two-column
            // pairing.
            if (code == null)
            {
                continue;
            }
            rows.Append($"[{TW.Mono(theme, code.Value ?? "", 9.5, theme.AccentColor)}], [#text(size: 10pt)[{spec.ChoiceLabel(code)}]],\n");
        }
        return $"{DomainCaption(theme, caption)} #v(5pt) #grid(columns: (auto, 1fr), column-gutter: 9pt, row-gutter: 4.5pt, align: (left, left), {rows})";
    }

    private static string ColumnDomainList(SpecContext spec, QuestionGrid grid)
    {
        DocumentTheme theme = spec.Theme;
        // Unlike the web flow, an empty column list here still prints the caption with the
        // NoneDefined note.
        List<ResponseDomain> columns = grid.ResponseDomains.Where(x => x != null).ToList();
        if (columns.Count == 0)
        {
            return $"{DomainCaption(theme, ReportingStrings.Columns)} #v(4pt) #text(size: 10pt, style: \"italic\", fill: {theme.MutedColor})[{TW.Escape(ReportingStrings.NoneDefined)}]";
        }
        StringBuilder rows = new StringBuilder();
        int number = 0;
        foreach (ResponseDomain column in columns)
        {
            number++;
            string name = spec.Structure.TextAnyLanguage(column.Label);
            if (string.IsNullOrWhiteSpace(name))
            {
                // Unnamed columns fall back to the numbered pattern, for example the third column
                // becomes the Column0 pattern with "3".
                name = string.Format(ReportingStrings.Column0, number.ToString(CultureInfo.InvariantCulture));
            }
            string type = DomainTypeLabel(column);
            rows.Append($"[{TW.Mono(theme, number.ToString(CultureInfo.InvariantCulture), 9.5, theme.AccentColor)}], [#text(size: 10pt)[{TypstRichText.Inline(name)}] #h(6pt) #text(size: 9pt, fill: {theme.MutedColor})[{TW.Escape(type)}]],\n");
        }
        return $"{DomainCaption(theme, ReportingStrings.Columns)} #v(5pt) #grid(columns: (auto, 1fr), column-gutter: 9pt, row-gutter: 4.5pt, align: (left, left), {rows})";
    }

    private static string DomainTypeLabel(ResponseDomain domain)
    {
        // Category, ranking and distribution domains map to an empty string, so their type text is
        // blank beside the column name.
        return domain switch
        {
            CodeDomain => ReportingStrings.DomainCoded,
            NumericDomain => ReportingStrings.DomainNumeric,
            TextDomain => ReportingStrings.DomainText,
            DateTimeDomain => ReportingStrings.DomainDate,
            ScaleDomain => ReportingStrings.DomainScale,
            NominalDomain => ReportingStrings.DomainMark,
            _ => ""
        };
    }

    private static string BehaviorChips(SpecContext spec, SurveyItem item)
    {
        List<string> chips = [];
        DocumentTheme theme = spec.Theme;
        // Same three flags and order as BehaviorLabels, rendered as chips joined by spaces.
        if (!spec.Structure.ResolveFlag(item.Activity, "AllowEmpty"))
        {
            chips.Add(BehaviorChip(theme, ReportingStrings.Required));
        }
        if (spec.Structure.ResolveFlag(item.Activity, "AllowDK"))
        {
            chips.Add(BehaviorChip(theme, ReportingStrings.DontKnowAllowed));
        }
        if (spec.Structure.ResolveFlag(item.Activity, "AllowRF"))
        {
            chips.Add(BehaviorChip(theme, ReportingStrings.RefusedAllowed));
        }
        return string.Join(" ", chips);
    }

    private static string ComputationBlock(SpecContext spec, SurveyItem item)
    {
        DocumentTheme theme = spec.Theme;
        // Computation items are assumed to carry an action; the output type comes from the
        // action's first out parameter.
        ActionActivity action = item.Action!;
        string name = item.Activity.ItemName?.Best ?? "";
        string outputType = OutputTypeLabel(action);
        StringBuilder body = new StringBuilder();
        body.AppendLine(MetaRow(theme, string.Format(ReportingStrings.OutputType0, outputType)));
        // Three-tier fallback: parsed neutral-assignment steps, else the action description, else
        // the first other non-blank source code shown trimmed in mono.
        List<string> steps = ComputationSteps(spec, action);
        if (steps.Count > 0)
        {
            StringBuilder rows = new StringBuilder();
            // Steps are numbered from 1 in a narrow left column, for example "1." and "2." beside
            // each step.
            int number = 1;
            foreach (string step in steps)
            {
                rows.Append($"[{TW.Mono(theme, number.ToString(CultureInfo.InvariantCulture) + ".", 9.5, theme.MutedColor)}], [{TW.Mono(theme, step, 9.5, theme.InkColor)}],\n");
                number++;
            }
            body.AppendLine($"#v(8pt) {DomainCaption(theme, ReportingStrings.Steps)} #v(5pt) #grid(columns: (16pt, 1fr), column-gutter: 8pt, row-gutter: 6pt, align: (left, left), {rows})");
        }
        else
        {
            string desc = spec.Structure.TextAnyLanguage(action.Description);
            if (!string.IsNullOrWhiteSpace(desc))
            {
                body.AppendLine($"#v(8pt) #text(size: 10pt, style: \"italic\", fill: {theme.MutedColor})[{spec.Block(desc)}]");
            }
            else
            {
                // Neutral-assignment code is excluded here because it already failed to produce
                // steps; the first other language with code is shown.
                var code = action.ActionSourceCode?.FirstOrDefault(x => x != null && !string.IsNullOrWhiteSpace(x.Code)
                    && !string.Equals(x.Language, SourceCode.NeutralAssignment, StringComparison.OrdinalIgnoreCase))?.Code;
                if (!string.IsNullOrWhiteSpace(code))
                {
                    body.AppendLine($"#v(8pt) {TW.Mono(theme, code.Trim(), 9.5, theme.InkColor)}");
                }
            }
        }
        foreach (string logic in LogicBlocks(spec, item, ReportingStrings.ComputedWhen))
        {
            body.AppendLine(logic);
        }
        // V7 themes put the name and the Computation label in a banner; other themes use a mono
        // name and a type chip.
        if (theme.IsV7)
        {
            return ItemBlockV7(theme, name.Length > 0 ? name : ReportingStrings.Unnamed, "", ReportingStrings.Computation, body.ToString());
        }
        string left = TW.Mono(theme, name.Length > 0 ? name : ReportingStrings.Unnamed, 12, theme.AccentColor, 600);
        return ItemBlock(theme, left, "", TypeChip(theme, ReportingStrings.Computation), body.ToString());
    }

    private static string OutputTypeLabel(ActionActivity? action)
    {
        // Only the first out parameter counts; NominalDomain reads as boolean here, whereas
        // DomainTypeLabel calls the same type a mark.
        ResponseDomain? output = action?.OutParameters?.FirstOrDefault()?.ValueRepresentation;
        return output switch
        {
            NumericDomain => ReportingStrings.DomainNumeric,
            TextDomain => ReportingStrings.DomainText,
            DateTimeDomain => ReportingStrings.DomainDate,
            CodeDomain => ReportingStrings.DomainCoded,
            NominalDomain => ReportingStrings.DomainBoolean,
            _ => ReportingStrings.DomainUnknown
        };
    }

    /// <summary>The neutral assignment, rendered one output per step, with its arguments.</summary>
    private static List<string> ComputationSteps(SpecContext spec, ActionActivity? action)
    {
        // Each statement of the first neutral-assignment source becomes "alias = Function(args)",
        // or just the call when ParameterAlias returns null; an output aliased TOTAL assigned by
        // Sum over Q1 and Q2 reads "TOTAL = Sum(Q1, Q2)".
        List<string> steps = [];
        SourceCode? code = action?.ActionSourceCode?.FirstOrDefault(x => x != null
            && string.Equals(x.Language, SourceCode.NeutralAssignment, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(x.Code));
        if (code == null)
        {
            return steps;
        }
        // Any exception while parsing or rendering the assignment is swallowed; steps added before
        // it stay in the list, and an empty list makes callers fall back to the description.
        try
        {
            NeutralAssignment? assignment = code.AsNeutralAssignment();
            if (assignment?.Statements == null)
            {
                return steps;
            }
            foreach (NeutralAssignmentStatement statement in assignment.Statements)
            {
                if (statement == null)
                {
                    continue;
                }
                string? output = spec.Structure.ParameterAlias(statement.Assigned);
                List<string> arguments = [];
                foreach (ParameterValue value in statement.ParameterValues)
                {
                    arguments.Add(ParameterValueText(spec, value));
                }
                string step = statement.FunctionName + "(" + string.Join(", ", arguments) + ")";
                steps.Add(output != null ? output + " = " + step : step);
            }
        }
        catch (Exception)
        {
            // Unreadable assignment text: fall back to the description.
        }
        return steps;
    }

    private static string ParameterValueText(SpecContext spec, ParameterValue? value)
    {
        // Precedence is string value, number, date as yyyy-MM-dd, time as HH:mm, then input and
        // output parameter aliases; an alias that cannot be resolved shows "?", and a value with
        // none of these set shows an empty argument.
        if (value == null)
        {
            return "";
        }
        if (!string.IsNullOrEmpty(value.Value))
        {
            return value.Value!;
        }
        if (value.NumericValue != null)
        {
            return RenderFormat.Number(value.NumericValue.Value);
        }
        if (value.DateValue != null)
        {
            return value.DateValue.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        if (value.TimeValue != null)
        {
            return value.TimeValue.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        if (value.InputParameter != null)
        {
            return spec.Structure.ParameterAlias(value.InputParameter) ?? "?";
        }
        if (value.OutputParameter != null)
        {
            return spec.Structure.ParameterAlias(value.OutputParameter) ?? "?";
        }
        return "";
    }

    private static string EditCheckBlock(SpecContext spec, SurveyItem item)
    {
        DocumentTheme theme = spec.Theme;
        ActionActivity action = item.Action!;
        string name = item.Activity.ItemName?.Best ?? "";
        SurveyStructure structure = spec.Structure;
        // Same rule as the web flow: only an explicit soft enforcement level, ignoring case, makes
        // a soft check.
        bool hard = !string.Equals(action.GetUserAttribute(ActionActivity.EditCheckEnforcementLevelKey)?.Value,
            ActionActivity.SoftEditCheckEnforcementLevel, StringComparison.OrdinalIgnoreCase);

        StringBuilder body = new StringBuilder();
        string prompt = structure.Text(action.EditCheckPrompt);
        if (!string.IsNullOrWhiteSpace(prompt))
        {
            // The prompt sits in typographic quotes under a MessageShown caption, italic, as the
            // respondent would see it.
            body.AppendLine($"{DomainCaption(theme, ReportingStrings.MessageShown)} #v(4pt) #text(size: 11pt, style: \"italic\")[“{spec.Block(prompt)}”]");
        }
        ConditionSentence? failure = ConditionPresenter.Describe(structure, action.ActionSourceCode, null, true);
        if (failure is not null)
        {
            // A source-code failure rule is set in mono; otherwise the sentence is escaped text;
            // neither carries a label or description.
            body.AppendLine(failure.IsSourceCode
                ? LogicBlockMono(theme, ReportingStrings.FailsWhen, failure.Text, null, null)
                : LogicBlock(theme, ReportingStrings.FailsWhen, TW.Escape(failure.Text), null, null));
        }
        foreach (string logic in LogicBlocks(spec, item, ReportingStrings.CheckedWhen))
        {
            body.AppendLine(logic);
        }
        if (theme.IsV7)
        {
            return ItemBlockV7(theme, name.Length > 0 ? name : ReportingStrings.Unnamed, "",
                hard ? ReportingStrings.ErrorCheck : ReportingStrings.SoftCheck, body.ToString());
        }
        string left = TW.Mono(theme, name.Length > 0 ? name : ReportingStrings.Unnamed, 12, theme.AccentColor, 600);
        // The severity chip replaces the type chip in the header: filled accent for a hard check,
        // outlined muted for a soft one.
        return ItemBlock(theme, left, "", SeverityChip(theme, hard), body.ToString());
    }

    private static string StatementBlock(SpecContext spec, SurveyItem item)
    {
        DocumentTheme theme = spec.Theme;
        StatementActivity statement = item.Statement!;
        string name = item.Activity.ItemName?.Best ?? "";
        string text = spec.Structure.Text(statement.StatementText) ?? "";
        // Notes return early as a dashed box with no logic; their header shows the raw item name,
        // even when it is empty.
        if (item.Kind == SurveyItemKind.Note)
        {
            // Internal notes never reach an interviewer; say so.
            return $"#block(breakable: false, below: 18pt, width: 100%, stroke: (paint: {theme.MutedColor}, thickness: 0.5pt, dash: \"dashed\"), radius: 4pt, inset: (x: 13pt, y: 10pt))[\n  #grid(columns: (1fr, auto), align: horizon,\n    [#text(font: \"{theme.MonoFont}\", size: 7.5pt, fill: {theme.MutedColor}, tracking: 1.2pt)[#upper[{TW.Escape(ReportingStrings.InternalNoteNotShown)}]]],\n    [{TW.Mono(theme, name, 8.5, theme.MutedColor)}])\n  #v(5pt)\n  #text(size: 10.5pt, style: \"italic\", fill: {theme.MutedColor})[{spec.Block(text)}]\n]";
        }
        StringBuilder body = new StringBuilder();
        body.AppendLine($"#text(size: 12pt)[{spec.Block(text)}]");
        // Statement logic uses the ShownWhen eyebrow rather than AskWhen.
        foreach (string logic in LogicBlocks(spec, item, ReportingStrings.ShownWhen))
        {
            body.AppendLine(logic);
        }
        if (theme.IsV7)
        {
            return ItemBlockV7(theme, name.Length > 0 ? name : ReportingStrings.Unnamed, "", ReportingStrings.Statement, body.ToString());
        }
        string left = TW.Mono(theme, name.Length > 0 ? name : ReportingStrings.Unnamed, 12, theme.AccentColor, 600);
        return ItemBlock(theme, left, "", TypeChip(theme, ReportingStrings.Statement), body.ToString());
    }

    private static void AppendOutputsAppendix(TextWriter output, SpecContext spec, string title, string runningId)
    {
        DocumentTheme theme = spec.Theme;
        string header = DocumentShell.RunningHeader(theme, runningId, string.Format(ReportingStrings.AppendixA0, ReportingStrings.OutputVariables));
        string footer = DocumentShell.RunningFooter(theme, title + " — " + ReportingStrings.SurveySpecification);
        output.WriteLine($"#page(header: {header}, footer: {footer})[");

        // The bookmark level is 1 for a standalone document and 2 inside an appendix, because
        // BookmarkShift is then 1.
        output.WriteLine(AppendixHeading(theme, ReportingStrings.AppendixA, ReportingStrings.OutputVariables,
            Math.Min(1 + spec.BookmarkShift, 6)));
        output.WriteLine("#text(size: 10.5pt)[" + TW.Escape(ReportingStrings.OutputsAppendixIntro) + "]");
        output.WriteLine("#v(14pt)");

        // The empty case still closes the page bracket before returning, so the output stays
        // balanced.
        if (spec.Outputs.Count == 0)
        {
            output.WriteLine($"#text(size: 11pt, style: \"italic\", fill: {theme.MutedColor})[{TW.Escape(ReportingStrings.NoOutputVariables)}]");
            output.WriteLine("]");
            output.WriteLine();
            return;
        }

        StringBuilder rows = new StringBuilder();
        // Header cells are uppercase muted mono captions built by one lambda so all five match.
        Func<string, string> headRow = caption => $"[#text(font: \"{theme.MonoFont}\", size: 9pt, fill: {theme.MutedColor})[#upper[{TW.Escape(caption)}]]]";
        rows.Append($"table.header({headRow(ReportingStrings.Name)}, {headRow(ReportingStrings.Source)}, {headRow(ReportingStrings.Rule)}, {headRow(ReportingStrings.Type)}, {headRow(ReportingStrings.Roster)}),\n");
        foreach (SpecOutputRow row in spec.Outputs)
        {
            string source = spec.Structure.Cite(row.SourceItem, true)!;
            // Citation and name use EscapeBreakable so long identifiers can wrap inside their
            // narrow cells.
            string sourceLine = $"#text(font: \"{theme.MonoFont}\", size: 9pt, fill: {theme.InkColor})[{TW.EscapeBreakable(source)}]";
            if (!string.IsNullOrWhiteSpace(row.Detail))
            {
                sourceLine += $" #linebreak() #text(size: 8.5pt, fill: {theme.MutedColor})[{TW.Escape(row.Detail)}]";
            }
            string roster = row.RosterItem != null ? spec.Structure.SectionTitle(row.RosterItem) : "—";
            rows.Append($"[#text(font: \"{theme.MonoFont}\", size: 9.5pt, fill: {theme.AccentColor}, weight: 600)[{TW.EscapeBreakable(row.Name)}]], ");
            rows.Append($"[{sourceLine}], ");
            rows.Append($"[#text(size: 9pt, fill: {theme.MutedColor})[{TW.Escape(row.Rule)}]], ");
            rows.Append($"[#text(size: 10pt)[{TW.Escape(row.TypeLabel)}]], ");
            rows.Append($"[#text(size: 9.5pt, fill: {theme.MutedColor})[{TW.Escape(roster)}]],\n");
        }
        // Five columns with relative widths for name, source and rule, and auto widths for type
        // and roster.
        output.WriteLine($"#block[\n  #set par(justify: false)\n  #set text(hyphenate: false)\n  #table(\n    columns: (1.1fr, 1fr, 1.4fr, auto, auto),\n    stroke: 0.5pt + {theme.RuleColor},\n    inset: (x: 10pt, y: 7pt),\n    align: (left + horizon, left + horizon, left + horizon, left + horizon, left + horizon),\n    {rows}\n  )\n]");
        output.WriteLine("]");
        output.WriteLine();
    }

    private static string AppendixHeading(DocumentTheme theme, string eyebrow, string heading,
        int bookmarkLevel = 1)
    {
        // The heading tag is always level 2 while the bookmark level is passed in, so the outline
        // and the heading tag can differ.
        return theme.IsV7
            ? $"#block(breakable: false, below: 12pt, width: 100%)[{TW.Eyebrow(theme, eyebrow)} #v(7pt) {TW.Bookmark(bookmarkLevel, heading)}{TW.Heading(2, TW.V7Banner(theme, heading, 17))}]"
            : $"#block(breakable: false, below: 12pt, width: 100%)[{TW.Eyebrow(theme, eyebrow)} #v(7pt) {TW.Bookmark(bookmarkLevel, heading)}{TW.Heading(2, "#text(size: 19pt, weight: 700)[" + TypstRichText.Inline(heading) + "]")} #v(5pt) #line(length: 100%, stroke: 1pt + {theme.RuleColor})]";
    }

    /// <summary>Depth-relative heading level, shifted when rendering an appendix.</summary>
    private static int HeadingLevel(SpecContext spec, SurveyItem item)
    {
        // Level is max(1, depth − scope depth + 1) plus BookmarkShift, capped at 6: an unscoped
        // top-level section at depth 0 gets 1, or 2 inside an appendix; under a scope at depth 1 a
        // child at depth 2 gets 2.
        int shift = spec.Scope == null ? 0 : spec.Scope.Depth;
        return Math.Min(Math.Max(1, item.Depth - shift + 1) + spec.BookmarkShift, 6);
    }

    private static int TagLevel(SpecContext spec, SurveyItem item)
    {
        // Removes the appendix shift and adds one, so heading tags sit one level below the
        // unshifted bookmark: depth 0 unscoped gives bookmark 1 and tag 2, still tag 2 inside an
        // appendix.
        return Math.Min(HeadingLevel(spec, item) - spec.BookmarkShift + 1, 6);
    }

    private static string ItemBlockV7(DocumentTheme t, string left, string middle, string right, string body)
    {
        // The banner title joins left and middle with a hyphen, or shows left alone when middle is
        // blank; right becomes an uppercase white label.
        string title = string.IsNullOrWhiteSpace(middle) ? left : left + " - " + middle;
        string content = "#grid(columns: (1fr, auto), column-gutter: 10pt, align: horizon, "
            + $"[#text(font: (\"{t.BodyFont}\", \"Libertinus Serif\"), size: 13pt, weight: 300, fill: white, kerning: false)[{TypstRichText.Inline(title)}]], "
            + "[#text(size: 8pt, fill: white, tracking: 0.8pt)[#upper[" + TW.Escape(right) + "]]])";
        // The block is breakable so long items may split across pages, with the body following the
        // banner.
        return $"#block(breakable: true, below: 20pt)[\n  #set par(spacing: 9.5pt)\n  {TW.V7BannerContent(t, content, 0)}\n  {body}\n]";
    }

    private static string ItemBlock(DocumentTheme t, string headerLeft, string headerMiddle,
        string headerRight, string body)
    {
        // Registry items are framed panels with a filled header bar; other themes use a header row
        // over a thin rule with the body beneath.
        if (t.IsRegistry)
        {
            // A registry item reads as a panel: header bar, then indented body.
            return $"#block(breakable: true, below: 14pt)[\n  #block(width: 100%, stroke: 0.5pt + {t.RuleColor}, radius: 8pt, clip: true, above: 0pt, below: 0pt)[\n    #block(fill: {t.SurfaceColor}, inset: (x: 14pt, y: 10pt), width: 100%, above: 0pt, below: 0pt)[\n      #grid(columns: (auto, 1fr, auto), column-gutter: 10pt, align: horizon,\n        [{headerLeft}], [{headerMiddle}], [{headerRight}])\n    ]\n    #block(inset: (x: 14pt, y: 12pt), width: 100%, above: 0pt, below: 0pt, stroke: (top: 0.5pt + {t.RuleColor}))[\n      {body}\n    ]\n  ]\n]";
        }
        return $"#block(breakable: true, below: 34pt)[\n  #set par(spacing: 9.5pt)\n  #grid(columns: (auto, 1fr, auto), column-gutter: 10pt, align: bottom,\n    [{headerLeft}], [{headerMiddle}], [{headerRight}])\n  #block(above: 5pt, below: 7pt)[#line(length: 100%, stroke: 0.5pt + {t.RuleColor})]\n  {body}\n]";
    }

    /// <summary>
    /// The gating conditions of an item as logic boxes, each set off by an
    /// accent rule, with its label above and its description beneath the
    /// expression.
    /// </summary>
    private static List<string> LogicBlocks(SpecContext spec, SurveyItem item, string eyebrow)
    {
        List<string> blocks = [];
        // Mirrors AppendLogicHtml: one box per described gating condition, source code in mono and
        // other sentences as content.
        foreach (ConditionRef reference in item.GatingConditions())
        {
            ConditionSentence? sentence = ConditionPresenter.Describe(spec.Structure, reference, true);
            if (sentence is null)
            {
                continue;
            }
            string? label = LogicLabel(spec.Structure, reference);
            string? description = LogicDescription(spec.Structure, reference, sentence, label);
            blocks.Add(sentence.IsSourceCode
                ? LogicBlockMono(spec.Theme, eyebrow, sentence.Text, label, description)
                : LogicBlock(spec.Theme, eyebrow, sentence.IsDescription ? spec.Block(sentence.Text) : TW.Escape(sentence.Text), label, description));
        }
        return blocks;
    }

    /// <summary>
    /// The condition reference's label on one line, shown above the
    /// expression; an unlabelled condition yields no logic label at all.
    /// </summary>
    private static string? LogicLabel(SurveyStructure structure, ConditionRef reference)
    {
        // Multi-line labels are flattened; a blank or missing label yields null, which suppresses
        // the label line.
        return LogicSingleLine(structure.TextAnyLanguage(reference.Label));
    }

    /// <summary>The condition's own human-readable description, or none.</summary>
    private static string? LogicDescription(SurveyStructure structure, ConditionRef reference, ConditionSentence sentence, string? label)
    {
        // No description is added when the sentence is already the description, or when the
        // reference has no condition.
        if (sentence.IsDescription || reference.Condition is null)
        {
            return null;
        }
        string? text = structure.TextAnyLanguage(reference.Condition.Description)?.Trim();
        // A description identical to the label, compared ordinally after trimming, is dropped so
        // the same text is not shown twice.
        if (text is null || string.Equals(text, label, StringComparison.Ordinal))
        {
            return null;
        }
        return text;
    }

    /// <summary>Label text is one line of a label cell; multi-line text is flattened to spaces.</summary>
    private static string? LogicSingleLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // "\r\n" is replaced first so a Windows line break becomes one space rather than two.
        return text.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
    }

    private static string LogicBlock(DocumentTheme t, string eyebrow, string sentenceContent, string? label, string? description)
    {
        // sentenceContent arrives already escaped or rendered, so it is placed without further
        // escaping.
        return $"#block(width: 100%, above: 10pt, below: 10pt, inset: (left: 10pt, top: 4pt, bottom: 4pt), stroke: (left: 2pt + {t.AccentColor}))[{LogicEyebrow(t, eyebrow)}{LogicLabelLine(label)} #text(size: 10.5pt)[{sentenceContent}]{LogicDescriptionLine(t, description)}]";
    }

    private static string LogicBlockMono(DocumentTheme t, string eyebrow, string code, string? label, string? description)
    {
        // The code is passed raw to TW.Mono, which handles the monospace rendering.
        return $"#block(width: 100%, above: 10pt, below: 10pt, inset: (left: 10pt, top: 4pt, bottom: 4pt), stroke: (left: 2pt + {t.AccentColor}))[{LogicEyebrow(t, eyebrow)}{LogicLabelLine(label)} {TW.Mono(t, code, 9.5, t.InkColor)}{LogicDescriptionLine(t, description)}]";
    }

    private static string LogicEyebrow(DocumentTheme t, string eyebrow)
    {
        // Eyebrows are uppercase, tracked accent mono text followed by a small gap.
        return $"#text(font: \"{t.MonoFont}\", size: 7.5pt, fill: {t.AccentColor}, tracking: 1.2pt)[#upper[{TW.Escape(eyebrow)}]] #v(3pt)";
    }

    private static string LogicLabelLine(string? label)
    {
        // A null label adds nothing, keeping the sentence directly under the eyebrow.
        return label is null ? "" : " #text(size: 10.5pt, weight: 600)[" + TypstRichText.Inline(label) + "] #v(2pt)";
    }

    private static string LogicDescriptionLine(DocumentTheme t, string? description)
    {
        // The description renders as rich text with theme-filled alias chips; no HTML flag is
        // passed, as this helper serves only the paged path.
        return description is null ? ""
               : $" #v(2pt) #text(size: 9.5pt, style: \"italic\", fill: {t.MutedColor})[{TypstRichText.Block(description, alias => TypstInlineText.FillChip(t, alias))}]";
    }

    private static string MetaRow(DocumentTheme t, string text)
    {
        // Meta rows are single muted mono lines used for non-coded domains and the computation
        // output type.
        return $"#text(font: \"{t.MonoFont}\", size: 9.5pt, fill: {t.MutedColor})[{TW.Escape(text)}]";
    }

    private static string DomainCaption(DocumentTheme t, string text)
    {
        // Domain captions are small uppercase muted mono headings placed above tables and lists.
        return $"#text(font: \"{t.MonoFont}\", size: 9pt, fill: {t.MutedColor})[#upper[{TW.Escape(text)}]]";
    }

    private static string TypeChip(DocumentTheme t, string text)
    {
        // Registry chips are filled ink boxes with white text; other themes use tracked uppercase
        // muted text with no box.
        if (t.IsRegistry)
        {
            return $"#box(fill: {t.InkColor}, inset: (x: 8pt, y: 3pt), radius: 4pt)[#text(font: \"{t.MonoFont}\", size: 9pt, fill: white)[{TW.Escape(text)}]]";
        }
        return $"#text(font: \"{t.MonoFont}\", size: 8.5pt, fill: {t.MutedColor}, tracking: 0.8pt)[#upper[{TW.Escape(text)}]]";
    }

    private static string SeverityChip(DocumentTheme t, bool isHard)
    {
        // Hard checks get an accent-filled box with paper-coloured text; soft checks get a muted
        // outline.
        return isHard
            ? $"#box(fill: {t.AccentColor}, inset: (x: 8pt, y: 3pt), radius: 3pt)[#text(font: \"{t.MonoFont}\", size: 8.5pt, fill: {t.PaperColor}, tracking: 0.8pt)[#upper[Error check]]]"
            : $"#box(stroke: 1pt + {t.MutedColor}, inset: (x: 8pt, y: 3pt), radius: 3pt)[#text(font: \"{t.MonoFont}\", size: 8.5pt, fill: {t.MutedColor}, tracking: 0.8pt)[#upper[Soft check]]]";
    }

    private static string BehaviorChip(DocumentTheme t, string text)
    {
        if (t.IsRegistry)
        {
            // Registry chips use the theme's track and accent colours; the other branch uses fixed
            // RGB values from TW.Rgb rather than theme colours.
            return $"#box(fill: {t.TrackColor}, inset: (x: 7pt, y: 3pt), radius: 3pt)[#text(font: \"{t.MonoFont}\", size: 8pt, fill: {t.AccentColor}, tracking: 0.6pt)[#upper[{TW.Escape(text)}]]]";
        }
        return $"#box(stroke: 0.5pt + {TW.Rgb("D6CCBC")}, inset: (x: 7pt, y: 3.5pt), radius: 8pt)[#text(font: \"{t.MonoFont}\", size: 8pt, fill: {TW.Rgb("6B6256")}, tracking: 0.6pt)[#upper[{TW.Escape(text)}]]]";
    }

    private static string FlagChip(DocumentTheme t, string text)
    {
        // Flag chips are the smallest outlined boxes, used beside choice rows for the missing and
        // open flags.
        return $"#box(stroke: 0.5pt + {t.MutedColor}, inset: (x: 4pt, y: 2pt), radius: 2pt)[#text(font: \"{t.MonoFont}\", size: 7pt, fill: {t.MutedColor}, tracking: 0.5pt)[{TW.Escape(text)}]]";
    }

    private static string StatTiles(DocumentTheme t, IReadOnlyList<(string Value, string Label)> tiles)
    {
        // One auto column per tile, so four tiles give "auto, auto, auto, auto".
        string columns = string.Join(", ", Enumerable.Repeat("auto", tiles.Count));
        // Registry tiles are white bordered panels 14pt apart; other themes use unframed centred
        // figures 44pt apart.
        if (t.IsRegistry)
        {
            StringBuilder panels = new StringBuilder();
            foreach ((string value, string label) in tiles)
            {
                panels.Append($"[#box(fill: white, stroke: 0.5pt + {t.RuleColor}, radius: 6pt, inset: (x: 20pt, y: 16pt))[#align(center)[{TW.Mono(t, value, 26, t.InkColor, 500)} #v(4pt) #text(size: 10pt, fill: {t.MutedColor})[#upper[{TypstRichText.Inline(label)}]]]]], ");
            }
            return $"#grid(columns: ({columns}), column-gutter: 14pt, {panels})";
        }
        StringBuilder cells = new StringBuilder();
        foreach ((string value, string label) in tiles)
        {
            cells.Append($"[#align(center)[{TW.Mono(t, value, 30, t.InkColor)} #v(4pt) #text(font: \"{t.MonoFont}\", size: 10pt, fill: {t.MutedColor})[#upper[{TypstRichText.Inline(label)}]]]], ");
        }
        return $"#grid(columns: ({columns}), column-gutter: 44pt, {cells})";
    }

    internal static string QuestionTypeLabel(SurveyItem item)
    {
        // Grids are labelled first by grid type; otherwise the label follows the primary domain.
        if (item.Grid != null)
        {
            return item.Grid.QuestionGridType == QuestionGridType.ChoiceGrid
                ? ReportingStrings.ChoiceGrid : ReportingStrings.QuestionGrid;
        }
        ResponseDomain? domain = PrimaryDomain(item.Question);
        // Single select reads as multiple choice and any other code type as the multi-select
        // variant; category, nominal, ranking, distribution and a null domain fall to the generic
        // question label.
        return domain switch
        {
            CodeDomain code => code.MultipleChoiceType == MultipleChoiceType.SelectOne
                ? ReportingStrings.MultipleChoice : ReportingStrings.MultipleChoiceMulti,
            NumericDomain => ReportingStrings.NumericEntry,
            DateTimeDomain => ReportingStrings.Date,
            TextDomain => ReportingStrings.TextEntry,
            ScaleDomain => ReportingStrings.Scale,
            _ => ReportingStrings.Question
        };
    }

    internal static ResponseDomain? PrimaryDomain(Question? question)
    {
        if (question == null)
        {
            return null;
        }
        // The first domain that is non-null, not NoDataByDefinition, not ResponseText and attached
        // to no codes is the primary one; null when none qualifies.
        return question.ResponseDomains.FirstOrDefault(domain => domain != null
            && domain is not NoDataByDefinition && domain is not ResponseText && !domain.AttachedToCodes.Any());
    }

    internal static MultilingualString? QuestionTextOf(SurveyItem item)
    {
        // Question text is preferred; a grid's text is used only when the item has no question
        // text.
        return item.Question?.QuestionText ?? item.Grid?.QuestionText;
    }

    internal static MultilingualString? InstructionsOf(SurveyItem item)
    {
        // Question instructions are used only when present with at least one entry; otherwise the
        // grid's instructions, which may be null.
        MultilingualString? instructions = item.Question?.InterviewerInstructions;
        if (instructions != null && instructions.Count > 0)
        {
            return instructions;
        }
        return item.Grid?.InterviewerInstructions;
    }

    private static string ParentPath(SpecContext spec, SurveyItem item)
    {
        List<string> titles = [];
        // Walks up to the root or stops at the scope, so the scope itself and anything above it
        // are left out; Insert(0) puts the outermost ancestor first, for example "Part A ›
        // Household".
        for (SurveyItem? parent = item.Parent; parent != null && parent != spec.Scope; parent = parent.Parent)
        {
            titles.Insert(0, spec.Structure.SectionTitle(parent));
        }
        return string.Join(" › ", titles);
    }

    internal static string LanguageDisplay(string code)
    {
        try
        {
            // The display name follows the current UI culture, so "fr" may read "French (FR)";
            // unknown codes whose display name starts with "Unknown" and codes that throw
            // CultureNotFoundException fall back to the code in uppercase.
            CultureInfo culture = CultureInfo.GetCultureInfo(code);
            if (!string.IsNullOrWhiteSpace(culture.DisplayName) && !culture.DisplayName.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase))
            {
                return culture.DisplayName + " (" + code.ToUpperInvariant() + ")";
            }
        }
        catch (CultureNotFoundException)
        {
        }
        return code.ToUpperInvariant();
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns the first non-blank value, or an empty string when all are blank or null.
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
    }

    /// <summary>
    /// Shared state built once in CreateSpec and passed to every helper; BookmarkShift is the only
    /// member changed afterwards, by AppendAppendix before any rendering.
    /// </summary>
    private sealed class SpecContext
    {
        public SurveyStructure Structure { get; set; } = null!;
        public DocumentTheme Theme { get; set; } = null!;
        public SurveyItem? Scope { get; set; }
        public List<SurveyItem> Items { get; set; } = null!;
        public List<SpecOutputRow> Outputs { get; set; } = null!;
        public int BookmarkShift { get; set; }
        public bool IsHtml { get; set; }

        public string Block(string? text)
        {
            // IsHtml is passed through so the same rich text renders for the target, with alias
            // chips filled in theme colours.
            return TypstRichText.Block(text, alias => TypstInlineText.FillChip(Theme, alias), IsHtml);
        }

        public string Inline(string? text)
        {
            return TypstRichText.Inline(text, alias => TypstInlineText.FillChip(Theme, alias), IsHtml);
        }

        /// <summary>
        /// Uses the category label in any language as rich inline text, or the escaped code value
        /// when no label exists, so an unlabelled value "99" shows as "99".
        /// </summary>
        public string ChoiceLabel(Code choice)
        {
            string? label = Structure.TextAnyLanguage(choice.Category?.Label);
            return !string.IsNullOrWhiteSpace(label) ? Inline(label) : TW.Escape(choice.Value ?? "");
        }
    }
}
