using System.Text;
using Renbetra.Data.CommandContracts.Curation;

namespace Renbetra.CurationChecks.Compute;

/// <summary>
/// Identifies smart quotes, em dashes, ellipses and other non standard characters in
/// labels and descriptions, offering a safe replacement.
/// </summary>
public class TypographicalCharacterStandards : IEntityCurationCheck
{
    /// <inheritdoc />
    public int Id => 108;

    /// <inheritdoc />
    public string Name => "Typographical character standards";

    /// <inheritdoc />
    public string Description => "Smart quotes, em dashes, ellipses, and other non-standard characters";

    /// <inheritdoc />
    public CurationCheckGroup Group => CurationCheckGroup.TextQuality;

    /// <inheritdoc />
    public CurationCheckSeverity Severity => CurationCheckSeverity.Suggestion;

    /// <inheritdoc />
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;

    /// <inheritdoc />
    public IReadOnlyList<string> TargetShapeUris =>
    [
        "http://www.w3.org/ns/dcat#Dataset",
        "http://www.w3.org/ns/dcat#DatasetSeries",
        "https://datadocumentation.org/ns/datadoc#Package",
        "https://datadocumentation.org/ns/datadoc#DataFrame",
        "https://datadocumentation.org/ns/datadoc#DataColumn",
        "https://datadocumentation.org/ns/datadoc#ValueLabels",
        "https://datadocumentation.org/ns/datadoc#ValueLabel",
    ];

    /// <inheritdoc />
    public IReadOnlyList<string> DependsOnPropertyUris => Array.Empty<string>();

    /// <summary>
    /// The smart quotes, dashes, and ellipses, with the plain key board characters they replace.
    /// </summary>
    private static readonly Dictionary<char, string> NonStandardToStandardChars = new()
    {
        ['“'] = "\"",
        ['”'] = "\"",
        ['‘'] = "'",
        ['’'] = "'",
        ['—'] = "--",
        ['–'] = "-",
        ['…'] = "...",
    };

    /// <summary>
    /// Keys of the replacement map, so that IndexOfAny finds the same characters that
    /// ApplyReplacements rewrites and the two can never disagree.
    /// </summary>
    private static readonly char[] NonStandardChars = NonStandardToStandardChars.Keys.ToArray();

    /// <summary>
    /// Replaces each non standard character with its plain key board equivalent.
    /// </summary>
    /// <param name="inputText">The text to correct.</param>
    /// <returns>The corrected text.</returns>
    public static string ApplyReplacements(string inputText)
    {
        // Null and empty text are returned unchanged, so a caller gets back exactly what it passed
        // in and no builder is allocated.
        if (string.IsNullOrEmpty(inputText))
        {
            return inputText;
        }

        // Starts at the input length; replacements such as the ellipsis grow the text, so the
        // builder may still expand once.
        StringBuilder outputText = new(inputText.Length);

        foreach (char inputChar in inputText)
        {
            // Each character is looked up on its own, so one em dash becomes "--" and an ellipsis
            // becomes "...", changing the length after that point.
            if (NonStandardToStandardChars.TryGetValue(inputChar, out string? replacement))
            {
                outputText.Append(replacement);
            }
            else
            {
                outputText.Append(inputChar);
            }
        }

        return outputText.ToString();
    }

    /// <inheritdoc />
    public async Task<CurationCheckOutcome> PerformCheckAsync(
        EntityCheckRequest request,
        Action<int, int>? reportProgress,
        CancellationToken cancellationToken)
    {
        List<CurationFinding> findings = [];

        // The check runs once over the whole package, so all of its text go through together.
        // Each finding is attributed back to the exact field that contained the character.
        List<CurationTextField> textFields = CurationCheckHelpers.EnumerateTextFields(request, true).ToList();
        int checkedText = 0;
        foreach (CurationTextField textField in textFields)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Progress is reported before the field is counted, so the first report is 0 of the
            // total.
            reportProgress?.Invoke(checkedText, textFields.Count);
            checkedText++;

            // Distinct keeps the order of first appearance, so the summary lists each character
            // once, in the order it occurs in the text.
            List<char> nonStandardCharacters = textField.Text
                .Where(NonStandardToStandardChars.ContainsKey)
                .Distinct()
                .ToList();

            if (nonStandardCharacters.Count == 0)
            {
                continue;
            }

            string correctedText = ApplyReplacements(textField.Text);
            // Every key has a different replacement, so this is a guard only; text that held a key
            // always differs after replacement.
            if (correctedText == textField.Text)
            {
                continue;
            }

            string charactersText = string.Join(" ", nonStandardCharacters);
            // The first non standard character sets the position of both snippets; later ones
            // appear only if they fall inside the snippet.
            int firstIndex = textField.Text.IndexOfAny(NonStandardChars);
            string snippet = CurationCheckHelpers.BuildSnippet(textField.Text, firstIndex, 1);
            // Replacements before firstIndex are impossible, so the index lines up in the
            // corrected text too; the width is the replacement's length, e.g. 3 for an ellipsis.
            string correctedSnippet = CurationCheckHelpers.BuildSnippet(
                correctedText, firstIndex, NonStandardToStandardChars[textField.Text[firstIndex]].Length);

            List<CurationFix> fixes = [];
            // A text field with no Field cannot be rewritten (variable names, per the note below),
            // so it gets a finding with no fix.
            if (textField.Field is not null)
            {
                // The replacement is decided here and the server applies exactly this text,
                // so a binding that unescapes the field's Turtle still round trips.
                fixes.Add(new ReplaceFieldTextFix
                {
                    ActionLabel = "Fix",
                    IsPrimary = true,
                    Title = "Safe character replacements",
                    Field = textField.Field,
                    OldText = textField.Text,
                    NewText = correctedText,
                });
            }

            findings.Add(new CurationFinding
            {
                Id = CurationCheckHelpers.MakeId(Id, new[] { textField.IdToken }),
                CheckId = Id,
                Location = textField.Location,
                Summary = $"Non-standard characters: {charactersText}",
                Body = $"Non-standard characters ({charactersText}): \"{snippet}\" → \"{correctedSnippet}\"",
                FixNote = textField.Field is null
                    ? "Variable names are not changed automatically, because renaming a column would break the link to the data file."
                    : null,
                NavigationTargets = [textField.NavigationTarget],
                Fixes = fixes,
            });
        }

        await Task.CompletedTask;
        return new CurationCheckOutcome(findings, textFields.Count, "No character issues found.");
    }
}
