/*
 * Judges whether each part of a data package is ready to write, and turns per-part check results
 * into status labels, blocker lists, notes and one overall export status. A part's fingerprint
 * combines its options, language and owning dataset settings. A part counts as stale when the
 * stored fingerprint differs from a freshly computed one. Plan, Blockers, RequiredFields and Notes
 * all read the same map of per-part checks, and Evaluate merges their output with the UI state
 * into an ExportStatus. The option helpers compare a PackageOptions against a newly constructed
 * instance, either by JSON text or through a table of reset actions.
 */
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.Components.Export;
using ZentaNex.Blazor.Interaction;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZentaNex.Blazor.Components.Package;

public static class PackageReadiness
{
    /// <summary>
    /// Only parts with a target, metadata parts, dictionary parts and Csvw count as needing a
    /// check; Status reports any other included part as Ready with no check, and StaleParts never
    /// lists it.
    /// </summary>
    public static bool NeedsCheck(PackagePart part) => PackageLayout.HasTarget(part) || PackageLayout.IsMetadata(part) || PackageLayout.IsDictionary(part) || part == PackagePart.Csvw;

    public static string Fingerprint(PackagePart part, PackageContent content)
    {
        var settings = SettingsOf(part, content);

        return PackageFingerprints.For(part, content.Options, content.Language, settings);
    }

    public static DatasetExportSettings? SettingsOf(PackagePart part, PackageContent content)
    {
        // A part may draw its settings from another part; when that owning part has no target, the
        // fingerprint is computed with null settings.
        var owner = PackageLayout.SettingsPart(part);
        return PackageLayout.HasTarget(owner) ? content.SettingsFor(owner) : null;
    }

    public static IReadOnlyList<PackagePart> IncludedParts(PackageOptions options) => PackageLayout.Included(options);

    /// <summary>
    /// A part with no stored fingerprint compares null against the fresh string, so it counts as
    /// stale until a check records one.
    /// </summary>
    public static IReadOnlyList<PackagePart> StaleParts(PackageContent content, IReadOnlyDictionary<PackagePart, string> checkedFingerprints) => IncludedParts(content.Options).Where(part => NeedsCheck(part) && checkedFingerprints.GetValueOrDefault(part) != Fingerprint(part, content)).ToList();

    /// <summary>
    /// An included part with no check entry is treated as not blocked.
    /// </summary>
    public static IReadOnlyList<PackagePart> BlockedParts(IReadOnlyDictionary<PackagePart, PackagePartCheck> checks, PackageOptions options) => IncludedParts(options).Where(part => checks.GetValueOrDefault(part)?.Blocked ?? false).ToList();

    public static PackagePlan Plan(PackageContent content, IReadOnlyDictionary<PackagePart, PackagePartCheck> checks)
    {
        var options = content.Options;

        // When leaving blocked parts out is off, or nothing is blocked, the plan is built from
        // content.Options unchanged; otherwise the blocked parts are removed from the Snapshot
        // result, not from content.Options.
        if (options.LeaveOutBlockedParts)
        {
            var blocked = BlockedParts(checks, options);
            if (blocked.Count > 0)
            {
                options = options.Snapshot();
                options.Parts.ExceptWith(blocked);
            }
        }

        return PackageLayout.Plan(options, content.PackageName, content.Stem, content.DataSettings, content.HasValueLabels);
    }

