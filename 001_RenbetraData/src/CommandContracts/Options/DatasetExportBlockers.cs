using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>Restates the export's refusal reasons in the form's vocabulary: the administrator's variable names rather than column indices.</summary>
/// <remarks>
/// The export reports what a format cannot hold as <see cref="MissingValuesNotRepresentable"/>, keyed by column index. The names of the
/// columns are looked up in the map the caller gives rather than derived.
/// </remarks>
public static class DatasetExportBlockers
{
    /// <summary>
    /// The export reports this code, and Remedy uses it to decide whether to offer the
    /// companion-column option.
    /// </summary>
    public const string MissingValuesNotRepresentable = nameof(MissingValuesNotRepresentable);
    public const string MissingCompanionKeptSeparate = nameof(MissingCompanionKeptSeparate);
    /// <summary>
    /// This must match the option's label on the form, because Remedy quotes it to the
    /// administrator.
    /// </summary>
    public const string KeepMissingReasonsLabel = "Keep missing reasons the format cannot store in companion columns";

    /// <summary>The report's blocking refusals restated for the form that rendered the definitions, or an empty string when there are none.</summary>
    public static string? Describe(DatasetExportReport report, IReadOnlyDictionary<int, string> names)
    {
        // Each entry is one distinct blocking refusal. Non-blocking diagnostics are never shown.
        var parts = new List<string>();
        // Diagnostics with the same code and message collapse into one sentence, which collects
        // the columns of all of them.
        foreach (var group in report.Diagnostics
            .Where(static item => item.Blocking)
            .GroupBy(static item => (item.Code, item.Message)))
        {
            string message = group.Key.Message.Trim();
            // Every message ends in punctuation before the entries are joined with spaces. For
            // example, "Too long" becomes "Too long.".
            if (!message.EndsWith('.') && !message.EndsWith('?') && !message.EndsWith('!')) message += ".";

            // A diagnostic that cannot name a known column still refuses the export; it only has no column to restate.
            var variables = group
                .Where(item => item.Column is { } column && names.ContainsKey(column))
                .Select(item => names[item.Column!.Value])
                .Distinct(StringComparer.Ordinal)
                .Where(name => !message.Contains(name, StringComparison.Ordinal))
                .ToList();
            // A name already present in the message is left out, so it is not repeated in the
            // prefix.
            parts.Add(variables.Count == 0 ? message : $"{Variables(variables)}: {message}");
        }
        // With no blocking diagnostics the result is an empty string, not null.
        return string.Join(" ", parts);
    }

    /// <summary>The remedy to offer under the error, or <see langword="null"/> when there is nothing the administrator can change.</summary>
    /// <remarks>
    /// The remedy is offered only when the export refused missing values the format cannot represent and the option to keep them in
    /// companion columns is not already on.
    /// </remarks>
    public static string? Remedy(DatasetExportReport report, DatasetExportSettings settings)
    {
        // Only a blocking refusal with this code counts. A warning with the same code offers no
        // remedy.
        bool refused = report.Diagnostics.Any(static item => item.Blocking && item.Code == MissingValuesNotRepresentable);
        return !refused || settings.KeepUnrepresentableMissingColumns
            ? null
            : $"To write those missing reasons to separate columns instead, turn on \"{KeepMissingReasonsLabel}\" in the export's options.";
    }

    /// <summary>The variables' names worded for the form that rendered the definitions, truncated after the first three of a longer list.</summary>
    private static string Variables(IReadOnlyList<string> names)
    {
        // Lists of up to four are given in full. Longer lists name the first three and count the
        // rest. For example, six names become "Variables a, b, c, and 3 more".
        int listed = names.Count;
        const int maximum = 4;
        string label = listed <= maximum
            ? listed switch
            {
                1 => $"Variable {names[0]}",
                2 => $"Variables {names[0]} and {names[1]}",
                _ => $"Variables {string.Join(", ", names.Take(names.Count - 1))}, and {names[names.Count - 1]}",
            }
            : $"Variables {string.Join(", ", names.Take(maximum - 1))}, and {(names.Count - (maximum - 1)).ToString("N0", CultureInfo.CurrentCulture)} more";
        // The count is formatted for the current culture, so large counts get group separators
        // such as "1,234".
        return label;
    }
}
