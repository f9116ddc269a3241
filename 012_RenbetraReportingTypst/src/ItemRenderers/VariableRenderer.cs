/*
 * Writes the detail view of one variable through an ItemMarkupWriter. It starts with a header
 * showing name and label, then a run of key-value fields, then versionable information and,
 * optionally, the code list. The item must be a Variable, since the cast throws otherwise. Shared
 * pieces such as the type line come from VariablePresenter, and AddRepresentationDetails adds at
 * most one line describing text, numeric or date constraints. All fields are written before
 * FlushPending, and the code list or classification comes after it.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class VariableRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        var variable = (Variable)item;

        writer.ItemHeader(variable, DisplayLabelType.NameAndLabel);
        writer.KeyValue(ReportingStrings.Type, VariablePresenter.TypeLabel(variable));

        if (!string.IsNullOrWhiteSpace(variable.MeasurementUnit))
        {
            writer.KeyValue(ReportingStrings.MeasurementUnit, variable.MeasurementUnit);
        }

        AddRepresentationDetails(variable, writer);
        writer.KeyValue(ReportingStrings.Description, variable.Description);

        if (variable.SourceQuestions.Count > 0
            || variable.SourceQuestionGrids.Count > 0
            || variable.SourceQuestionBlocks.Count > 0)
        {
            // Source questions are listed only when the qstnLit custom field has no best text.
            // When that field is filled, questions, grids and blocks are all skipped.
            if (string.IsNullOrWhiteSpace(variable.GetCustomFieldMultilingualStringValue("qstnLit")?.Best))
            {
                foreach (var question in variable.SourceQuestions)
                {
                    // Questions and grids use their own item name, resolved through the context's
                    // Best, as the key. Blocks all share the SourceQuestion label and use the
                    // block header as the value.
                    writer.KeyValue(writer.Context.Best(question.ItemName), question.QuestionText);
                }

                foreach (var grid in variable.SourceQuestionGrids)
                {
                    writer.KeyValue(writer.Context.Best(grid.ItemName), grid.QuestionText);
                }

                foreach (var block in variable.SourceQuestionBlocks)
                {
                    writer.KeyValue(ReportingStrings.SourceQuestion, block.GetHeader(false));
                }
            }
        }

        if (variable.SourceVariables.Count > 0)
        {
            // Source variable labels are joined with newlines into one value, so three sources
            // give a single field with three lines.
            var values = string.Join("\n", variable.SourceVariables.Select(x => x.DisplayLabel));
            writer.KeyValue(ReportingStrings.SourceVariables, values);
        }

        if (variable.Concept != null)
        {
            writer.KeyValue(ReportingStrings.Concept, variable.Concept.Label);
        }

        if (variable.UnitType != null)
        {
            writer.KeyValue(DdiItemStrings.UnitType_Singular, variable.UnitType.Label);
        }

        writer.KeyValue(ReportingStrings.AnalysisUnit, variable.AnalysisUnit);
        writer.KeyValue(ReportingStrings.ResponseUnit, variable.ResponseUnit);

        await writer.VersionableInformationAsync(variable).ConfigureAwait(false);

        // The represented and conceptual variables get their own versionable block only when they
        // carry custom fields. The null-conditional makes a missing link count as false.
        if (variable.RepresentedVariable?.CustomFields.Count > 0)
        {
            await writer.VersionableInformationAsync(variable.RepresentedVariable).ConfigureAwait(false);
        }

        if (variable.RepresentedVariable?.ConceptualVariable?.CustomFields.Count > 0)
        {
            await writer.VersionableInformationAsync(variable.RepresentedVariable.ConceptualVariable).ConfigureAwait(false);
        }

        // FlushPending runs after all the key-value and versionable output and before any code
        // list is written.
        writer.FlushPending();

        if (writer.Context.ShowCodes)
        {
            // Inline codes take precedence, and the classification is rendered as a child item
            // only when there is no code list.
            if (variable.CodeRepresentation?.Codes != null)
            {
                writer.CodeListTable(variable.CodeRepresentation.Codes);
            }
            else if (variable.CodeRepresentation?.Classification != null)
            {
                await writer.ChildItemAsync(variable.CodeRepresentation.Classification).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Picks at most one branch, in this order: text constraints, then numeric details, then a date
    /// format. A variable that has text limits and also a numeric representation shows only the
    /// text line.
    /// </summary>
    private void AddRepresentationDetails(Variable variable, ItemMarkupWriter writer)
    {
        if (variable.TextRepresentation != null
            && (variable.TextRepresentation.MaxLength != null
                || variable.TextRepresentation.MinLength != null
                || !string.IsNullOrWhiteSpace(variable.TextRepresentation.Regex)))
        {
            // With MinLength 1 and MaxLength 10 the value reads as the localized Minimum length:
            // 1, Maximum length: 10.
            var constraints = new List<string>();
            if (variable.TextRepresentation.MinLength != null)
            {
                constraints.Add($"{ReportingStrings.MinimumLength}: {variable.TextRepresentation.MinLength.Value}");
            }

            if (variable.TextRepresentation.MaxLength != null)
            {
                constraints.Add($"{ReportingStrings.MaximumLength}: {variable.TextRepresentation.MaxLength.Value}");
            }

            if (!string.IsNullOrWhiteSpace(variable.TextRepresentation.Regex))
            {
                constraints.Add(ReportingStrings.RegularExpression + ": " + variable.TextRepresentation.Regex);
            }

            writer.LiteralKeyValue(ReportingStrings.Constraints, string.Join(", ", constraints));
        }
        else if (variable.NumericRepresentation != null
                 && (variable.NumericRepresentation.Scale != null
                     || variable.NumericRepresentation.DecimalPositions != null
                     || variable.NumericRepresentation.Interval != null))
        {
            var constraints = new List<string>();
            if (variable.NumericRepresentation.DecimalPositions != null)
            {
                constraints.Add($"{ReportingStrings.Decimals}: {variable.NumericRepresentation.DecimalPositions.Value}");
            }

            if (variable.NumericRepresentation.Scale != null)
            {
                constraints.Add($"{ReportingStrings.Scale}: {variable.NumericRepresentation.Scale.Value}");
            }

            if (variable.NumericRepresentation.Interval != null)
            {
                constraints.Add($"{ReportingStrings.Interval}: {variable.NumericRepresentation.Interval.Value}");
            }

            // The aggregation method is reported only inside this branch, so it appears only when
            // scale, decimal positions or interval is set. It shows the enum name as text.
            if (variable.AggregationMethod != AggregationMethodType.Unspecified)
            {
                constraints.Add($"{ReportingStrings.AggregationMethod}: {variable.AggregationMethod}");
            }

            writer.KeyValue(ReportingStrings.NumericDetails, string.Join(", ", constraints));
        }
        else if (variable.NumericRepresentation == null
                 && variable.DateTimeRepresentation != null
                 && !string.IsNullOrWhiteSpace(variable.DateTimeRepresentation.DateFormat))
        {
            // Reached only when the text branch did not match and the variable has no numeric
            // representation at all, not even one without details.
            writer.LiteralKeyValue(ReportingStrings.DateFormat, variable.DateTimeRepresentation.DateFormat);
        }
    }
}