    /// <summary>
    /// The order of the tests sets priority: an excluded part is Unchecked even if an error exists,
    /// an error beats any check result, and parts needing no check are Ready before a missing check
    /// is considered.
    /// </summary>
    public static PackagePartStatus Status(PackagePart part, bool included, PackagePartCheck? check, Exception? error, bool checking)
    {
        if (!included)
        {
            return new PackagePartStatus(part, PackagePartState.Unchecked, string.Empty);
        }

        if (error is not null)
        {
            return new PackagePartStatus(part, PackagePartState.Failed, "Could not check");
        }

        if (!NeedsCheck(part))
        {
            return new PackagePartStatus(part, PackagePartState.Ready, "Ready");
        }

        if (check is null)
        {
            // With no result yet, the part shows Checking only while a check runs; otherwise it
            // stays Unchecked with an empty label.
            return checking
                ? new PackagePartStatus(part, PackagePartState.Checking, "Checking…")
                : new PackagePartStatus(part, PackagePartState.Unchecked, string.Empty);
        }

        if (check.Blocked)
        {
            var blocked = BlockedVariables(check.Report);
            return new PackagePartStatus(part, PackagePartState.Blocked, blocked == 1 ? "1 blocked" : $"{blocked:N0} blocked");
        }

        // Only Recommended-level issues count as warnings here, for example two such issues give
        // "2 fields empty".
        var warnings = check.Issues.Count(issue => issue.Level == ExportIssueLevel.Recommended);
        return warnings > 0
            ? new PackagePartStatus(part, PackagePartState.Warn, warnings == 1 ? "1 field empty" : $"{warnings:N0} fields empty")
            : new PackagePartStatus(part, PackagePartState.Ready, "Ready");
    }

    private static int BlockedVariables(DatasetExportReport report)
    {
        // Counts distinct columns named by blocking diagnostics, but returns at least 1 when any
        // blocking diagnostic exists. For example, three blocking diagnostics, two on the same
        // column and one with no column, give one column and a result of 1; if none has a column
        // the result is still 1, and with no blocking diagnostics it is 0.
        var diagnostics = report.Diagnostics.Where(item => item.Blocking).ToList();
        var columns = diagnostics.Select(ExportReadiness.ColumnOf).Where(column => column.HasValue).Distinct().Count();
        return Math.Max(columns, diagnostics.Count > 0 ? 1 : 0);
    }

    // The package-level answers: the same blocker meaning the single export gives, kept per part so the list under the plan can name what is wrong and where.
    public static IReadOnlyList<PackageBlocker> Blockers(IReadOnlyDictionary<PackagePart, PackagePartCheck> checks, PackageContent content)
    {
        var result = new List<PackageBlocker>();

        // Indexing checks[part] directly is only done for parts BlockedParts returned, and those
        // all have a check entry whose Blocked is true.
        foreach (var part in BlockedParts(checks, content.Options))
        {
            foreach (var blocker in ExportReadiness.Blockers(checks[part].Report, content.SettingsFor(part), content.Columns))
            {
                result.Add(new PackageBlocker(part, blocker));
            }
        }

        return result;
    }

    /// <summary>
    /// Pairs each Recommended-level issue of every included metadata part with that part; parts
    /// without a check add nothing. Evaluate reports these as empty fields.
    /// </summary>
    public static IReadOnlyList<(PackagePart Part, ExportIssue Issue)> RequiredFields(IReadOnlyDictionary<PackagePart, PackagePartCheck> checks, PackageOptions options) => IncludedParts(options)
        .Where(PackageLayout.IsMetadata)
        .SelectMany(part => (checks.GetValueOrDefault(part)?.Issues ?? Array.Empty<ExportIssue>()).Where(issue => issue.Level == ExportIssueLevel.Recommended)
        .Select(issue => (part, issue)))
        .ToList();

