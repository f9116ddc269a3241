/*
 * Turns a survey condition into a one-line sentence for a report by trying its representations in
 * a fixed order of preference. The reference overload unwraps an "otherwise" into a negation of
 * the condition it follows, then hands the condition's code and description to the core overload.
 * The core overload parses the neutral logic and builds the sentence through BuildSentence,
 * StatementText and ValueText, which resolve subjects, choice labels and parameters through the
 * SurveyStructure. When that gives nothing, it falls back to the logic's synopsis, then the
 * free-text description, then raw code. The IsDescription and IsSourceCode flags tell callers
 * which kind of text came back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;

namespace Renbetra.Reporting.Typst.Structure;

/// <summary>
/// Renders a condition as a plain-language sentence. <para>A DDI condition carries
/// machine logic and free text, and the text can be a raw code expression. A report
/// reads as prose, so the logic is rebuilt from its statements: language and dialect
/// names are resolved to registered questions and response codes, and the wording
/// comes from the neutral logic's operators.</para>
/// </summary>
public static class ConditionPresenter
{
    /// <summary>Describes a condition reference, resolving "otherwise" to its clause.</summary>
    public static ConditionSentence Describe(SurveyStructure structure, ConditionRef reference, bool citeNames)
    {
        if (reference == null)
        {
            return null;
        }

        if (reference.IsOtherwise)
        {
            // The recursive call gets a reference with only Condition set, so it cannot take this
            // branch again and recursion is one level deep.
            var earlier = Describe(structure, new ConditionRef { Condition = reference.OtherwiseOf }, citeNames);
            // Raw code is not negated in prose, because "it is not true that" followed by an
            // expression would not read as a sentence.
            if (earlier != null && !earlier.IsSourceCode)
            {
                return new ConditionSentence
                {
                    Text = string.Format(ReportingStrings.ItIsNotTrueThat0, earlier.Text),
                    IsDescription = earlier.IsDescription
                };
            }

            // Reached when the earlier condition yields nothing or only raw source code.
            return new ConditionSentence { Text = ReportingStrings.EarlierConditionDoesNotApply };
        }

        var condition = reference.Condition;
        return condition == null
            ? null
            : Describe(structure, condition.SourceCodeExpressions, condition.Description, citeNames);
    }

    /// <summary>Core description from a condition's source code and free-text description.</summary>
    public static ConditionSentence Describe(SurveyStructure structure, IEnumerable<SourceCode> sourceCodes,
        Ixvoria.Renbetra.Model.Utility.MultilingualString description, bool citeNames)
    {
        // A null sequence and null entries both become an empty list, so every later lookup can
        // run without null checks.
        var codes = sourceCodes?.Where(x => x != null).ToList() ?? new List<SourceCode>();
        // Only the first neutral entry is used, even if there are several.
        var neutral = codes.FirstOrDefault(x => string.Equals(x.Language, SourceCode.Neutral, StringComparison.OrdinalIgnoreCase));
        NeutralConditionalLogic logic = null;
        if (neutral != null && !string.IsNullOrWhiteSpace(neutral.Code))
        {
            try
            {
                // A parse failure leaves logic null, which skips both the built sentence and the
                // synopsis.
                logic = neutral.AsNeutralConditionalLogic();
            }
            catch (Exception)
            {
                // Fall through to simpler representations below.
            }
        }

        // The sentence is built only when there is at least one group and every group is valid;
        // otherwise a parsed synopsis can still be used below.
        if (logic != null && logic.LogicGroups.Count > 0 &&
            logic.LogicGroups.All(g => g.IsValid))
        {
            var built = BuildSentence(structure, logic, citeNames);
            // The built text can be empty when no statement has a recognised operator, and then
            // the fallbacks apply.
            if (!string.IsNullOrWhiteSpace(built))
            {
                return new ConditionSentence { Text = built };
            }
        }

        if (!string.IsNullOrWhiteSpace(logic?.Synopsis))
        {
            return new ConditionSentence { Text = SingleLine(logic.Synopsis) };
        }

        var descriptionText = structure.TextAnyLanguage(description);
        if (!string.IsNullOrWhiteSpace(descriptionText))
        {
            // IsDescription marks author-written text rather than text generated from logic.
            return new ConditionSentence { Text = descriptionText.Trim(), IsDescription = true };
        }

        // Blaise code is preferred. Otherwise the first non-empty code in any language other than
        // the two neutral ones is used.
        var blaise = codes.FirstOrDefault(x =>
            string.Equals(x.Language, SourceCode.Blaise, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(x.Code));
        var any = blaise ?? codes.FirstOrDefault(x =>
            !string.Equals(x.Language, SourceCode.Neutral, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(x.Language, SourceCode.NeutralAssignment, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(x.Code));
        // IsSourceCode lets the "otherwise" branch know it should not negate this text.
        return any == null ? null : new ConditionSentence { Text = SingleLine(any.Code), IsSourceCode = true };
    }

    private static string BuildSentence(SurveyStructure structure, NeutralConditionalLogic logic, bool citeNames)
    {
        var groupTexts = new List<string>();
        var groupJoins = new List<BooleanType>();
        // Parentheses are only needed to show grouping when more than one group exists.
        var multipleGroups = logic.LogicGroups.Count > 1;
        foreach (var group in logic.LogicGroups)
        {
            var builder = new StringBuilder();
            var first = true;
            foreach (var statement in group.Statements)
            {
                var clause = StatementText(structure, statement, citeNames);
                if (string.IsNullOrWhiteSpace(clause))
                {
                    continue;
                }

                // The joining word comes from the later statement's own boolean type, so the first
                // kept statement's type is never used. For example, A, B with Or, and C with And
                // give "A or B and C".
                if (!first)
                {
                    builder.Append(statement.StatementBooleanType == BooleanType.Or
                        ? " " + ReportingStrings.JoinOr + " " : " " + ReportingStrings.JoinAnd + " ");
                }
                builder.Append(clause);
                first = false;
            }

            if (builder.Length == 0)
            {
                continue;
            }

            var joined = builder.ToString();
            // The test counts every statement in the group, including any skipped above.
            if (multipleGroups && group.Statements.Count > 1)
            {
                joined = "(" + joined + ")";
            }
            groupTexts.Add(joined);
            // groupJoins is kept parallel to groupTexts, so a group dropped for being empty drops
            // its join as well.
            groupJoins.Add(group.GroupBooleanType);
        }

        var result = new StringBuilder();
        for (var i = 0; i < groupTexts.Count; i++)
        {
            if (i > 0)
            {
                // As with statements, the first group's join type is ignored. For example, "(A or
                // B)" followed by C with Or gives "(A or B) or C".
                result.Append(groupJoins[i] == BooleanType.Or
                    ? " " + ReportingStrings.JoinOr + " " : " " + ReportingStrings.JoinAnd + " ");
            }
            result.Append(groupTexts[i]);
        }

        return result.ToString();
    }

    private static string StatementText(SurveyStructure structure, NeutralConditionalLogicStatement statement, bool citeNames)
    {
        // The subject is a citation of the resolved item. Otherwise it is the parameter alias, and
        // failing that a generic phrase.
        var source = structure.ResolveSourceItem(statement.Subject);
        var subject = source != null
            ? structure.Cite(source, citeNames)
            : (structure.ParameterAlias(statement.Subject) ?? ReportingStrings.AnEarlierAnswer);

        string operatorText;
        bool takesValue;
        switch (statement.Operator)
        {
            case OperatorType.Equal:
                operatorText = ReportingStrings.OpIs; takesValue = true; break;
            case OperatorType.NotEqual:
                operatorText = ReportingStrings.OpIsNot; takesValue = true; break;
            case OperatorType.GreaterThan:
                operatorText = ReportingStrings.OpIsMoreThan; takesValue = true; break;
            case OperatorType.GreaterThanOrEqual:
                operatorText = ReportingStrings.OpIsAtLeast; takesValue = true; break;
            case OperatorType.LessThan:
                operatorText = ReportingStrings.OpIsLessThan; takesValue = true; break;
            case OperatorType.LessThanOrEqual:
                operatorText = ReportingStrings.OpIsAtMost; takesValue = true; break;
            case OperatorType.Empty:
                operatorText = ReportingStrings.OpIsUnanswered; takesValue = false; break;
            case OperatorType.NotEmpty:
                operatorText = ReportingStrings.OpIsAnswered; takesValue = false; break;
            case OperatorType.Contains:
                operatorText = ReportingStrings.OpIncludes; takesValue = true; break;
            case OperatorType.DoesNotContain:
                operatorText = ReportingStrings.OpDoesNotInclude; takesValue = true; break;
            case OperatorType.ContainsAny:
                operatorText = ReportingStrings.OpIncludesAnyOf; takesValue = true; break;
            case OperatorType.ContainsAll:
                operatorText = ReportingStrings.OpIncludesAllOf; takesValue = true; break;
            case OperatorType.ContainsNone:
                operatorText = ReportingStrings.OpIncludesNoneOf; takesValue = true; break;
            case OperatorType.Refused:
                operatorText = ReportingStrings.OpWasRefused; takesValue = false; break;
            case OperatorType.NotRefused:
                operatorText = ReportingStrings.OpWasNotRefused; takesValue = false; break;
            case OperatorType.DontKnow:
                operatorText = ReportingStrings.OpWasDontKnow; takesValue = false; break;
            case OperatorType.NotDontKnow:
                operatorText = ReportingStrings.OpWasNotDontKnow; takesValue = false; break;
            default:
                // An unknown operator yields null, and BuildSentence then skips the statement.
                return null;
        }

        // Value-free operators, and value operators with no usable value, end after the operator
        // text.
        if (!takesValue || statement.Value == null || statement.Value.ValueNotNeeded)
        {
            return subject + " " + operatorText;
        }

        var value = ValueText(structure, source, statement.Value, citeNames);
        // When ValueText finds nothing, the clause still reads as subject and operator.
        return value == null ? subject + " " + operatorText : subject + " " + operatorText + " " + value;
    }

    private static string ValueText(SurveyStructure structure, SurveyItem source, StatementValue value, bool citeNames)
    {
        // Selected codes take priority over a parameter reference and a literal value.
        if (value.SelectedCodes.Count > 0)
        {
            var labels = new List<string>();
            foreach (var code in value.SelectedCodes)
            {
                // source may be null when the subject was not resolved. Any code without a label
                // shows as "?".
                var label = structure.FindChoiceLabel(source, code);
                labels.Add("“" + (label ?? "?") + "”");
            }

            if (labels.Count == 1)
            {
                return labels[0];
            }

            // Three labels a, b and c give "“a”, “b” or “c”".
            return string.Join(", ", labels.Take(labels.Count - 1)) + " " + ReportingStrings.JoinOr + " " + labels[labels.Count - 1];
        }

        if (value.InParameter != null)
        {
            var referenced = structure.ResolveSourceItem(value.InParameter);
            if (referenced != null)
            {
                return string.Format(ReportingStrings.TheAnswerTo0, structure.Cite(referenced, citeNames));
            }

            var alias = structure.ParameterAlias(value.InParameter);
            // Null when the parameter resolves to neither an item nor an alias.
            return alias == null ? null : string.Format(ReportingStrings.TheValueOf0, alias);
        }

        if (!string.IsNullOrWhiteSpace(value.Value))
        {
            var raw = value.Value.Trim();
            // The invariant culture makes "3.5" count as numeric and stay bare, while text such as
            // "yes" is quoted.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                ? raw
                : "“" + raw + "”";
        }

        return null;
    }

    private static string SingleLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // "\r\n" is replaced first, so a Windows line break becomes one space rather than two.
        return text.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
    }
}
