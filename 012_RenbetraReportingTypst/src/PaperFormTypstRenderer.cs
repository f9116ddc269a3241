/*
 * Turns a survey instrument into Typst markup for a printable paper questionnaire: a cover page
 * with title, introduction and a how-to panel, followed by pages with running headers that hold
 * the sections, rosters, questions and statements. Write builds a SurveyStructure for the
 * requested languages and wraps it with the theme in a FormContext, which every helper receives.
 * It then emits the preamble, the cover and the form pages, in that order. AppendChildren walks
 * the item tree recursively: sections and rosters recurse into their children, and each question
 * picks a response area from its grid or its primary domain. Most helpers return Typst strings,
 * and the Append methods write those strings to the TextWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Renbetra.Reporting.Typst.Structure;
using Renbetra.Reporting.Typst.Themes;

namespace Renbetra.Reporting.Typst;

/// <summary>
/// Stateless: every member is static, and per-call data travels in a FormContext built inside
/// Write.
/// </summary>
public static class PaperFormTypstRenderer
{
    /// <summary>
    /// Convenience over Write that buffers the whole document in a StringWriter and returns it as
    /// one string.
    /// </summary>
    public static string Build(
        Instrument instrument,
        IReadOnlyList<string> languages,
        DocumentTheme theme,
        TypstExportOptions options)
    {
        var output = new StringWriter();
        Write(output, instrument, languages, theme, options);
        return output.ToString();
    }

    public static void Write(
        TextWriter output,
        Instrument instrument,
        IReadOnlyList<string> languages,
        DocumentTheme theme,
        TypstExportOptions options)
    {
        // The structure resolves texts for the requested languages, with options.Language passed
        // alongside; every later text lookup goes through it.
        var structure = SurveyStructure.Build(instrument, languages, options.Language);
        var form = new FormContext { Structure = structure, Theme = theme };
        // The title falls back from label to item name to the generic questionnaire string;
        // FirstNonEmpty also skips values that are only whitespace.
        var title = FirstNonEmpty(
            structure.TextAnyLanguage(instrument.Label),
            structure.TextAnyLanguage(instrument.ItemName),
            ReportingStrings.Questionnaire);
        var introduction = structure.TextAnyLanguage(instrument.Description) ?? "";
        // The running header needs plain text, so markup is stripped before RenderFormat.Truncate
        // limits it to 48.
        var runningId = RenderFormat.Truncate(TypstRichText.Plain(title), 48);

        // The preamble must come before any #page, because the cover and form pages follow it in
        // the same stream.
        DocumentShell.Preamble(output, theme, options, title);
        AppendCover(output, form, options, title, introduction);
        AppendFormPages(output, form, title, runningId);
    }

    private static void AppendCover(
        TextWriter output, FormContext form, TypstExportOptions options,
        string title, string introduction)
    {
        var theme = form.Theme;
        // DateTime.Now is local time, so two runs on different days produce different footers.
        var footer = DocumentShell.StaticFooter(theme,
            ReportingStrings.Questionnaire, RenderFormat.GeneratedOn(DateTime.Now));

        // Opens the cover page; the bracket stays open until the closing "]" written at the end of
        // this method.
        output.WriteLine($"#page(footer: {footer})[");
        output.WriteLine(DocumentShell.Masthead(
            theme, options, ReportingStrings.Questionnaire));

        output.WriteLine("#v(52pt)");
        // Titles may carry markup, so the size follows the plain-text length.
        var plainTitle = TypstRichText.Plain(title);
        // Example: a 20-character plain title gets 38pt, a 30-character title 31pt, and a
        // 60-character title 24pt; the boundaries are strict, so exactly 28 characters still gets
        // 38pt.
        int titleSize = plainTitle.Length > 48 ? 24 : plainTitle.Length > 28 ? 31 : 38;
        output.WriteLine("#align(center)[");
        // Justification and hyphenation are switched off inside the block so a long title wraps
        // between whole words in the centred 90% column.
        output.WriteLine("  #block(width: 90%)[#set par(justify: false); #set text(hyphenate: false); #align(center)[" +
            TypstWriter.Heading(1, $"#text(size: {titleSize}pt, weight: 700)[{TypstRichText.Inline(title, null, false, true)}]") + "]]");
        output.WriteLine("  #v(14pt)");

        // The registry theme shows the thank-you line upright with no accent rule; other themes
        // italicise it and add a short rule.
        if (theme.IsRegistry)
        {
            // Registry register: no rule under the title.
            output.WriteLine($"  #text(size: 14pt, fill: {theme.MutedColor})[{TypstWriter.Escape(ReportingStrings.CoverThankYou)}]");
        }
        else
        {
            output.WriteLine($"  #text(size: 15pt, fill: {theme.MutedColor}, style: \"italic\")[{TypstWriter.Escape(ReportingStrings.CoverThankYou)}]");
            // Short accent rule balancing the masthead's.
            output.WriteLine("  #v(18pt) #line(length: 64pt, stroke: 2pt + " + theme.AccentColor + ")");
        }
        // Closes the centred align block opened before the title.
        output.WriteLine("]");

        output.WriteLine("#v(30pt)");
        if (!string.IsNullOrWhiteSpace(introduction))
        {
            // The callback ignores its argument and renders each fill-in blank with the theme's
            // blank markup.
            var rendered = TypstRichText.Render(introduction, RichTextMode.Block,
                _ => TypstInlineText.FillBlank(theme));
            // A block Description (a list or table) would not survive a centred
            // column — keep the common plain-text case centred.
            var introAlign = rendered.HasBlocks ? "left" : "center";
            output.WriteLine($"#align(center)[#block(width: 86%)[#align({introAlign})[#text(size: 11pt)[{rendered.Content}]]]]");
            output.WriteLine("#v(24pt)");
        }

        // How-to panel.
        output.WriteLine("#align(center)[#block(width: 86%)[" + HowToPanel(theme) + "]]");
        // Closes the cover #page; the blank line separates it from the form page that follows.
        output.WriteLine("]");
        output.WriteLine();
    }

    /// <summary>
    /// Builds the boxed instruction panel: a level-2 heading followed by five lines stacked 8pt
    /// apart.
    /// </summary>
    private static string HowToPanel(DocumentTheme t)
    {
        // Three of the strings carry a {0} placeholder; string.Format runs after Escape, so the
        // inserted markup (marked tick box, accent star, emphasised phrase) is not escaped.
        var lines = new List<string>
        {
            $"#text(size: 10.5pt)[{TypstWriter.Escape(ReportingStrings.HowToUsePen)}]",
            $"#text(size: 10.5pt)[{string.Format(TypstWriter.Escape(ReportingStrings.HowToMarkBoxes0), MarkedTickBox(t))}]",
            $"#text(size: 10.5pt)[{TypstWriter.Escape(ReportingStrings.HowToWriteClearly)}]",
            $"#text(size: 10.5pt)[{string.Format(TypstWriter.Escape(ReportingStrings.HowToRequired0), $"#text(fill: {t.AccentColor}, weight: 700)[\\*]")}]",
            $"#text(size: 10.5pt)[{string.Format(TypstWriter.Escape(ReportingStrings.HowToAnswerOnlyIf0), $"#emph[{TypstWriter.Escape(ReportingStrings.AnswerOnlyIf)}]")}]",
        };
        var body = new StringBuilder();
        body.Append(TypstWriter.Heading(2, TypstWriter.SectionLabel(t, ReportingStrings.HowToCompleteThisForm)));
        body.Append(" #v(2pt) #stack(spacing: 8pt, ");
        // Each line becomes a bracketed content argument of #stack, joined with commas.
        body.Append(string.Join(", ", lines.Select(line => "[" + line + "]")));
        body.Append(')');
        // The registry theme uses a rounded filled surface; other themes use a thin rule border.
        if (t.IsRegistry)
            return $"#block(width: 100%, fill: {t.SurfaceColor}, radius: 8pt, inset: (x: 20pt, y: 16pt))[#align(left)[{body}]]";
        return $"#block(width: 100%, stroke: 0.5pt + {t.RuleColor}, inset: (x: 20pt, y: 16pt))[#align(left)[{body}]]";
    }

    private static void AppendFormPages(
        TextWriter output, FormContext form, string title, string runningId)
    {
        var theme = form.Theme;
        var header = DocumentShell.RunningHeader(theme, runningId,
            ReportingStrings.Questionnaire);
        var footer = DocumentShell.RunningFooter(theme, title);

        // A single #page wraps all form content, so Typst breaks it across pages and repeats the
        // header and footer on each page.
        output.WriteLine($"#page(header: {header}, footer: {footer})[");
        AppendChildren(output, form, form.Structure.Root.Children);
        output.WriteLine("]");
        output.WriteLine();
    }

    /// <summary>
    /// Recursive walk in document order. Sections recurse here directly, while rosters recurse
    /// inside RosterGroup. Kinds not handled by the switch produce no output.
    /// </summary>
    private static void AppendChildren(
        TextWriter output, FormContext form, List<SurveyItem> children)
    {
        foreach (var child in children)
        {
            switch (child.Kind)
            {
                case SurveyItemKind.Section:
                    output.WriteLine(SectionHeading(form, child));
                    AppendChildren(output, form, child.Children);
                    break;
                case SurveyItemKind.Roster:
                    output.WriteLine(RosterGroup(form, child));
                    break;
                case SurveyItemKind.Question:
                    output.WriteLine(QuestionBlock(form, child));
                    break;
                case SurveyItemKind.Statement:
                    output.WriteLine(StatementBlock(form, child));
                    break;
            }
        }
    }

    /// <summary>
    /// The heading, rule, description and condition sit in an unbreakable block, so they are never
    /// split across a page break.
    /// </summary>
    private static string SectionHeading(FormContext form, SurveyItem section)
    {
        var t = form.Theme;
        var title = form.Structure.SectionTitle(section);
        var description = form.Structure.TextAnyLanguage(section.Activity?.Description);
        var condition = form.ConditionLine(section, ReportingStrings.AnswerThisSectionOnlyIf);

        var sb = new StringBuilder();
        sb.AppendLine("#block(breakable: false, above: 24pt, below: 14pt, width: 100%)[");
        // Example: at depth 0 the bookmark is level 1 and the visible heading level 2; at depth 1
        // they are 2 and 3.
        sb.AppendLine($"  {TypstWriter.Bookmark(HeadingLevel(section), title)}" + TypstWriter.Heading(HeadingLevel(section) + 1, "#text(size: 16pt, weight: 700)[" + TypstRichText.Inline(title) + "]"));
        sb.AppendLine($"  #v(4pt) #line(length: 100%, stroke: 0.5pt + {t.RuleColor})");
        // The description and condition lines are added only when present. ConditionLine returns
        // null when no gating condition yields a usable sentence.
        if (!string.IsNullOrWhiteSpace(description))
            sb.AppendLine($"  #v(6pt) #text(size: 10.5pt)[{form.Block(description)}]");
        if (condition != null)
            sb.AppendLine($"  #v(4pt) #text(size: 10.5pt, style: \"italic\")[{condition}]");
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Draws a roster as a bordered, breakable box with a heading, optional description and
    /// condition, the iteration instruction, a copy-page hint, and then its child items.
    /// </summary>
    private static string RosterGroup(FormContext form, SurveyItem roster)
    {
        var t = form.Theme;
        var title = form.Structure.SectionTitle(roster);
        var description = form.Structure.TextAnyLanguage(roster.Activity?.Description);
        var condition = form.ConditionLine(roster, ReportingStrings.AnswerThisGroupOnlyIf);
        // The instruction is always printed; when the activity is not a loop it falls back to the
        // generic once-per-entry text.
        var instruction = RosterInstruction(form, roster);

        var sb = new StringBuilder();
        sb.AppendLine($"{TypstWriter.Bookmark(HeadingLevel(roster), title)}" + TypstWriter.Heading(HeadingLevel(roster) + 1, "#text(size: 13.5pt, weight: 700)[" + TypstRichText.Inline(title) + "]"));
        if (!string.IsNullOrWhiteSpace(description))
            sb.AppendLine($"#v(3pt) #text(size: 10.5pt)[{form.Block(description)}]");
        if (condition != null)
            sb.AppendLine($"#v(3pt) #text(size: 10pt, style: \"italic\")[{condition}]");
        sb.AppendLine($"#v(4pt) #text(size: 10pt, style: \"italic\")[{form.Block(instruction)}]");
        sb.AppendLine($"#v(2pt) #text(size: 9.5pt, style: \"italic\", fill: {t.MutedColor})[{TypstWriter.Escape(ReportingStrings.CopyPageForMoreEntries)}]");
        sb.AppendLine("#v(12pt)");

        // Children are rendered into a separate writer so their markup can be placed inside the
        // box's content brackets rather than after it.
        var body = new StringWriter();
        AppendChildren(body, form, roster.Children);
        sb.Append(body);

        // Only the registry theme rounds the roster box's corners.
        var radius = t.IsRegistry ? "8pt" : "0pt";
        return $"#block(width: 100%, breakable: true, above: 18pt, below: 20pt, stroke: 0.5pt + {t.RuleColor}, radius: {radius}, inset: (x: 16pt, y: 14pt))[{sb}]";
    }

    /// <summary>
    /// Chooses the roster instruction from the loop settings. A fixed count of 1 gives "once" and
    /// another fixed count gives "N times". A dynamic count cites its driver question and may add
    /// "(up to N)". Any other loop gives per-entry wording, with a maximum when one is set.
    /// </summary>
    private static string RosterInstruction(FormContext form, SurveyItem roster)
    {
        if (roster.Activity is CustomLoopActivity loop)
        {
            // A Fixed loop with no FixedIterationCount falls through to the maximum and per-entry
            // checks below.
            if (loop.IterationCountType == IterationCountType.Fixed && loop.FixedIterationCount is { } fixedN)
            {
                return fixedN == 1
                    ? ReportingStrings.AnswerGroupOnce
                    : string.Format(ReportingStrings.AnswerGroup0Times, RenderFormat.Count(fixedN));
            }
            if (loop.IterationCountType == IterationCountType.Dynamic)
            {
                var driver = loop.GetDynamicIterationCountParameter();
                // The driver is cited only when it resolves to a question; a missing parameter or
                // any other item kind gets the generic "the earlier question" wording.
                var source = driver != null ? form.Structure.ResolveSourceItem(driver.Identifier) : null;
                var sourceText = source != null && source.Kind == SurveyItemKind.Question
                    ? form.Structure.Cite(source, false)
                    : ReportingStrings.TheEarlierQuestion;
                // Example: with a maximum of 5 the result reads as the once-per-answer sentence,
                // then " (up to 5)", then a final period.
                var base1 = string.Format(ReportingStrings.AnswerGroupOncePerAnswerTo0, sourceText);
                if (loop.MaximumIterationsAllowed is { } max)
                    base1 += " (" + string.Format(ReportingStrings.UpTo0, RenderFormat.Count(max)) + ")";
                return base1 + ".";
            }
            if (loop.MaximumIterationsAllowed is { } upTo)
                return string.Format(ReportingStrings.AnswerGroupOncePerEntryUpTo0, RenderFormat.Count(upTo));
            return ReportingStrings.AnswerGroupOncePerEntry;
        }
        return ReportingStrings.AnswerGroupOncePerEntry;
    }

    /// <summary>
    /// Lays out one question as a two-column grid: the number and required star in an auto-width
    /// gutter, and the text, instructions, condition and response area beside it.
    /// </summary>
    private static string QuestionBlock(FormContext form, SurveyItem item)
    {
        var t = form.Theme;
        // A question without a number still prints the trailing period in the gutter.
        var number = item.Number ?? "";
        // A question counts as required unless the AllowEmpty flag resolves to true for its
        // activity; required questions get the accent star after the number.
        var required = !form.Structure.ResolveFlag(item.Activity, "AllowEmpty");

        var sb = new StringBuilder();
        // Question text: numbering sits in a left gutter so wrapped lines stay aligned.
        var questionText = form.Structure.Text(SurveySpecificationTypstRenderer.QuestionTextOf(item));
        sb.AppendLine($"#text(size: 11.5pt, weight: 600)[{form.Block(questionText)}]");

        var instructions = form.Structure.Text(SurveySpecificationTypstRenderer.InstructionsOf(item));
        if (!string.IsNullOrWhiteSpace(instructions))
            sb.AppendLine($"#v(3pt) #text(size: 9.5pt, style: \"italic\", fill: {t.MutedColor})[{form.Block(instructions)}]");

        var condition = form.ConditionLine(item, ReportingStrings.AnswerOnlyIf);
        if (condition != null)
            sb.AppendLine($"#v(3pt) #text(size: 10pt, style: \"italic\")[{condition}]");

        // Fixed space between the question text block and the response area.
        sb.AppendLine("#v(9pt)");
        sb.AppendLine(ResponseArea(form, item));

        var star = required ? $"#text(fill: {t.AccentColor}, weight: 700)[ \\*]" : "";
        // The verbatim string keeps its line breaks inside the Typst block; the gutter cell
        // escapes the number before the star markup is appended.
        return $@"#block(breakable: true, below: 20pt, width: 100%)[
  #grid(columns: (auto, 1fr), column-gutter: 9pt, align: top,
    [#text(size: 11.5pt, weight: 700)[{TypstWriter.Escape(number)}.{star}]],
    [{sb}])
]";
    }

    /// <summary>
    /// Picks a response area. Grids use a tick-box table or a write-in table, and other questions
    /// use their primary domain. Don't-know and refused lines are appended unless the choice list
    /// already drew them.
    /// </summary>
    private static string ResponseArea(FormContext form, SurveyItem item)
    {
        var t = form.Theme;
        // The AllowDK and AllowRF flags add the "Don't know" and "Prefer not to answer" options.
        var allowDontKnow = form.Structure.ResolveFlag(item.Activity, "AllowDK");
        var allowRefused = form.Structure.ResolveFlag(item.Activity, "AllowRF");

        string area;
        bool sentinelsRendered = false;

        // A grid takes precedence over the question's own domain.
        if (item.Grid is { } grid)
        {
            area = grid.QuestionGridType == QuestionGridType.ChoiceGrid
                ? ChoiceGridArea(form, item, grid)
                : QuestionGridArea(form, item, grid);
        }
        else
        {
            var domain = SurveySpecificationTypstRenderer.PrimaryDomain(item.Question);
            switch (domain)
            {
                case CodeDomain code:
                    area = ChoiceArea(form, item, code,
                        code.MultipleChoiceType != MultipleChoiceType.SelectOne,
                        allowDontKnow, allowRefused);
                    // ChoiceArea adds the don't-know and refused rows to its own list, so the flag
                    // stops them from being drawn a second time below.
                    sentinelsRendered = true;
                    break;
                case NumericDomain numeric:
                    area = NumericArea(t, numeric);
                    break;
                case ScaleDomain scale:
                    area = ScaleArea(t, scale);
                    break;
                case DateTimeDomain dateTime:
                    // A missing DateTime type or "Date" gets the date box; any other type is
                    // written by hand on text lines.
                    area = dateTime.DateTimeType?.Value is null or "Date"
                        ? DateArea(t)
                        : TextArea(t, item.Question);
                    break;
                default:
                    area = TextArea(t, item.Question);
                    break;
            }
        }

        // "Don't know" / "Prefer not to answer" as ticklines under the response
        // area, unless the choice list already carries them.
        if (!sentinelsRendered && (allowDontKnow || allowRefused))
        {
            // Each sentinel becomes a bracketed argument of a #stack, drawn with a muted tick box.
            var sentinels = new List<string>();
            if (allowDontKnow) sentinels.Add("[" + SentinelLine(t, ReportingStrings.DontKnow) + "]");
            if (allowRefused) sentinels.Add("[" + SentinelLine(t, ReportingStrings.PreferNotToAnswer) + "]");
            area += " #v(7pt) #stack(spacing: 7pt, " + string.Join(", ", sentinels) + ")";
        }
        return area;
    }

    /// <summary>
    /// Lists each choice as a tick box plus label. Codes marked for open text get a write-in line
    /// that fills the rest of the row. Don't-know and refused rows are appended after the real
    /// choices.
    /// </summary>
    private static string ChoiceArea(
        FormContext form, SurveyItem item, CodeDomain codeDomain,
        bool multi, bool allowDontKnow, bool allowRefused)
    {
        var t = form.Theme;
        // Null entries in the label list are skipped in the loop below rather than removed here.
        var choices = codeDomain.GetLabelsAsCodes().ToList();
        var openCodes = SurveySpecificationTypstRenderer.OpenTextCodes(item.Question);
        var sentinels = new List<string>();
        foreach (var choice in choices)
        {
            if (choice == null) continue;
            var label = form.ChoiceLabel(choice);
            // The write-in rule sits in a 1fr box, so it stretches from the label to the right
            // edge of the column.
            var write = openCodes.Contains(choice.Identifier)
                ? " #h(6pt) #box(width: 1fr, baseline: 15%)[#line(length: 100%, stroke: 0.6pt + " + t.InkColor + ")]"
                : "";
            sentinels.Add($"[#grid(columns: (auto, 1fr), column-gutter: 8pt, align: top, [{TickBox(t)}], [#text(size: 10.5pt)[{label}]{write}])]");
        }
        if (allowDontKnow) sentinels.Add("[" + SentinelLine(t, ReportingStrings.DontKnow) + "]");
        if (allowRefused) sentinels.Add("[" + SentinelLine(t, ReportingStrings.PreferNotToAnswer) + "]");
        // With no choices and no sentinel rows there is nothing to tick, so the question falls
        // back to writing lines.
        if (sentinels.Count == 0) return TextArea(t, item.Question);

        // Multi-select lists get an italic "mark all that apply" note above the stack;
        // single-select lists get none.
        var prefix = multi
            ? $"#text(size: 9.5pt, style: \"italic\", fill: {t.MutedColor})[{TypstWriter.Escape(ReportingStrings.MarkAllThatApply)}] #v(7pt) "
            : "";
        return prefix + "#stack(spacing: 8pt, " + string.Join(", ", sentinels) + ")";
    }

    /// <summary>
    /// Draws an answer box with a hint describing the number expected, built from the bounds and
    /// the decimal settings.
    /// </summary>
    private static string NumericArea(DocumentTheme t, NumericDomain domain)
    {
        var low = domain.Low;
        var high = domain.High;
        var decimals = domain.DecimalPositions;
        // Example: DecimalPositions 0, or no DecimalPositions with IsDecimal false, gives the
        // whole-number wording. DecimalPositions 2 gives the plain number wording plus "up to 2
        // decimal places".
        var kind = decimals == 0 || (!decimals.HasValue && !domain.IsDecimal)
            ? ReportingStrings.AWholeNumber
            : ReportingStrings.ANumber;
        string hint;
        // The hint matches whichever bounds exist: between low and high, at least low, up to high,
        // or no range at all.
        if (low.HasValue && high.HasValue)
            hint = string.Format(ReportingStrings.Enter0Between1And2, kind,
                RenderFormat.Number(low.Value), RenderFormat.Number(high.Value));
        else if (low.HasValue)
            hint = string.Format(ReportingStrings.Enter0OfAtLeast1, kind, RenderFormat.Number(low.Value));
        else if (high.HasValue)
            hint = string.Format(ReportingStrings.Enter0UpTo1, kind, RenderFormat.Number(high.Value));
        else
            hint = string.Format(ReportingStrings.Enter0, kind);
        // A null DecimalPositions fails the "> 0" pattern, so no decimal note is added.
        if (decimals is > 0)
            hint += " " + (decimals == 1
                ? ReportingStrings.UpTo1DecimalPlace
                : string.Format(ReportingStrings.UpTo0DecimalPlaces, decimals));
        // The hint is escaped once here, after every part of it has been assembled.
        return $"#grid(columns: (auto, 1fr), column-gutter: 10pt, align: horizon, [#box(width: 110pt, height: 20pt, stroke: 0.7pt + {t.InkColor}, radius: 2pt)], [#text(size: 9.5pt, style: \"italic\", fill: {t.MutedColor})[{TypstWriter.Escape(hint)}]])";
    }

    private static string ScaleArea(DocumentTheme t, ScaleDomain domain)
    {
        // A range is stated only when both bounds exist; otherwise the generic scale wording is
        // used.
        string hint = domain.Low is { } low && domain.High is { } high
            ? string.Format(ReportingStrings.EnterNumberBetween0And1, RenderFormat.Number(low), RenderFormat.Number(high))
            : ReportingStrings.EnterNumberOnScale;
        return $"#grid(columns: (auto, 1fr), column-gutter: 10pt, align: horizon, [#box(width: 110pt, height: 20pt, stroke: 0.7pt + {t.InkColor}, radius: 2pt)], [#text(size: 9.5pt, style: \"italic\", fill: {t.MutedColor})[{TypstWriter.Escape(hint)}]])";
    }

    /// <summary>
    /// An empty box beside a monospaced date pattern that shows the expected order of year, month
    /// and day.
    /// </summary>
    private static string DateArea(DocumentTheme t)
        => $"#grid(columns: (auto, auto), column-gutter: 10pt, align: horizon, [#box(width: 120pt, height: 20pt, stroke: 0.7pt + {t.InkColor}, radius: 2pt)], [#text(font: \"{t.MonoFont}\", size: 9.5pt, fill: {t.MutedColor})[YYYY-MM-DD]])";

    /// <summary>
    /// Sizes the writing space from the first TextDomain not attached to codes. A MaxLength of 1 to
    /// 40 gets one short rule and 41 to 120 one full rule. A null, zero or longer MaxLength gets
    /// three full rules 19pt apart. Example: MaxLength 80 gives a single full-width rule.
    /// </summary>
    private static string TextArea(DocumentTheme t, Question? question)
    {
        var domain = question?.ResponseDomains?.OfType<TextDomain>()
            .FirstOrDefault(x => !x.AttachedToCodes.Any());
        var maxLen = domain?.MaxLength;
        if (maxLen is > 0 and <= 40)
            return "#v(6pt) " + WriteRule(t, "60%");
        if (maxLen is > 0 and <= 120)
            return "#v(6pt) " + WriteRule(t, "100%");
        return $"#v(6pt) #stack(spacing: 19pt, [{WriteRule(t, "100%")}], [{WriteRule(t, "100%")}], [{WriteRule(t, "100%")}])";
    }

    /// <summary>
    /// Draws a matrix with row labels down the left and one tick box per choice column.
    /// </summary>
    private static string ChoiceGridArea(FormContext form, SurveyItem item, QuestionGrid grid)
    {
        var t = form.Theme;
        var rows = SurveySpecificationTypstRenderer.GridRows(grid);
        var columns = SurveySpecificationTypstRenderer.GridChoiceColumns(grid);
        // An empty row or column list cannot form a table, so the question falls back to writing
        // lines.
        if (rows.Count == 0 || columns.Count == 0) return TextArea(t, item.Question);
        // Multi-select is taken from the first CodeDomain on the grid; without one the grid is
        // treated as mark-one-per-row.
        var multi = grid.ResponseDomains.OfType<CodeDomain>().FirstOrDefault()?.MultipleChoiceType
            is { } choiceType && choiceType != MultipleChoiceType.SelectOne;

        // Above six columns the header text shrinks so the labels fit the narrower columns.
        var headerSize = columns.Count > 6 ? "7pt" : "8.5pt";
        // Example: with 4 columns the widths are "1.5fr, 1fr, 1fr, 1fr, 1fr", so the label column
        // gets 1.5 shares.
        var columnWidths = "1.5fr" + string.Concat(Enumerable.Repeat(", 1fr", columns.Count));
        var cells = new StringBuilder();
        cells.Append("table.header([], ");
        // The header row names each column and repeats across pages; the body
        // rows carry one centered tick box per column.
        cells.Append(string.Join(", ", columns.Select(column =>
            $"[#align(center)[#text(size: {headerSize}, fill: {t.MutedColor}, hyphenate: false)[{form.ChoiceLabel(column)}]]]")));
        cells.Append("),\n");
        // Null row codes are skipped, while the header still lists every column.
        foreach (var rowCode in rows)
        {
            if (rowCode == null) continue;
            cells.Append($"[#text(size: 10pt)[{form.ChoiceLabel(rowCode)}]], ");
            cells.Append(string.Join(", ", columns.Select(_ => "[#align(center)[" + TickBox(t) + "]]")));
            cells.Append(",\n");
        }
        var instruction = TypstWriter.Escape(multi
            ? ReportingStrings.MarkAllThatApplyEachRow
            : ReportingStrings.MarkOneBoxEachRow);
        return $@"#text(size: 9.5pt, style: ""italic"", fill: {t.MutedColor})[{instruction}] #v(7pt)
#table(
  columns: ({columnWidths}),
  stroke: 0.5pt + {t.RuleColor},
  inset: (x: 7pt, y: 8pt),
  align: (left + horizon, center + horizon),
  {cells}
)";
    }

    /// <summary>
    /// Draws a grid whose columns are response domains as a table of empty write-in cells, one row
    /// per row code.
    /// </summary>
    private static string QuestionGridArea(FormContext form, SurveyItem item, QuestionGrid grid)
    {
        var t = form.Theme;
        var rows = SurveySpecificationTypstRenderer.GridRows(grid);
        var columns = grid.ResponseDomains.Where(x => x != null).ToList();
        if (rows.Count == 0 || columns.Count == 0) return TextArea(t, item.Question);

        var headerSize = columns.Count > 6 ? "7pt" : "8.5pt";
        var columnWidths = "1.2fr" + string.Concat(Enumerable.Repeat(", 1fr", columns.Count));
        var cells = new StringBuilder();
        cells.Append("table.header([], ");
        // The counter is advanced inside the Select lambda. string.Join enumerates the lambda
        // once, so it yields 1-based column numbers in order.
        int index = 0;
        cells.Append(string.Join(", ", columns.Select(column =>
        {
            index++;
            var header = form.Structure.TextAnyLanguage(column.Label);
            // Example: an unlabelled third domain gets the Column0 string with "3", formatted with
            // the invariant culture.
            if (string.IsNullOrWhiteSpace(header))
                header = string.Format(ReportingStrings.Column0, index.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return $"[#align(center)[#text(size: {headerSize}, fill: {t.MutedColor}, hyphenate: false)[{form.Inline(header)}]]]";
        })));
        cells.Append("),\n");
        foreach (var rowCode in rows)
        {
            if (rowCode == null) continue;
            cells.Append($"[#text(size: 10pt)[{form.ChoiceLabel(rowCode)}]], ");
            // Free-text cells carry no ticklines or rules; the column header says
            // what is asked. The block height leaves room to write.
            cells.Append(string.Join(", ", columns.Select(_ => "[#block(height: 22pt)]")));
            cells.Append(",\n");
        }
        return $@"#table(
  columns: ({columnWidths}),
  stroke: 0.5pt + {t.RuleColor},
  inset: (x: 7pt, y: 6pt),
  align: (left + horizon, left + horizon),
  {cells}
)";
    }

    /// <summary>
    /// Prints a statement as a non-question block with an optional "applies only if" line.
    /// </summary>
    private static string StatementBlock(FormContext form, SurveyItem item)
    {
        var t = form.Theme;
        var text = form.Structure.Text(item.Statement.StatementText) ?? "";
        // A blank statement returns an empty string, so AppendChildren writes only an empty line
        // for it.
        if (string.IsNullOrWhiteSpace(text)) return "";
        var condition = form.ConditionLine(item, ReportingStrings.AppliesOnlyIf);
        var conditionLine = condition != null ? " #v(4pt) #text(size: 10pt, style: \"italic\")[" + condition + "]" : "";
        // The registry theme draws a filled card; other themes use a left accent bar.
        if (t.IsRegistry)
        {
            // A surfaced card.
            return $"#block(breakable: true, below: 18pt, width: 100%, fill: {t.SurfaceColor}, radius: 6pt, inset: (x: 14pt, y: 12pt))[#text(size: 11pt)[{form.Block(text)}]{conditionLine}]";
        }
        return $"#block(breakable: true, below: 18pt, width: 100%, inset: (left: 11pt, top: 2pt, bottom: 2pt), stroke: (left: 2pt + {t.AccentColor}))[#text(size: 11pt)[{form.Block(text)}]{conditionLine}]";
    }

    /// <summary>
    /// Example: depth 0 gives level 1 and depth 2 gives level 3; any lower depth is clamped to 1.
    /// </summary>
    private static int HeadingLevel(SurveyItem item) => Math.Max(1, item.Depth + 1);

    /// <summary>
    /// The muted variant is used for don't-know and refused rows, so they read as secondary to the
    /// real choices.
    /// </summary>
    private static string TickBox(DocumentTheme t, bool muted = false)
    {
        var color = muted ? t.MutedColor : t.InkColor;
        return $"#box(width: 9pt, height: 9pt, stroke: 0.8pt + {color}, radius: 1pt, baseline: 1pt)";
    }

    /// <summary>
    /// The same 9pt box as TickBox with two diagonals from 1.8pt to 7.2pt that form an X. #place
    /// keeps the lines from changing the box's size.
    /// </summary>
    private static string MarkedTickBox(DocumentTheme t)
        => $"#box(width: 9pt, height: 9pt, stroke: 0.8pt + {t.InkColor}, radius: 1pt, baseline: 1pt)[" +
           $"#place(line(start: (1.8pt, 1.8pt), end: (7.2pt, 7.2pt), stroke: 0.9pt + {t.InkColor}))" +
           $"#place(line(start: (7.2pt, 1.8pt), end: (1.8pt, 7.2pt), stroke: 0.9pt + {t.InkColor}))]";

    /// <summary>
    /// A muted tick box and muted label in the same two-column grid layout as ordinary choices.
    /// </summary>
    private static string SentinelLine(DocumentTheme t, string label)
        => $"#grid(columns: (auto, 1fr), column-gutter: 8pt, align: top, [{TickBox(t, muted: true)}], [#text(size: 10pt, fill: {t.MutedColor})[{TypstWriter.Escape(label)}]])";

    private static string WriteRule(DocumentTheme t, string width)
        => $"#box(width: {width})[#line(length: 100%, stroke: 0.6pt + {t.InkColor})]";

    /// <summary>
    /// Returns an empty string when every value is null or whitespace.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Shared per-document context: the resolved structure and the theme. Both are non-null
    /// placeholders until Write fills them through its object initializer.
    /// </summary>
    private sealed class FormContext
    {
        public SurveyStructure Structure { get; set; } = null!;
        public DocumentTheme Theme { get; set; } = null!;

        /// <summary>
        /// Both text helpers render rich text with the theme's fill-in blank for any placeholder.
        /// Block allows block content such as lists, while Inline keeps the result on a line.
        /// </summary>
        public string Block(string? text)
            => TypstRichText.Block(text,
                _ => TypstInlineText.FillBlank(Theme));

        public string Inline(string? text)
            => TypstRichText.Inline(text,
                _ => TypstInlineText.FillBlank(Theme));

        /// <summary>A choice's human-readable label, falling back to its value.</summary>
        public string ChoiceLabel(Code choice)
        {
            // Labels are rendered as rich inline text. The raw value is escaped instead, and a
            // null value prints nothing.
            var label = Structure.TextAnyLanguage(choice.Category?.Label);
            return !string.IsNullOrWhiteSpace(label) ? Inline(label) : TypstWriter.Escape(choice.Value ?? "");
        }

        public string? ConditionLine(SurveyItem item, string prefix)
        {
            // Null sentences and sentences marked as source code are dropped. Description
            // sentences render as rich text and the rest are escaped.
            var parts = new List<string>();
            bool hasDescription = false;
            foreach (var condition in item.GatingConditions())
            {
                var sentence = ConditionPresenter.Describe(Structure, condition, false);
                if (sentence == null || sentence.IsSourceCode) continue;
                parts.Add(sentence.IsDescription ? Inline(sentence.Text) : TypstWriter.Escape(sentence.Text));
                hasDescription |= sentence.IsDescription;
            }
            // Returning null rather than an empty string lets callers omit the condition line
            // entirely.
            if (parts.Count == 0) return null;
            var joined = string.Join(", " + TypstWriter.Escape(ReportingStrings.JoinAnd) + " ", parts);
            // Parts are joined with ", and ". Example with two plain sentences: prefix, a space,
            // "A, and B", then a period. When any part is a description, the prefix takes a colon
            // and no final period is added.
            return hasDescription ? TypstWriter.Escape(prefix) + ": " + joined : TypstWriter.Escape(prefix) + " " + joined + ".";
        }
    }
}