    /// <summary>
    /// Builds notes per included part that has a check: first its report diagnostics, then its
    /// issues, then a pending-statistics note, each scoped to the part's display name; parts the
    /// built result left out are added last.
    /// </summary>
    public static IReadOnlyList<ImportNote> Notes(IReadOnlyDictionary<PackagePart, PackagePartCheck> checks, PackageContent content, PackageResult? result)
    {
        var notes = new List<ImportNote>();
        var included = IncludedParts(content.Options);

        foreach (var part in included)
        {
            var check = checks.GetValueOrDefault(part);
            if (check is null)
            {
                continue;
            }

            var name = PackageDisplay.Name(part, content.Options);
            var report = check.Report;

            if (report is not null)
            {
                // When Csvw is also included, the CSV data diagnostics are rewritten by
                // WithCsvwMetadata. The with expression gives a new report, so check.Report itself
                // is left as it was.
                if (part == PackagePart.CsvData && included.Contains(PackagePart.Csvw))
                {
                    report = report with { Diagnostics = ExportReadiness.WithCsvwMetadata(report.Diagnostics) };
                }

                foreach (var note in ExportReadiness.Notes(report, null, content.Columns))
                {
                    notes.Add(note with { Scope = name });
                }
            }

            foreach (var issue in check.Issues)
            {
                // Required issues become blocking notes, Recommended ones become Change notes, and
                // any other level becomes a plain Note.
                var severity = issue.Level switch
                {
                    ExportIssueLevel.Required => NoteSeverity.Block,
                    ExportIssueLevel.Recommended => NoteSeverity.Change,
                    _ => NoteSeverity.Note,
                };

                notes.Add(new ImportNote(issue.Message, name, null, severity, issue.FieldUri));
            }

            if (check.Summary is { StatisticsPending: true })
            {
                notes.Add(new ImportNote("Summary statistics are still being computed; the dictionary is written without them.", name, null, NoteSeverity.Note, null));
            }
        }

        if (result is not null)
        {
            foreach (var part in result.LeftOut)
            {
                notes.Add(new ImportNote(PackageDisplay.Name(part, content.Options) + " was left out: it could not be written as configured.", PackageDisplay.Name(part, content.Options), null, NoteSeverity.Change, null));
            }
        }

        return notes;
    }

    public static string NotesSummary(IReadOnlyList<ImportNote> notes)
    {
        if (notes.Count == 0)
        {
            return "Nothing to note.";
        }

        // Shows at most two messages; for example, five notes give the first two messages followed
        // by "And 3 more."
        var text = string.Join(" ", notes.Take(2).Select(note => note.Message));
        return notes.Count > 2 ? $"{text} And {notes.Count - 2:N0} more." : text;
    }

    /// <summary>
    /// Returns the first phase that applies, in this order: done, writing, build failure, check
    /// failure, checking, no parts, blocked, and then the three output-folder problems. Only after
    /// all of these does it report Ready.
    /// </summary>
    public static ExportStatus Evaluate(PackageState state, PackageOptions options, PackagePlan plan, IReadOnlyList<PackageBlocker> blockers, IReadOnlyList<(PackagePart Part, ExportIssue Issue)> requiredFields, PackageResult? result)
    {
        if (state.Done && result is not null)
        {
            return new ExportStatus(ExportPhase.Done, false, DoneText(options, result));
        }

        if (state.Building)
        {
            return new ExportStatus(ExportPhase.Writing, false, string.Empty);
        }

        var blockedParts = blockers.Select(blocker => blocker.Part).Distinct().ToList();
        // canBuild is worked out before the failure branches, so a failed build offers a retry
        // only when the target and plan are valid and no check is running.
        var canBuild = TargetValid(state) && plan.FileCount > 0
            && (blockedParts.Count == 0 || options.LeaveOutBlockedParts);

        if (state.BuildError is not null)
        {
            // Trailing periods are trimmed so the message does not end up with two periods before
            // "Try again".
            var detail = state.BuildError.Message.TrimEnd('.');
            return new ExportStatus(ExportPhase.Failed, canBuild && !state.Checking, $"The package could not be built: {detail}. Try again, or change the contents.");
        }

        if (state.CheckError is not null)
        {
            return new ExportStatus(ExportPhase.PrepareFailed, false, "A part cannot be prepared: " + state.CheckError.Message);
        }

        // Until the first check has finished, the status stays Checking even when no check is
        // running now.
        if (state.Checking || !state.CheckedOnce)
        {
            return new ExportStatus(ExportPhase.Checking, false, state.CheckedOnce ? "Checking the package again with the new options…" : "Checking the package…");
        }

        if (IncludedParts(options).Count == 0)
        {
            return new ExportStatus(ExportPhase.NoTarget, false, "Choose at least one part.");
        }

        // With LeaveOutBlockedParts on, blocked parts do not stop the build; they fall through and
        // are listed later as left out.
        if (blockedParts.Count is > 0 && !options.LeaveOutBlockedParts)
        {
            var message = blockedParts.Count == 1
                ? $"{PackageDisplay.Name(blockedParts[0], options)} blocks this package. Apply a fix above, leave {PackageDisplay.Name(blockedParts[0], options)} out, or change its options."
                : $"{blockedParts.Count} parts block this package. Apply a fix above, leave them out, or change their options.";
            return new ExportStatus(ExportPhase.Blocked, false, message);
        }

        if (string.IsNullOrWhiteSpace(state.OutputFolder))
        {
            return new ExportStatus(ExportPhase.NoTarget, false, "Choose where to save the package.");
        }

        if (state.ContainsSource)
        {
            return new ExportStatus(ExportPhase.NoTarget, false, "The package folder would contain the open document. Choose another folder.");
        }

        if (state.TargetExists && !state.Overwrite)
        {
            return new ExportStatus(ExportPhase.NoTarget, false, "A folder with this name already exists. Allow replacing it to continue.");
        }

        var folders = plan.FolderCount == 1 ? "1 folder" : $"{plan.FolderCount:N0} folders";
        // For example, FileCount 7, FolderCount 2 and a ZipName give the files label for 7, then "
        // in 2 folders, then zipped".
        var summary = PackageDisplay.FilesLabel(plan.FileCount) + (plan.FolderCount > 0 ? " in " + folders : string.Empty) + (plan.ZipName is null ? string.Empty : ", then zipped");
        var notes = new List<string> { "Ready to build. " + summary + "." };

        if (requiredFields.Count > 0)
        {
            var names = string.Join(", ", requiredFields.Select(entry => PackageDisplay.Name(entry.Part, options)).Distinct());
            notes.Add(requiredFields.Count == 1 ? "1 field is empty in " + names + "; the file is still written." : $"{requiredFields.Count} fields are empty in {names}; the files are still written.");
        }

        if (blockedParts.Count > 0)
        {
            var names = string.Join(", ", blockedParts.Select(part => PackageDisplay.Name(part, options)));
            notes.Add(blockedParts.Count == 1 ? names + " is left out as blocked." : names + " are left out as blocked.");
        }

        return new ExportStatus(ExportPhase.Ready, true, string.Join(" ", notes));
    }

