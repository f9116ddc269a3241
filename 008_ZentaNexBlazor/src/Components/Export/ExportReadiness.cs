/*
 * Turns export state and writer diagnostics into the status line, fix offers, per-column groupings
 * and counts that an export panel shows. Evaluate and EvaluateMetadata test the state in a fixed
 * order (done, writing, write error, prepare error, checking, then blockers and target), so the
 * first condition that matches decides the phase. The settings helpers serialise a settings object
 * and a newly constructed one to JSON nodes and compare them property by property, and every reset
 * goes through the Resets table. ColumnOf splits diagnostics into column-level and frame-level
 * ones, which Severity, Fix, Blockers, Counts and Notes then build on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Renbetra.Data.CommandContracts.Options;

namespace ZentaNex.Blazor.Components.Export;

public static partial class ExportReadiness
{
    /// <summary>
    /// Diagnostic code matched by Fix, which offers a companion column for missing-value reasons
    /// the target cannot hold.
    /// </summary>
    public const string MissingValuesNotRepresentable = "MissingValuesNotRepresentable";

    /// <summary>
    /// The same text appears as a literal in ChangeCodes, so IsChangeCode only recognises this code
    /// while the two spellings match.
    /// </summary>
    public const string MissingCompanionKeptSeparate = "MissingCompanionKeptSeparate";

    /// <summary>
    /// Done is tested first, so a finished export reports success even if an error field is still
    /// set. The flag passed second to ExportStatus is true for Ready, and for Failed only when a
    /// retry could succeed.
    /// </summary>
    public static ExportStatus Evaluate(ExportState state, string formatFamily,
        long rows, int variables, int changedVariables, int notes)
    {
        if (state.Done)
        {
            // For example, 0 gives "No changes were needed." and 3 gives "The changes to 3
            // variables were applied as listed."; N0 adds group separators for the current
            // culture, so 1234 shows as "1,234" in English.
            string changes = changedVariables switch
            {
                0 => "No changes were needed.",
                1 => "The change to 1 variable was applied as listed.",
                _ => $"The changes to {changedVariables:N0} variables were applied as listed."
            };

            return new ExportStatus(ExportPhase.Done, false, $"{rows:N0} rows written. {changes}");
        }

        if (state.Writing)
        {
            return new ExportStatus(ExportPhase.Writing, false, string.Empty);
        }

        // This is computed before the error branches because the Failed phase uses it to decide
        // whether writing again is allowed.
        bool target = TargetValid(state);
        if (state.WriteError != null)
        {
            // Comparing with true turns a missing report into false, so a retry is offered only
            // with a report that can write and a valid target.
            return new ExportStatus(ExportPhase.Failed, state.Report?.CanWrite == true && target,
                "The export failed. Try again, or change the options.");
        }

        if (state.PrepareError != null)
        {
            return new ExportStatus(ExportPhase.PrepareFailed, false,
                "The export cannot be prepared: " + state.PrepareError.Message);
        }

        // A report that has not arrived yet is shown the same way as a check in progress.
        if (state.Checking || state.Report == null)
        {
            return new ExportStatus(ExportPhase.Checking, false, $"Checking how the dataset fits {formatFamily}…");
        }

        if (!state.Report.CanWrite)
        {
            // Counts distinct columns among the blocking diagnostics, not the diagnostics
            // themselves. For example, blockers on columns 2, 2 and 5 plus one with column -1 give
            // 2. A report blocked only by frame-level diagnostics gives 0 and the generic wording.
            int blockedVariables = state.Report.Diagnostics
                .Where(item => item.Blocking)
                .Select(ColumnOf)
                .Where(column => column.HasValue)
                .Distinct()
                .Count();
            string variablesBlocked = blockedVariables switch
            {
                0 => "This export is blocked. Apply a fix above, or change the options.",
                1 => "1 variable blocks this export. Apply a fix above, or change the options.",
                _ => $"{blockedVariables:N0} variables block this export. Apply a fix above, or change the options."
            };

            return new ExportStatus(ExportPhase.Blocked, false, variablesBlocked);
        }

        // Target checks come after the report checks, so a blocked dataset is reported before a
        // missing file name.
        if (string.IsNullOrWhiteSpace(state.TargetFileName))
        {
            return new ExportStatus(ExportPhase.NoTarget, false, "Choose where to save the file.");
        }

        if (state.TargetExists && !state.Overwrite)
        {
            return new ExportStatus(ExportPhase.NoTarget, false,
                "A file with that name exists. Allow replacing it to continue.");
        }

        // For example, 2 changes and 1 note give "2 changes and 1 note."; 0 changes and 3 notes
        // give "0 changes and 3 notes."; only both zero gives "Nothing changes."
        string changesSummary = changedVariables == 1
            ? "1 change" : $"{changedVariables:N0} changes";
        string notesSummary = notes == 1 ? "1 note" : $"{notes:N0} notes";

        string comparison = changedVariables == 0 && notes == 0
            ? "Nothing changes."
            : changesSummary + " and " + notesSummary + ".";

        return new ExportStatus(ExportPhase.Ready, true,
            $"Ready to export. {rows:N0} rows, {variables:N0} variables. {comparison}");
    }

    /// <summary>
    /// Readiness for formats whose output is a schema rather than rows, so
    /// there are no counts, no diagnostics, and nothing is rewritten. The
    /// caller supplies the wording for the one clean outcome.
    /// </summary>
    public static ExportStatus EvaluateMetadata(ExportState state, ExportPreview? preview,
        string formatLabel, string? readyText = null)
    {
        // Uses the same check order as Evaluate, but the preview stands in for the report and
        // there is no Blocked phase, because issues here never stop the write.
        if (state.Done)
        {
            return new ExportStatus(ExportPhase.Done, false, "The " + formatLabel + " file was written.");
        }

        if (state.Writing)
        {
            return new ExportStatus(ExportPhase.Writing, false, string.Empty);
        }

        bool target = TargetValid(state);
        if (state.WriteError != null)
        {
            // A retry after a failed write needs a rendered preview and a valid target.
            return new ExportStatus(ExportPhase.Failed, preview != null && target,
                "The export failed. Try again, or change the options.");
        }

        if (state.PrepareError != null)
        {
            return new ExportStatus(ExportPhase.PrepareFailed, false,
                "The " + formatLabel + " document could not be rendered: " + state.PrepareError.Message);
        }

        if (state.Checking || preview == null)
        {
            // While a new render runs but an earlier preview exists and the target is valid, the
            // flag is true, so the panel can still write that earlier preview.
            return new ExportStatus(ExportPhase.Checking, preview != null && target,
                "Rendering the " + formatLabel + " preview…");
        }

        if (string.IsNullOrWhiteSpace(state.TargetFileName))
        {
            return new ExportStatus(ExportPhase.NoTarget, false, "Choose where to save the file.");
        }

        if (state.TargetExists && !state.Overwrite)
        {
            return new ExportStatus(ExportPhase.NoTarget, false,
                "A file with that name exists. Allow replacing it to continue.");
        }

        // Required issues change only the wording, never the phase. One required issue shows its
        // own message, several show a count, and recommended issues are mentioned only when no
        // required issue exists.
        var errors = preview.Issues.Where(issue => issue.Level == ExportIssueLevel.Required).ToList();
        int recommended = preview.Issues.Count(issue => issue.Level == ExportIssueLevel.Recommended);

        if (errors.Count == 1)
        {
            return new ExportStatus(ExportPhase.Ready, true, errors[0].Message + " The file can be written, but a repository will reject it until it is filled in.");
        }

        if (errors.Count > 1)
        {
            return new ExportStatus(ExportPhase.Ready, true,
                $"{errors.Count} required fields are empty. The file can be written, but a repository will reject it until they are filled in.");
        }

        if (recommended > 0)
        {
            string note = recommended == 1
                ? "1 recommended field is empty."
                : $"{recommended} recommended fields are empty.";
            return new ExportStatus(ExportPhase.Ready, true, "Ready to export. " + note);
        }

        // The caller's readyText is used only when the preview has no issues at all.
        return new ExportStatus(ExportPhase.Ready, true, readyText ?? "Ready to export.");
    }

    /// <summary>
    /// Matches the two NoTarget checks: a non-blank name, and either no existing file or permission
    /// to replace it.
    /// </summary>
    private static bool TargetValid(ExportState state)
        => !string.IsNullOrWhiteSpace(state.TargetFileName) && (!state.TargetExists || state.Overwrite);

    /// <summary>
    /// The settings that decide what the written file contains and how it is
    /// shaped. Overwrite only says what to do about a file already on disk, so
    /// it is left out.
    /// </summary>
    public static string Fingerprint(DatasetExportSettings settings)
    {
        // Two settings that differ only in Overwrite give the same string, so a change to that
        // choice alone does not count as a change of file contents. settings must not be null,
        // because the node is assumed to exist.
        var node = JsonSerializer.SerializeToNode(settings)!.AsObject();
        node.Remove(nameof(DatasetExportSettings.Overwrite));
        return node.ToJsonString();
    }

    /// <summary>
    /// How many settings have been changed from the default settings. The
    /// target, the naming, the overwrite choice and the column entries are
    /// not counted.
    /// </summary>
    public static int ChangedOptionCount(DatasetExportSettings settings)
    {
        // Each top-level property is compared by its JSON text, so a nested value counts as one
        // change however many of its parts differ.
        var current = JsonSerializer.SerializeToNode(settings)!.AsObject();
        var defaults = JsonSerializer.SerializeToNode(new DatasetExportSettings())!.AsObject();

        int changed = 0;
        foreach (var item in current)
        {
            // Keys are compared with the nameof values in UncountedOptions, so the skip only works
            // while the serialised names equal the property names.
            if (UncountedOptions.Contains(item.Key))
            {
                continue;
            }

            // Both sides use ?., so null against null is equal, while null against any value
            // counts as a change.
            if (item.Value?.ToJsonString() != defaults[item.Key]?.ToJsonString())
            {
                changed++;
            }
        }

        return changed;
    }

    /// <summary>
    /// Whether one setting is on its default value, so the panel can say so
    /// and offer nothing to reset.
    /// </summary>
    public static bool IsDefault(DatasetExportSettings settings, string propertyName)
    {
        var current = JsonSerializer.SerializeToNode(settings)!.AsObject();
        var defaults = JsonSerializer.SerializeToNode(new DatasetExportSettings())!.AsObject();

        // A name found in neither node gives null on both sides, so an unknown propertyName
        // reports as default.
        return current[propertyName]?.ToJsonString() == defaults[propertyName]?.ToJsonString();
    }

    /// <summary>
    /// Puts every resettable setting back to the value a new <see cref="DatasetExportSettings"/>
    /// carries.
    /// </summary>
    public static void ResetToDefaults(DatasetExportSettings settings)
    {
        // Only properties listed in Resets are reset. Target, DatasetName, Columns and the other
        // unlisted settings keep their values.
        var defaults = new DatasetExportSettings();
        foreach (var reset in Resets.Values)
        {
            reset(settings, defaults);
        }
    }

    /// <summary>
    /// Puts one named setting back to its default, the way its own "use the
    /// default" toggle does.
    /// </summary>
    public static void UseDefault(DatasetExportSettings settings, string propertyName)
    {
        // Names that are not in Resets are ignored, so the call does nothing for them.
        if (Resets.TryGetValue(propertyName, out var reset))
        {
            reset(settings, new DatasetExportSettings());
        }
    }

    /// <summary>
    /// Blocking wins over the code. Any code not in NoteCodes, including unknown ones, is treated
    /// as Change. RowSeverity takes the Min of these values, so which value counts as worst depends
    /// on the order of the ExportSeverity members.
    /// </summary>
    public static ExportSeverity Severity(DatasetExportDiagnostic diagnostic)
    {
        if (diagnostic.Blocking)
        {
            return ExportSeverity.Block;
        }

        return NoteCodes.Contains(diagnostic.Code) ? ExportSeverity.Note : ExportSeverity.Change;
    }

    /// <summary>
    /// Whether a code reports a value that was widened, cut, rounded, or
    /// otherwise changed, as opposed to a note about the file as a whole.
    /// </summary>
    public static bool IsChangeCode(string code)
        => ChangeCodes.Contains(code) || code.StartsWith("Omitted", StringComparison.Ordinal);

    /// <summary>
    /// Any negative column means the diagnostic concerns the whole frame. For example, -1 gives
    /// null and 0 gives 0.
    /// </summary>
    public static int? ColumnOf(DatasetExportDiagnostic diagnostic)
    {
        int? column = diagnostic.Column;
        return column is >= 0 ? column : null;
    }

    /// <summary>
    /// Offers a one-step settings change only for blocking diagnostics. It returns null when the
    /// setting already holds the value the fix would set, so the panel never offers a fix that
    /// changes nothing. Each fix pairs a label with an action that changes a target settings
    /// object.
    /// </summary>
    public static ExportFix? Fix(DatasetExportDiagnostic diagnostic, DatasetExportSettings settings)
    {
        if (!diagnostic.Blocking)
        {
            return null;
        }

        // Only the Csv target counts as web metadata here.
        bool isSpss = settings.Target is DatasetExportTarget.Sav or DatasetExportTarget.Zsav;
        bool isWebMetadata = settings.Target is DatasetExportTarget.Csv;
        int? column = ColumnOf(diagnostic);

        switch (diagnostic.Code)
        {
            case MissingValuesNotRepresentable:
                return settings.KeepUnrepresentableMissingColumns
                    ? null
                    : new ExportFix("Keep the extra reasons in a companion column",
                        target => target.KeepUnrepresentableMissingColumns = true);

            // Three messages share this code. Strict reading rejects a code the
            // target cannot encode; strict writing rejects labels and names the
            // file cannot carry; otherwise the reason is carried off the column.
            case "TargetRepresentation":
                // These prefixes are compared ordinally against the writer's message text, so a
                // change in that wording sends the diagnostic to the companion-column branch
                // below.
                if (diagnostic.Message.StartsWith("Strict native conversion", StringComparison.Ordinal)
                    || diagnostic.Message.StartsWith("Strict SPSS", StringComparison.Ordinal))
                {
                    return settings.StrictMissingCodes
                        ? new ExportFix("Reassign missing codes", target => target.StrictMissingCodes = false)
                        : null;
                }

                return settings.KeepUnrepresentableMissingColumns
                    ? null
                    : new ExportFix("Keep the extra reasons in a companion column",
                        target => target.KeepUnrepresentableMissingColumns = true);

            case "ValueLabelsOmitted":
                // A SAS dataset can put value labels into a separate catalog. Other targets can
                // only drop the labels by turning off strict metadata.
                if (settings.Target == DatasetExportTarget.Sas7bdat)
                {
                    return settings.IncludeSasCatalog
                        ? null
                        : new ExportFix("Write the value labels to a companion catalog",
                            target => target.IncludeSasCatalog = true);
                }

                return settings.StrictMetadata
                    ? new ExportFix("Write without value labels", target => target.StrictMetadata = false)
                    : null;

            case "UnmappedSourceMetadata":
                return settings.StrictMetadata
                    ? new ExportFix("Leave unmapped source metadata out", target => target.StrictMetadata = false)
                    : null;

            case "Representation":
                // This code gets a fix only for SPSS and CSV targets while strict metadata is on.
                // For any other target it returns null.
                if (isSpss && settings.StrictMetadata)
                {
                    return new ExportFix("Shorten to fit", target => target.StrictMetadata = false);
                }

                if (isWebMetadata && settings.StrictMetadata)
                {
                    return new ExportFix("Leave the unsupported metadata out", target => target.StrictMetadata = false);
                }

                return null;

            case "ExcelPrecisionLoss":
                return settings.RejectExcelPrecisionLoss
                    ? new ExportFix("Write such numbers as text", target => target.RejectExcelPrecisionLoss = false)
                    : null;

            case "EncodingUnknown":
                // A null EncodingName selects the format's default, so the fix is offered only
                // when an explicit encoding is set.
                return settings.EncodingName != null
                    ? new ExportFix("Use the format's default encoding", target => target.EncodingName = null)
                    : null;

            case "DatasetNameInvalid":
                // The name is sanitised to the length limit of the current target. If sanitising
                // leaves it unchanged, no fix is offered. The label and the action both use this
                // computed name.
                string sanitized = SasNames.Sanitize(settings.DatasetName, SasNames.MaxLength(settings.Target));
                return sanitized != settings.DatasetName
                    ? new ExportFix("Use " + sanitized, target => target.DatasetName = sanitized)
                    : null;

            case "SpssFormatOverrideIncomplete":
                // The column whose format is incomplete comes from the
                // diagnostic rather than from the message.
                if (column is not int formatColumn
                    || !settings.Columns.TryGetValue(formatColumn, out var formatHint)
                    || !HasSpssFormat(formatHint))
                {
                    return null;
                }

                // The fix clears all six SPSS format fields of that column, not just the
                // incomplete one.
                return new ExportFix("Use the default format", target => ClearSpssFormats(target, formatColumn));

            case "StataStorageTypeUnknown":
                // A fix is offered only when the diagnostic names a column whose entry sets a
                // Stata storage type.
                if (column is not int storageColumn
                    || !settings.Columns.TryGetValue(storageColumn, out var storageHint)
                    || storageHint.StataStorageType == null)
                {
                    return null;
                }

                return new ExportFix("Use automatic storage", target => ClearStorage(target, storageColumn));

            default:
                // On a CSV target with strict metadata, any code beginning "Omitted" gets the same
                // fix as Representation.
                return isWebMetadata && settings.StrictMetadata && diagnostic.Code.StartsWith("Omitted", StringComparison.Ordinal)
                    ? new ExportFix("Leave the unsupported metadata out", target => target.StrictMetadata = false)
                    : null;
        }
    }

    /// <summary>True when the entry carries any SPSS format field.</summary>
    private static bool HasSpssFormat(DatasetExportColumn hint) =>
        hint.SpssPrintType != null || hint.SpssPrintWidth != null || hint.SpssPrintDecimals != null
        || hint.SpssWriteType != null || hint.SpssWriteWidth != null || hint.SpssWriteDecimals != null;

    /// <summary>
    /// Removes every SPSS format field the entry carries, then drops the
    /// entry if nothing of it remains.
    /// </summary>
    private static void ClearSpssFormats(DatasetExportSettings settings, int column)
    {
        if (settings.Columns.TryGetValue(column, out var hint))
        {
            hint.SpssPrintType = null;
            hint.SpssPrintWidth = null;
            hint.SpssPrintDecimals = null;
            hint.SpssWriteType = null;
            hint.SpssWriteWidth = null;
            hint.SpssWriteDecimals = null;
            // Pruning afterwards removes an entry that held only format fields, so no empty entry
            // stays in Columns.
            Prune(settings, column);
        }
    }

    /// <summary>
    /// Clears only the Stata storage type; the entry remains if other fields are still set.
    /// </summary>
    private static void ClearStorage(DatasetExportSettings settings, int column)
    {
        if (settings.Columns.TryGetValue(column, out var hint))
        {
            hint.StataStorageType = null;
            Prune(settings, column);
        }
    }

    /// <summary>
    /// Drops a column's entry once nothing of it remains.
    /// </summary>
    public static void Prune(DatasetExportSettings settings, int column)
    {
        // Entries that still hold any field are kept.
        if (settings.Columns.TryGetValue(column, out var hint) && IsEmpty(hint))
        {
            settings.Columns.Remove(column);
        }
    }

    /// <summary>
    /// Prune treats an entry as empty only when all eleven fields listed here are null.
    /// </summary>
    public static bool IsEmpty(DatasetExportColumn hint)
        => hint.StringWidth == null && hint.Format == null && hint.FormatWidth == null
            && hint.FormatDecimals == null && hint.StataStorageType == null
            && hint.SpssPrintType == null && hint.SpssPrintWidth == null && hint.SpssPrintDecimals == null
            && hint.SpssWriteType == null && hint.SpssWriteWidth == null && hint.SpssWriteDecimals == null;

    public static IReadOnlyList<ExportBlocker> Blockers(DatasetExportReport report, DatasetExportSettings settings,
        IReadOnlyList<Interaction.ExportColumnInfo> columns)
    {
        // ToDictionary throws on repeated Index values, so column indexes must be unique. A column
        // missing from this list gets a null name.
        var names = columns.ToDictionary(column => column.Index, column => column.Name);

        // Frame-level blockers sort first as column -1. OrderBy is stable, so blockers on the same
        // column keep the report's order.
        return report.Diagnostics.Where(item => item.Blocking)
            .Select(item => new ExportBlocker(ColumnOf(item),
                ColumnOf(item) is int column ? names.GetValueOrDefault(column) : null,
                item.Code, item.Message, Fix(item, settings)))
            .OrderBy(blocker => blocker.Column ?? -1)
            .ToList();
    }

    /// <summary>
    /// Frame-level diagnostics are left out. Each list keeps the report's order, and columns
    /// without diagnostics have no key.
    /// </summary>
    public static Dictionary<int, List<DatasetExportDiagnostic>> ByColumn(DatasetExportReport report)
    {
        var result = new Dictionary<int, List<DatasetExportDiagnostic>>();
        foreach (var diagnostic in report.Diagnostics)
        {
            if (ColumnOf(diagnostic) is not int column)
            {
                continue;
            }

            if (!result.TryGetValue(column, out var list))
            {
                result[column] = list = [];
            }

            list.Add(diagnostic);
        }

        return result;
    }

    /// <summary>
    /// Includes blocking frame-level diagnostics as well as notes.
    /// </summary>
    public static IReadOnlyList<DatasetExportDiagnostic> FrameLevel(DatasetExportReport report)
        => report.Diagnostics.Where(item => ColumnOf(item) == null).ToList();

    /// <summary>
    /// An empty list gives null rather than a severity.
    /// </summary>
    public static ExportSeverity? RowSeverity(IReadOnlyList<DatasetExportDiagnostic> diagnostics)
        => diagnostics.Count == 0 ? null : diagnostics.Min(Severity);

    /// <summary>
    /// For example, three diagnostics give "&lt;first description&gt; and 2 more".
    /// </summary>
    public static string RowSummary(IReadOnlyList<DatasetExportDiagnostic> diagnostics) => diagnostics.Count switch
    {
        0 => string.Empty,
        1 => Describe(diagnostics[0]),
        _ => $"{Describe(diagnostics[0])} and {diagnostics.Count - 1} more",
    };

    /// <summary>
    /// For example, a diagnostic with Count 1500 reads "&lt;message&gt; (1,500 values)". A Count of
    /// 1 or less shows the message alone.
    /// </summary>
    public static string Describe(DatasetExportDiagnostic diagnostic)
        => diagnostic.Count > 1 ? $"{diagnostic.Message} ({diagnostic.Count:N0} values)" : diagnostic.Message;

    /// <summary>
    /// Changes and blocking count columns, not diagnostics, so a column with both a blocker and a
    /// change is counted in both. Notes counts frame-level non-blocking diagnostics, whatever their
    /// severity.
    /// </summary>
    public static (int Changes, int Blocking, int Notes) Counts(DatasetExportReport report)
    {
        var byColumn = ByColumn(report);
        int blocking = byColumn.Count(entry => entry.Value.Any(item => item.Blocking));
        int changes = byColumn.Count(entry => entry.Value.Any(item => !item.Blocking && Severity(item) == ExportSeverity.Change));
        int notes = FrameLevel(report).Count(item => !item.Blocking);
        return (changes, blocking, notes);
    }

    /// <summary>
    /// CSVW states that a delimited file carries codes. The generic
    /// diagnostic names the binary Frictionless case as well, so the wording
    /// is specialised here rather than changed in the shared code.
    /// </summary>
    public static IReadOnlyList<DatasetExportDiagnostic> WithCsvwMetadata(IReadOnlyList<DatasetExportDiagnostic> diagnostics)
        => diagnostics.Select(diagnostic => diagnostic.Code == "MetadataNotStored"
            ? diagnostic with { Message = "The CSV holds codes. Variable labels, value labels, and the labels of missing values are in the CSV on the Web metadata; display formats are not stored." }
            : diagnostic).ToList();

    /// <summary>
    /// Report notes come first, with no scope. Written diagnostics follow, scoped by column name,
    /// and one equal to any report diagnostic is skipped. That includes column-level report
    /// diagnostics, which are recorded as seen but never added as notes.
    /// </summary>
    public static IReadOnlyList<Interaction.ImportNote> Notes(DatasetExportReport? report,
        IReadOnlyList<DatasetExportDiagnostic>? written, IReadOnlyList<Interaction.ExportColumnInfo> columns)
    {
        var notes = new List<Interaction.ImportNote>();
        var seen = new HashSet<DatasetExportDiagnostic>();

        if (report != null)
        {
            foreach (var diagnostic in report.Diagnostics)
            {
                seen.Add(diagnostic);
                if (!diagnostic.Blocking && ColumnOf(diagnostic) == null)
                {
                    notes.Add(ToNote(diagnostic, null));
                }
            }
        }

        if (written != null)
        {
            var names = columns.ToDictionary(column => column.Index, column => column.Name);

            foreach (var diagnostic in written)
            {
                if (seen.Add(diagnostic))
                {
                    notes.Add(ToNote(diagnostic, ColumnOf(diagnostic) is int column ? names.GetValueOrDefault(column) : null));
                }
            }
        }

        return notes;
    }

    /// <summary>
    /// Maps the three export severities to note severities. Anything outside Block and Change
    /// becomes Note.
    /// </summary>
    private static Interaction.ImportNote ToNote(DatasetExportDiagnostic diagnostic, string? scope)
    {
        var severity = Severity(diagnostic) switch
        {
            ExportSeverity.Block => Interaction.NoteSeverity.Block,
            ExportSeverity.Change => Interaction.NoteSeverity.Change,
            _ => Interaction.NoteSeverity.Note,
        };

        return new Interaction.ImportNote(Describe(diagnostic), scope, diagnostic.Code, severity, null);
    }

    /// <summary>
    /// For example, (2, 0) gives "2 variables have changes.", (1, 3) gives "1 variable has changes.
    /// 3 notes about the file.", and (0, 0) falls back to the closing sentence.
    /// </summary>
    public static string NotesSummary(int changedVariables, int notes)
    {
        string changes = changedVariables switch
        {
            0 => string.Empty,
            1 => "1 variable has changes.",
            _ => $"{changedVariables:N0} variables have changes.",
        };

        string noted = notes switch
        {
            0 => string.Empty,
            1 => "1 note about the file.",
            _ => $"{notes:N0} notes about the file.",
        };

        string joined = string.Join(" ", new[] { changes, noted }.Where(part => part.Length > 0));

        return joined.Length > 0 ? joined : "Nothing changes and the writer left no notes.";
    }

    /// <summary>
    /// Read only by IsChangeCode, which also accepts any code beginning "Omitted". Severity does
    /// not use this set.
    /// </summary>
    private static readonly HashSet<string> ChangeCodes = new(StringComparer.Ordinal)
    {
        "TextTruncated",
        "CharacterValuesTruncated",
        "NumericValuesRounded",
        "NullStringWrittenAsBlank",
        "ValueLabelsOmitted",
        "MissingCompanionKeptSeparate",
        "NumberAsText",
        "TemporalAsText",
        "MissingCompanionOmitted",
        "BinaryAsBase64",
        "RowsSplitAcrossSheets",
        "NullEmptyAmbiguity",
        "NullValueAmbiguity",
    };

    /// <summary>
    /// Severity reports these codes as Note when they are not blocking. Every other non-blocking
    /// code becomes Change.
    /// </summary>
    private static readonly HashSet<string> NoteCodes = new(StringComparer.Ordinal)
    {
        "SourceEvidenceNotExported",
        "SourceEvidenceNotWritten",
        "MetadataNotStored",
        "V5RowCountCandidates",
        "MemberNameGenerated",
        "ExtendedCharacterKeyProfile",
    };

    /// <summary>
    /// Property names skipped by ChangedOptionCount. They must match the serialised keys for the
    /// skip to take effect.
    /// </summary>
    private static readonly HashSet<string> UncountedOptions = new(StringComparer.Ordinal)
    {
        nameof(DatasetExportSettings.Target),
        nameof(DatasetExportSettings.Language),
        nameof(DatasetExportSettings.DatasetName),
        nameof(DatasetExportSettings.Overwrite),
        nameof(DatasetExportSettings.Columns),
        nameof(DatasetExportSettings.Extension),
    };

    /// <summary>
    /// Each resettable setting's own version of "use the default", keyed by
    /// the same property name the shared settings model uses. Keeping the
    /// table here makes sure nothing can be reset that the panel does not
    /// know to display.
    /// </summary>
    private static readonly Dictionary<string, Action<DatasetExportSettings, DatasetExportSettings>> Resets
        = new(StringComparer.Ordinal)
        {
            [nameof(DatasetExportSettings.EncodingName)] = (settings, defaults) => settings.EncodingName = defaults.EncodingName,
            [nameof(DatasetExportSettings.Compression)] = (settings, defaults) => settings.Compression = defaults.Compression,
            [nameof(DatasetExportSettings.StrictMetadata)] = (settings, defaults) => settings.StrictMetadata = defaults.StrictMetadata,
            [nameof(DatasetExportSettings.StrictMissingCodes)] = (settings, defaults) => settings.StrictMissingCodes = defaults.StrictMissingCodes,
            [nameof(DatasetExportSettings.KeepUnrepresentableMissingColumns)] = (settings, defaults) => settings.KeepUnrepresentableMissingColumns = defaults.KeepUnrepresentableMissingColumns,
            [nameof(DatasetExportSettings.IncludeCompanions)] = (settings, defaults) => settings.IncludeCompanions = defaults.IncludeCompanions,
            [nameof(DatasetExportSettings.IncludeSasCatalog)] = (settings, defaults) => settings.IncludeSasCatalog = defaults.IncludeSasCatalog,
            [nameof(DatasetExportSettings.CsvDelimiter)] = (settings, defaults) => settings.CsvDelimiter = defaults.CsvDelimiter,
            [nameof(DatasetExportSettings.CsvBom)] = (settings, defaults) => settings.CsvBom = defaults.CsvBom,
            [nameof(DatasetExportSettings.IncludeHeaders)] = (settings, defaults) => settings.IncludeHeaders = defaults.IncludeHeaders,
            [nameof(DatasetExportSettings.CsvNewLine)] = (settings, defaults) => settings.CsvNewLine = defaults.CsvNewLine,
            [nameof(DatasetExportSettings.CsvNull)] = (settings, defaults) => settings.CsvNull = defaults.CsvNull,
            [nameof(DatasetExportSettings.WorksheetName)] = (settings, defaults) => settings.WorksheetName = defaults.WorksheetName,
            [nameof(DatasetExportSettings.SplitWorksheets)] = (settings, defaults) => settings.SplitWorksheets = defaults.SplitWorksheets,
            [nameof(DatasetExportSettings.ShadeMissingCells)] = (settings, defaults) => settings.ShadeMissingCells = defaults.ShadeMissingCells,
            [nameof(DatasetExportSettings.RejectExcelPrecisionLoss)] = (settings, defaults) => settings.RejectExcelPrecisionLoss = defaults.RejectExcelPrecisionLoss,
        };
}