    private static string DoneText(PackageOptions options, PackageResult result)
    {
        // The first sentence gives the file count and total size, and adds the zip size when a zip
        // file was produced.
        var notes = new List<string> { PackageDisplay.FilesLabel(result.Files.Count) + " written, " + ExportDisplay.FileSize(result.TotalBytes) + (result.ZipFile is { } zip ? ", zipped to " + ExportDisplay.FileSize(zip.Length) : string.Empty) + "." };
        var extra = new List<string>();
        if (options.Container == PackageContainer.BagIt)
        {
            extra.Add("the bag manifests");
        }

        if (options.Parts.Contains(PackagePart.RoCrate))
        {
            extra.Add("the RO-Crate manifest");
        }

        if (options.Parts.Any(PackageLayout.IsPreservation))
        {
            extra.Add("the preservation metadata");
        }

        if (extra.Count > 0)
        {
            // Joins the checksum locations in plain English: one name as is, two with "and", and
            // three as "a, b, and c".
            var list = extra.Count switch { 1 => extra[0], 2 => extra[0] + " and " + extra[1], _ => string.Join(", ", extra.Take(extra.Count - 1)) + ", and " + extra[^1] };
            notes.Add($"Checksums are in {list}.");
        }

        notes.Add(result.LeftOut.Count switch { 0 => "Nothing was left out.", 1 => PackageDisplay.Name(result.LeftOut[0], options) + " was left out.", _ => $"{result.LeftOut.Count} parts were left out." });
        return string.Join(" ", notes);
    }

    /// <summary>
    /// Applies the same three folder conditions that Evaluate reports one by one as NoTarget
    /// messages.
    /// </summary>
    private static bool TargetValid(PackageState state) => !string.IsNullOrWhiteSpace(state.OutputFolder) && !state.ContainsSource && (!state.TargetExists || state.Overwrite);

    // Whether the package options differ from every preset.
    public static bool Edited(PackageOptions options) => !PackagePresets.Matches(options);

    // How many settings the reader has changed from before anything was decided.
    public static int ChangedOptionCount(PackageOptions options, IEnumerable<DatasetExportSettings> dataSettings)
    {
        // Serializes the options and a fresh instance, and counts top-level properties whose JSON
        // text differs. A property missing from the baseline compares against null, so it counts
        // whenever its own value is non-null. The dataset settings' own change counts are then
        // added.
        var node = JsonSerializer.SerializeToNode(options)!.AsObject();
        var baseline = JsonSerializer.SerializeToNode(new PackageOptions())!.AsObject();
        var changed = 0;

        foreach (var member in node)
        {
            if (UncountedOptions.Contains(member.Key))
            {
                continue;
            }

            if (member.Value?.ToJsonString() != baseline[member.Key]?.ToJsonString())
            {
                changed++;
            }
        }

        return changed + dataSettings.Sum(ExportReadiness.ChangedOptionCount);
    }

    public static bool IsDefault(PackageOptions options, string propertyName)
    {
        // A property name absent from both objects gives null on both sides, so it reads as
        // default.
        var node = JsonSerializer.SerializeToNode(options)!.AsObject();
        var baseline = JsonSerializer.SerializeToNode(new PackageOptions())!.AsObject();
        return node[propertyName]?.ToJsonString() == baseline[propertyName]?.ToJsonString();
    }

    // Puts a single field back to its default value.
    public static void UseDefault(PackageOptions options, string propertyName)
    {
        // Names missing from Resets are ignored. A fresh PackageOptions supplies the default value
        // for each call.
        if (Resets.TryGetValue(propertyName, out var reset))
        {
            reset(options, new PackageOptions());
        }
    }

    public static void ResetToDefaults(PackageOptions options, IEnumerable<DatasetExportSettings> dataSettings)
    {
        var defaults = new PackageOptions();
        // Only the properties in Resets are reset, so Purpose, Container, Zip and Parts keep their
        // current values.
        foreach (var reset in Resets.Values)
        {
            reset(options, defaults);
        }

        foreach (var settings in dataSettings)
        {
            ExportReadiness.ResetToDefaults(settings);
        }
    }

    // The choice of content is a package-wide choice rather than a synthesis setting, so changing what is included does not count as changed settings.
    private static readonly HashSet<string> UncountedOptions = new(StringComparer.Ordinal) { nameof(PackageOptions.Purpose), nameof(PackageOptions.Container), nameof(PackageOptions.Zip), nameof(PackageOptions.Parts) };

    /// <summary>
    /// Each entry copies one property from the defaults instance onto the target options;
    /// UseDefault and ResetToDefaults both use this table.
    /// </summary>
    private static readonly Dictionary<string, Action<PackageOptions, PackageOptions>> Resets = new(StringComparer.Ordinal)
    {
        [nameof(PackageOptions.BagChecksum)] = (options, defaults) => options.BagChecksum = defaults.BagChecksum,
        [nameof(PackageOptions.LeaveOutBlockedParts)] = (options, defaults) => options.LeaveOutBlockedParts = defaults.LeaveOutBlockedParts,
        [nameof(PackageOptions.SourceOrganization)] = (options, defaults) => options.SourceOrganization = defaults.SourceOrganization,
        [nameof(PackageOptions.ExternalDescription)] = (options, defaults) => options.ExternalDescription = defaults.ExternalDescription,
        [nameof(PackageOptions.ReadmeDatasetInformation)] = (options, defaults) => options.ReadmeDatasetInformation = defaults.ReadmeDatasetInformation,
        [nameof(PackageOptions.ReadmeFileList)] = (options, defaults) => options.ReadmeFileList = defaults.ReadmeFileList,
        [nameof(PackageOptions.DdiAgencyId)] = (options, defaults) => options.DdiAgencyId = defaults.DdiAgencyId,
        [nameof(PackageOptions.DdiCodebookVersion)] = (options, defaults) => options.DdiCodebookVersion = defaults.DdiCodebookVersion,
        [nameof(PackageOptions.IncludeVariables)] = (options, defaults) => options.IncludeVariables = defaults.IncludeVariables,
        [nameof(PackageOptions.DocumentCitation)] = (options, defaults) => options.DocumentCitation = defaults.DocumentCitation,
    };
}
