/*
 * Coordinates curation checks against the open data file. The constructor validates the injected
 * checks against CurationCheckIds and orders them. RunAsync freezes the document into serialised
 * snapshots, rebuilds independent copies on the thread pool and hands them to CurationRunner,
 * while per-check start and finish callbacks and a 100 ms poller marshal progress back through the
 * caller's dispatch delegate. Results land in the shared CurationTestState list, where stored
 * dismissals split each check's findings into active and dismissed; dismissals, toggles and
 * file-scoped dictionary words are written to CurationStateStore through the edit service, and
 * fixes become session fixes that UndoAsync can reverse. IsRunning and IsApplyingChange gate
 * CanModify so runs and changes do not overlap, DocumentGeneration comparisons drop late updates
 * once the file changes, and file open and close events reset all run state.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Services;
using System.Diagnostics;
using System.Text.Json;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Orchestrates curation checks for the open dataset: registry, latest-run state, toggles,
/// the run itself, dismissals, and fixes. The dismissals and toggles live in
/// <see cref="CurationStateStore"/> so they persist with the open file.
/// </summary>
public sealed class CurationViewService : IDisposable
{
    /// <summary>
    /// Caps RunRecentFindings: RecordCompletion takes at most 12 findings from one check and then
    /// trims the list back to 12, so a check with 30 findings contributes only its first 12 and
    /// pushes older entries out.
    /// </summary>
    private const int RecentFindingLimit = 12;
    /// <summary>
    /// Budget for each synchronous stretch of snapshot capture in RunAsync; after 40 ms of
    /// capturing, the loop yields to the caller's context before continuing, so a large document
    /// does not hold the dispatcher for the whole capture.
    /// </summary>
    private const int SnapshotSliceMilliseconds = 40;
    /// <summary>
    /// One state per registered check, in display order; the list itself is fixed after
    /// construction, while each entry's findings, enablement and run state change as runs,
    /// dismissals and fixes happen.
    /// </summary>
    private readonly List<CurationTestState> tests;
    private readonly DataFileService dataFileService;
    private readonly EditService editService;
    private readonly CurationFixApplier fixApplier;
    private readonly CurationStateStore stateStore;
    private readonly IPreferencesService preferencesService;
    private readonly CurationRunTracker runTracker;
    /// <summary>
    /// Set for the duration of RunAsync and cleared in its finally block; CancelRun reads it, so
    /// null means no run is in progress.
    /// </summary>
    private CancellationTokenSource runCancellation;
    /// <summary>
    /// Completed once a run has fully unwound; CancelRunAndWaitAsync awaits it so the caller knows
    /// the run's last state updates have already been made.
    /// </summary>
    private TaskCompletionSource runCompletion;
    /// <summary>
    /// Exists only while ApplyFixAsync or UndoAsync is writing; CancelRunAndWaitAsync waits on it
    /// before cancelling a run.
    /// </summary>
    private TaskCompletionSource changeCompletion;
    /// <summary>
    /// Fixes applied since the file was opened, each carrying what UndoAsync needs to reverse it
    /// and reopen its findings; ResetRunState clears it.
    /// </summary>
    private readonly List<CurationSessionFix> sessionFixes = [];
    private readonly List<CurationRunActivity> runActivity = [];
    private readonly List<CurationRecentFinding> runRecentFindings = [];
    /// <summary>
    /// Ids of checks whose outcome the current run applied; the run-scoped counts and pass totals
    /// consider only these checks.
    /// </summary>
    private readonly HashSet<int> runCompletedCheckIds = [];
    /// <summary>
    /// Detached copy of one entity taken on the caller's thread: scalar fields go into a fresh
    /// EntityResponse and each property value becomes serialised bytes, so the worker can rebuild
    /// independent objects without reading the live document.
    /// </summary>
    private sealed record FrozenEntity(EntityResponse Scalars, List<FrozenProperty> Properties)
    {
        public Guid Id => Scalars.Id;

        /// <summary>
        /// Starts the copy with an empty property list and records each value's runtime type next
        /// to its bytes, because DeserializeClone needs the concrete type to rebuild the value.
        /// </summary>
        public static FrozenEntity Capture(EntityResponse entity)
        {
            var scalars = new EntityResponse
            {
                Id = entity.Id,
                ShapeUri = entity.ShapeUri,
                CreatedAt = entity.CreatedAt,
                UpdatedAt = entity.UpdatedAt,
                Version = entity.Version,
                PublishedAt = entity.PublishedAt,
                IsPublished = entity.IsPublished,
                Properties = []
            };
            var properties = new List<FrozenProperty>(entity.Properties.Count);
            foreach (var property in entity.Properties)
            {
                properties.Add(new FrozenProperty(
                    property.CreatedAt,
                    property.UpdatedAt,
                    property.CreatedByUserId,
                    property.UpdatedByUserId,
                    property.Etag,
                    property.UserEditable,
                    property.Value.GetType(),
                    MetapropertySerialization.SerializeClone(property.Value)));
            }

            // Values are serialised now so the copies can be rebuilt off this thread.
            return new FrozenEntity(scalars, properties);
        }

        /// <summary>
        /// Adds the rebuilt properties to the captured Scalars object itself and returns that same
        /// object rather than a new one; RunAsync thaws each frozen entity exactly once.
        /// </summary>
        public EntityResponse Thaw()
        {
            foreach (var property in Properties)
            {
                Scalars.Properties.Add(new EntityProperty
                {
                    CreatedAt = property.CreatedAt,
                    UpdatedAt = property.UpdatedAt,
                    CreatedByUserId = property.CreatedByUserId,
                    UpdatedByUserId = property.UpdatedByUserId,
                    Etag = property.Etag,
                    UserEditable = property.UserEditable,
                    Value = MetapropertySerialization.DeserializeClone(property.Json, property.ValueType)
                });
            }

            return Scalars;
        }
    }

    /// <summary>
    /// Property metadata plus the value as serialised bytes and the value's runtime type; Thaw
    /// passes both to DeserializeClone.
    /// </summary>
    private sealed record FrozenProperty(
        DateTime CreatedAt,
        DateTime UpdatedAt,
        Guid? CreatedByUserId,
        Guid? UpdatedByUserId,
        string? Etag,
        bool UserEditable,
        Type ValueType,
        byte[] Json);

    /// <summary>
    /// Display order by check id; the constructor sorts registered checks by their position in this
    /// array.
    /// </summary>
    private static readonly int[] CheckOrder =
    [
        100,
        101,
        102,
        103,
        104,
        105,
        106,
        107,
        108,
        109,
        110,
        111,
        112,
        113
    ];

    // The unit each check's progress counts, so a count of variables does not read
    // as a count of checks.
    private static readonly Dictionary<int, string> ProgressItemNouns = new()
    {
        [100] = "variables",
        [101] = "variables",
        [102] = "variables",
        [103] = "value label sets",
        [104] = "value label sets",
        [105] = "variables",
        [106] = "variables",
        [107] = "text fields",
        [108] = "text fields",
        [109] = "sequences",
        [110] = "variables",
        [111] = "variables",
        [112] = "variables",
        [113] = "variables"
    };

    /// <summary>
    /// Validates the registry before accepting it: a repeated id, a set of ids that differs from
    /// CurationCheckIds.All, or a name that differs from the canonical one each throws
    /// InvalidOperationException, so a misregistered check fails when the service is built rather
    /// than during a run.
    /// </summary>
    public CurationViewService(
        IEnumerable<ICurationCheck> checks,
        DataFileService dataFileService,
        EditService editService,
        CurationFixApplier fixApplier,
        CurationStateStore stateStore,
        IPreferencesService preferencesService,
        CurationRunTracker runTracker)
    {
        this.dataFileService = dataFileService;
        this.editService = editService;
        this.fixApplier = fixApplier;
        this.stateStore = stateStore;
        this.preferencesService = preferencesService;
        this.runTracker = runTracker;

        // Materialised once because the sequence is enumerated several times below.
        var checkList = checks.ToList();
        // Takes the first id that occurs more than once; only that id's checks are named, e.g. two
        // checks registered with id 105 produce "A (105), B (105)" in the message.
        var duplicateIds = checkList
            .Select(static check => check.Id)
            .GroupBy(static value => value)
            .FirstOrDefault(static group => group.Count() > 1);
        if (duplicateIds is not null)
        {
            var names = string.Join(", ", checkList
                .Where(check => check.Id == duplicateIds.Key)
                .Select(check => $"{check.Name} ({check.Id})"));
            throw new InvalidOperationException(
                "Duplicate desktop curation check registrations: " + names + ".");
        }

        // Compared as sets, so once repeats are ruled out this fails only when an id is missing or
        // unknown; the message lists both kinds, each sorted by id.
        var registeredIds = checkList.Select(static check => check.Id).ToHashSet();
        var declaredIds = CurationCheckIds.All.ToHashSet();
        if (!registeredIds.SetEquals(declaredIds))
        {
            var missing = string.Join(", ", declaredIds.Except(registeredIds).Order()
                .Select(static checkId => $"{CurationCheckIds.GetCanonicalName(checkId)} ({checkId})"));
            var unknown = string.Join(", ", checkList
                .Where(check => !declaredIds.Contains(check.Id))
                .OrderBy(static check => check.Id)
                .Select(static check => $"{check.Name} ({check.Id})"));
            throw new InvalidOperationException(
                $"Desktop curation registry does not match CurationCheckIds. Missing: [{missing}]. Unknown: [{unknown}].");
        }

        foreach (var check in checkList)
        {
            var canonicalName = CurationCheckIds.GetCanonicalName(check.Id);
            // The comparison is ordinal, so a name differing only in letter case also throws.
            if (!string.Equals(check.Name, canonicalName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Desktop curation check {check.Name} ({check.Id}) does not use canonical name '{canonicalName}'.");
            }
        }

        // Display order follows CheckOrder; any check not listed there goes last.
        var ordered = checkList.OrderBy(check =>
        {
            // IndexOf gives -1 for an id absent from CheckOrder, mapped to int.MaxValue; OrderBy
            // is stable, so such checks keep their registration order among themselves.
            var index = Array.IndexOf(CheckOrder, check.Id);
            return index >= 0 ? index : int.MaxValue;
        });
        // New states start with CurationTestState's defaults; per-file enablement is applied later
        // in OnFileOpened.
        tests = ordered.Select(check => new CurationTestState { Check = check }).ToList();

        // Both subscriptions are removed again in Dispose.
        dataFileService.FileOpened += OnFileOpened;
        dataFileService.FileClosed += OnFileClosed;
    }

    /// <summary>
    /// A group not listed here falls back to the enum member's name.
    /// </summary>
    public static string GetGroupDisplayName(CurationCheckGroup group) => group switch
    {
        CurationCheckGroup.VariableLabels => "Variable labels",
        CurationCheckGroup.ValueLabels => "Value labels",
        CurationCheckGroup.TextQuality => "Text quality",
        CurationCheckGroup.Structure => "Structure",
        CurationCheckGroup.Data => "Data",
        _ => group.ToString()
    };

    public event EventHandler? StateChanged;

    public IReadOnlyList<CurationTestState> Tests => tests;
    public IReadOnlyList<CurationSessionFix> SessionFixes => sessionFixes;

    /// <summary>
    /// True from the start of RunAsync's setup until its finally block; a second RunAsync call
    /// while it is set returns NotStarted.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>True once a cancel has been requested for the current run.</summary>
    public bool IsCancelling => IsRunning && (runCancellation?.IsCancellationRequested ?? false);

    /// <summary>True while the latest run was cut short. With <see cref="LastRunCompletedCheckCount"/>,
    /// the view explains that its results are partial and offers to run all checks.</summary>
    public bool LastRunCancelled { get; private set; }
    /// <summary>
    /// Checks whose outcome the latest recorded run applied; set on completion, and on cancellation
    /// only when at least one check finished.
    /// </summary>
    public int LastRunCompletedCheckCount { get; private set; }
    /// <summary>
    /// Enabled checks the latest recorded run planned; read with the completed count, e.g. 9 of 14
    /// after a cancel.
    /// </summary>
    public int LastRunCheckCount { get; private set; }

    /// <summary>Set when the run itself errored: distinct from a check finding issues, which is not a failure.</summary>
    public string? RunFailureMessage { get; private set; }
    /// <summary>
    /// True while ApplyFixAsync or UndoAsync writes; through CanModify it blocks RunAsync and every
    /// other change.
    /// </summary>
    public bool IsApplyingChange { get; private set; }

    /// <summary>False while checks are running or a change/undo is writing to the model.</summary>
    public bool CanModify => !IsRunning && !IsApplyingChange && !stateStore.IsReadOnly;

    /// <summary>True once at least one run has completed; gates the stale "results from earlier" banner.</summary>
    public bool HasRunOnce { get; private set; }

    /// <summary>The runner's overall progress for the current run.</summary>
    public double RunProgressFraction { get; private set; }

    /// <summary>The check currently running, or <see langword="null"/> while idle.</summary>
    public int? RunningCheckId { get; private set; }
    public string? RunningCheckName { get; private set; }

    /// <summary>The running check's fraction of its own items.</summary>
    public double RunningCheckFraction { get; private set; }

    /// <summary>The running check's item counters; both are <see langword="null"/> while it has not measured anything.</summary>
    public int? RunningCheckItemsDone { get; private set; }
    public int? RunningCheckItemsTotal { get; private set; }

    /// <summary>The noun the running check's bar counts.</summary>
    public string RunningCheckItemNoun =>
        RunningCheckId is { } checkId && ProgressItemNouns.TryGetValue(checkId, out var noun) ? noun : "items";

    /// <summary>When the running check was dispatched, for its in-flight elapsed clock; only within a run.</summary>
    public DateTimeOffset? RunningCheckStartedAt { get; private set; }

    /// <summary>When the current run began; the activity log's times are measured from it.</summary>
    public DateTimeOffset? RunStartedAt { get; private set; }

    /// <summary>The current run's story, oldest first.</summary>
    public IReadOnlyList<CurationRunActivity> RunActivity => runActivity;

    /// <summary>The newest findings the current run has produced, newest first, bounded.</summary>
    public IReadOnlyList<CurationRecentFinding> RunRecentFindings => runRecentFindings;

    /// <summary>The checks this run completed; anything not here this run is "not run", never a pass.</summary>
    public IReadOnlyCollection<int> RunCompletedCheckIds => runCompletedCheckIds;

    /// <summary>The enabled checks this run planned, in registry order, completed or not.</summary>
    public IReadOnlyList<CurationTestState> RunTests =>
        tests.Where(test => test.IsEnabled).ToList();

    /// <summary>Completed-check count for the run's status line.</summary>
    public int RunCompletedCount => runCompletedCheckIds.Count;

    /// <summary>
    /// Planned minus completed minus the one in flight, floored at zero. Example: 14 enabled, 5
    /// completed and one running gives 8 waiting. RunTests is recomputed from the current toggles,
    /// not those the run started with, so the floor keeps a later disable from producing a negative
    /// count.
    /// </summary>
    public int RunWaitingCount => Math.Max(0,
        RunTests.Count - RunCompletedCount - (RunningCheckId.HasValue ? 1 : 0));

    /// <summary>Open findings from checks this run completed, by severity.</summary>
    public int RunIssueCount => tests
        .Where(test => runCompletedCheckIds.Contains(test.Check.Id)
            && test.Check.Severity == CurationCheckSeverity.Issue)
        .Sum(test => test.ActiveFindings.Count);

    /// <summary>
    /// Same as RunIssueCount for suggestion severity; dismissed findings never count because only
    /// ActiveFindings are summed.
    /// </summary>
    public int RunSuggestionCount => tests
        .Where(test => runCompletedCheckIds.Contains(test.Check.Id)
            && test.Check.Severity == CurationCheckSeverity.Suggestion)
        .Sum(test => test.ActiveFindings.Count);

    /// <summary>
    /// Checks that completed this run with nothing to attend to.
    /// </summary>
    public int RunPassedCount => tests.Count(test => runCompletedCheckIds.Contains(test.Check.Id) && test.Passed);

    /// <summary>When the latest run finished.</summary>
    public DateTimeOffset? LastRunAt { get; private set; }

    /// <summary>Open findings from enabled checks whose severity is an issue.</summary>
    public int IssueFindingCount =>
        tests.Where(test => test.IsEnabled && test.Check.Severity == CurationCheckSeverity.Issue)
            .Sum(test => test.ActiveFindings.Count);

    /// <summary>Open findings from enabled checks whose severity is a suggestion.</summary>
    public int SuggestionFindingCount =>
        tests.Where(test => test.IsEnabled && test.Check.Severity == CurationCheckSeverity.Suggestion)
            .Sum(test => test.ActiveFindings.Count);

    /// <summary>Enabled checks whose latest run found nothing.</summary>
    public int PassedTestCount =>
        tests.Count(test => test.IsEnabled && test.Passed);

    /// <summary>All enabled checks, not just completed ones.</summary>
    public int EnabledTestCount =>
        tests.Count(test => test.IsEnabled);

    /// <summary>Dismissals are effectively "ignored findings" across all checks.</summary>
    public int DismissedCount =>
        tests.Sum(test => test.DismissedFindings.Count);

    /// <summary>
    /// Runs every enabled check against a snapshot of the open document. Progress is
    /// reported through <paramref name="dispatch"/> so each in-flight check shows as it happens.
    /// </summary>
    public async Task<CurationRunResult> RunAsync(Func<Action, Task> dispatch)
    {
        // Refuses to start while a run or change is in progress, or without an open frame and data
        // file; nothing is touched on this path.
        if (IsRunning || IsApplyingChange || dataFileService.DataFrameContext is null || dataFileService.ParquetFileName is null)
        {
            return CurationRunResult.NotStarted;
        }

        // Stays Completed unless a catch below changes it, so a run whose document changed
        // underneath it still reports Completed while recording nothing.
        var result = CurationRunResult.Completed;
        // Captured once; every dispatched update and the final bookkeeping compare against it so a
        // run that outlives its document changes nothing the next document shows.
        var generation = dataFileService.DocumentGeneration;
        var cancellation = new CancellationTokenSource();
        runCancellation = cancellation;
        // RunContinuationsAsynchronously keeps waiters on this completion from running inline
        // inside the finally block that completes it.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        runCompletion = completion;
        // Registered with the tracker until the finally block removes it again.
        runTracker.Add(cancellation, completion.Task);

        IsRunning = true;
        RunFailureMessage = null;
        RunProgressFraction = 0;
        RunStartedAt = DateTimeOffset.Now;
        // Clearing the previous run's log, recent findings and completed ids here makes the
        // run-scoped counts start from zero as soon as the running state renders.
        runActivity.Clear();
        runRecentFindings.Clear();
        runCompletedCheckIds.Clear();
        // Counted before any check starts for the opening log line, e.g. "with 12 of 14 tests on".
        var plannedCheckCount = tests.Count(test => test.IsEnabled);
        AddActivity(CurationRunActivityKind.Info, null,
            $"Run started at {RunStartedAt.Value.ToLocalTime():HH:mm} with {plannedCheckCount:N0} of {tests.Count:N0} tests on.");
        RaiseStateChanged();

        // The worker reports through a latest-value box rather than posting a render per
        // update; the poller below publishes it.
        CurationRunner.RunProgress? latestProgress = null;
        // Incremented only inside dispatched completion callbacks; it decides whether a cancelled
        // run still records partial results.
        var completedChecks = 0;

        // Null until the poller starts, so the finally block awaits only a poller that exists.
        Task? progressTask = null;
        using var progressCancellation = new CancellationTokenSource();
        try
        {
            // Read before the yield so the snapshot uses the context that was open when the run
            // was accepted.
            var sourceContext = dataFileService.DataFrameContext;
            var parquetFileName = dataFileService.ParquetFileName;

            // Leave the caller's dispatcher before any heavy work so the running state can render.
            await Task.Yield();
            // A cancel requested during the yield stops the run before any capture work.
            cancellation.Token.ThrowIfCancellationRequested();
            // Started after the yield; its first publish comes after the first 100 ms delay.
            progressTask = PublishProgressAsync();

            // Freeze the document graph into disposable snapshots and build the metadata
            // clone as one deterministic unit after every document enumeration has finished.
            IEnumerable<EntityResponse> documentEntities = dataFileService.LocalEntityStore.GetAll()
                .Concat([sourceContext.Frame, .. sourceContext.Columns, .. sourceContext.ValueLabels]);
            // The catalog's root entity is added only when a catalog record with a root entity is
            // loaded.
            if (dataFileService.CatalogRecord?.RootEntity is { } rootEntity)
            {
                documentEntities = documentEntities.Append(rootEntity);
            }

            // Capture stays on the caller's context because it reads the live entities; only the
            // rebuilding moves to the thread pool.
            var frozenEntities = new List<FrozenEntity>();
            var slice = Stopwatch.StartNew();
            // DistinctBy keeps the first entity seen for each id, and the local store is
            // enumerated first, so an entity reachable both from the store and the frame context
            // is captured once, from the store's instance.
            foreach (var entity in documentEntities.DistinctBy(entity => entity.Id))
            {
                frozenEntities.Add(FrozenEntity.Capture(entity));
                // Elapsed time is checked after each capture; once the budget is spent the loop
                // yields, honours any cancel and starts a new slice, spreading a large capture
                // across many dispatcher turns.
                if (slice.ElapsedMilliseconds >= SnapshotSliceMilliseconds)
                {
                    await Task.Yield();
                    cancellation.Token.ThrowIfCancellationRequested();
                    slice.Restart();
                }
            }

            // Profiles are serialised here for the same reason as entities: the worker rebuilds
            // its own instances instead of sharing the live ones.
            var profileJson = sourceContext.MetadataContext.ActiveProfiles
                .Select(profile => JsonSerializer.Serialize(profile))
                .ToList();
            // Only ids cross to the worker; it looks them up in its copies so the rebuilt context
            // points at copied entities, not live ones.
            var frameId = sourceContext.Frame.Id;
            var columnIds = sourceContext.Columns.Select(entity => entity.Id).ToList();
            var valueLabelIds = sourceContext.ValueLabels.Select(entity => entity.Id).ToList();
            var valueLabelItemIds = sourceContext.ValueLabelItemsById.Keys.ToList();

            // Everything inside runs on the thread pool and touches only the frozen data and the
            // captured ids.
            var (entities, metadata, context) = await Task.Run(() =>
            {
                var copies = new Dictionary<Guid, EntityResponse>(frozenEntities.Count);
                foreach (var frozen in frozenEntities)
                {
                    // Cancellation is checked every 256 thawed entities rather than per entity; a
                    // count of 0 qualifies, so the first check happens before any thaw.
                    if (copies.Count % 256 == 0)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                    }

                    // Keyed by id; the ids are already distinct after DistinctBy.
                    copies[frozen.Id] = frozen.Thaw();
                }

                // A fresh metadata context: embedded definitions are loaded, then the default
                // active profiles are cleared and replaced by copies of the document's.
                var metadataContext = new MetadataContext();
                metadataContext.LoadEmbedded();
                metadataContext.ActiveProfiles.Clear();
                foreach (var profile in profileJson)
                {
                    metadataContext.SetActive(JsonSerializer.Deserialize<DcTap>(profile)!);
                }

                // The frame, columns and value labels were all part of the captured sequence, so
                // direct indexing finds them; value label items were not added explicitly, so only
                // those present in the copies are kept.
                var frameContext = new DataFrameContext(
                    copies[frameId],
                    columnIds.Select(id => copies[id]).ToList(),
                    valueLabelIds.Select(id => copies[id]).ToList(),
                    metadataContext)
                {
                    ValueLabelItemsById = valueLabelItemIds
                        .Where(copies.ContainsKey)
                        .ToDictionary(id => id, id => copies[id])
                };
                return (copies, metadataContext, frameContext);
            }, cancellation.Token);

            // Lookups ignore case, and a word present in both the file's and the application-wide
            // dictionary becomes one entry.
            var projectDictionary = new HashSet<string>(
                stateStore.State.ProjectDictionary, StringComparer.OrdinalIgnoreCase);

            // Also honour the user's application-wide dictionary when it can be read.
            try
            {
                // A failure here only logs a warning; the run continues with the file's dictionary
                // alone.
                var localPreferences = await preferencesService.GetUserPreferences();
                projectDictionary.UnionWith(localPreferences.SpellCheckDictionary ?? []);
            }
            catch (Exception exception)
            {
                Serilog.Log.Warning(exception, "Could not load the application-wide spell check dictionary");
            }

            cancellation.Token.ThrowIfCancellationRequested();
            // Uses the frame's first language, or "en" when GetLanguages returns null or an empty
            // list.
            var language = context.Frame.GetLanguages(metadata)?.FirstOrDefault() ?? "en";

            var entityRequest = new EntityCheckRequest(entities.Values.ToList(), metadata, projectDictionary, language);
            var dataRequest = new DataCheckRequest(context, parquetFileName, projectDictionary, language);

            // Say what the snapshot contains before any check runs.
            var language_count = context.Frame.GetLanguages(metadata)?.Count ?? 1;
            AddActivity(CurationRunActivityKind.Info, null,
                $"Metadata snapshot ready: {context.Columns.Count:N0} variables, {context.ValueLabels.Count:N0} value label sets, {language_count:N0} {(language_count == 1 ? "language" : "languages")}. Edits made during the run do not affect it.");
            RaiseStateChanged();

            // Keyed by check id so completion callbacks can find the test state; ids are unique
            // because the constructor rejects repeats.
            var enabledTests = tests
                .Where(test => test.IsEnabled)
                .ToDictionary(test => test.Check.Id);

            // Run the checks off the caller's thread against the snapshot.
            await Task.Run(() => new CurationRunner().RunAsync(
                enabledTests.Values.Select(test => test.Check).ToList(),
                entityRequest,
                dataRequest,
                progress =>
                {
                    // No render: the poller below publishes the latest snapshot.
                    Volatile.Write(ref latestProgress, progress);
                },
                check => dispatch(() =>
                {
                    // Callbacks queued before a file change or cancel can still arrive; this guard
                    // drops them so they neither write into the next document's state nor report
                    // progress after a cancel.
                    if (generation != dataFileService.DocumentGeneration || cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    // Item counters return to null so the view shows no count until the poller
                    // delivers a measurement for this check.
                    RunningCheckId = check.Id;
                    RunningCheckName = check.Name;
                    RunningCheckFraction = 0;
                    RunningCheckItemsDone = null;
                    RunningCheckItemsTotal = null;
                    RunningCheckStartedAt = DateTimeOffset.Now;
                    AddActivity(CurationRunActivityKind.CheckStarted, check.Name, string.Empty);
                    RaiseStateChanged();
                }),
                (check, outcome, error, duration) => dispatch(() =>
                {
                    if (generation != dataFileService.DocumentGeneration || cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    // ApplyOutcome runs first so that RecordCompletion, which reads the test's new
                    // findings and failure message, logs this run's result.
                    var test = enabledTests[check.Id];
                    ApplyOutcome(test, outcome, error);
                    completedChecks++;
                    runCompletedCheckIds.Add(check.Id);
                    RecordCompletion(test, duration);
                    RaiseStateChanged();
                }),
                cancellation.Token));

            // Results are committed only when the same document is still open and no cancel was
            // requested.
            if (generation == dataFileService.DocumentGeneration && !cancellation.IsCancellationRequested)
            {
                LastRunAt = DateTimeOffset.Now;
                HasRunOnce = true;
                LastRunCancelled = false;
                LastRunCompletedCheckCount = completedChecks;
                // The planned count comes from the enabled set captured when the run started.
                LastRunCheckCount = enabledTests.Count;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only a cancel from this run's own source lands here; the when filter sends any other
            // OperationCanceledException to the general catch, where it counts as a failure.
            result = CurationRunResult.Cancelled;
            // A cancelled run is recorded as partial only when at least one check finished.
            // Example: 3 of 14 done gives LastRunCancelled with counts 3 and 14, while 0 done
            // leaves the previous run's record in place.
            if (generation == dataFileService.DocumentGeneration && completedChecks > 0)
            {
                LastRunAt = DateTimeOffset.Now;
                HasRunOnce = true;
                LastRunCancelled = true;
                LastRunCompletedCheckCount = completedChecks;
                // Counted from the current toggles, which CanModify keeps from changing while the
                // run lasts.
                LastRunCheckCount = tests.Count(test => test.IsEnabled);
            }
        }
        catch (Exception exception)
        {
            result = CurationRunResult.Failed;
            Serilog.Log.Error(exception, "Curation run failed");
            // The failure message is kept only while the same document is still open.
            if (generation == dataFileService.DocumentGeneration)
            {
                RunFailureMessage = "Checks could not complete. " + exception.Message;
            }
        }
        finally
        {
            // The poller is stopped and awaited before the running state is cleared, so no late
            // progress dispatch can set RunningCheckId again after the reset below.
            await progressCancellation.CancelAsync();
            if (progressTask is not null)
            {
                try
                {
                    // Task.Delay with the cancelled token ends the poller with
                    // TaskCanceledException, an OperationCanceledException, which is the normal
                    // way it stops.
                    await progressTask;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    Serilog.Log.Warning(exception, "Could not publish curation progress");
                }
            }

            // Reset in every outcome; the tracker loses the source before it is disposed, and the
            // completion is set after the running state is idle.
            IsRunning = false;
            RunProgressFraction = 0;
            RunningCheckId = null;
            RunningCheckName = null;
            RunningCheckFraction = 0;
            RunningCheckItemsDone = null;
            RunningCheckItemsTotal = null;
            RunningCheckStartedAt = null;
            runTracker.Remove(cancellation);
            // Disposing here is why CancelRun guards against ObjectDisposedException.
            cancellation.Dispose();
            runCancellation = null;
            completion.TrySetResult();
            runCompletion = null;
            RaiseStateChanged();
        }

        return result;

        // While the run lasts, the poller publishes the latest progress snapshot at
        // most every 100 ms, and once a second even without new progress.
        async Task PublishProgressAsync()
        {
            // Starting at null and -1 makes the first poll publish, since its second never equals
            // -1.
            CurationRunner.RunProgress? lastProgress = null;
            long lastPublishedSecond = -1;
            while (!progressCancellation.Token.IsCancellationRequested)
            {
                await Task.Delay(100, progressCancellation.Token);
                // Suppress a republish when neither the instance nor the displayed second has
                // changed: the between-poll clock must tick once per second, not every 100 ms.
                var progress = Volatile.Read(ref latestProgress);
                // Whole seconds of the system tick count; e.g. 12,340 ms and 12,950 ms both give
                // 12, so unchanged progress between those polls publishes nothing.
                var second = Environment.TickCount64 / 1000;
                if (ReferenceEquals(progress, lastProgress) && second == lastPublishedSecond)
                {
                    continue;
                }

                lastProgress = progress;
                lastPublishedSecond = second;
                // Awaiting the dispatch keeps at most one publish pending; a slow render stretches
                // the interval instead of queuing renders.
                await dispatch(() =>
                {
                    if (generation != dataFileService.DocumentGeneration
                        || cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    // A null progress means the runner has reported nothing yet; the render still
                    // happens.
                    if (progress is not null)
                    {
                        RunProgressFraction = progress.OverallFraction;
                        RunningCheckId = progress.CheckId;
                        RunningCheckName = progress.CheckName;
                        RunningCheckFraction = progress.CheckFraction;
                        RunningCheckItemsDone = progress.ItemsDone;
                        RunningCheckItemsTotal = progress.ItemsTotal;
                    }

                    // Renders even without new measurements so the in-flight elapsed clock advances.
                    RaiseStateChanged();
                });
            }
        }
    }

    /// <summary>
    /// Requests cancellation of the current run, if any.
    /// </summary>
    public void CancelRun()
    {
        // Local copy because RunAsync's finally block can set the field to null at any point.
        var cancellation = runCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }

        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The run finished and disposed its source between the idle check and the cancel.
            return;
        }

        // Logged with the check running when the cancel was asked, which is null between checks.
        AddActivity(CurationRunActivityKind.CancelRequested, RunningCheckName, string.Empty);
        RaiseStateChanged();
    }

    private void AddActivity(
        CurationRunActivityKind kind,
        string? checkName,
        string text,
        TimeSpan? duration = null,
        CurationCheckSeverity? severity = null,
        int findingCount = 0)
    {
        // Times are offsets from RunStartedAt, and zero with no run start recorded; e.g. an event
        // 75 s into the run is stored as 00:01:15.
        var at = RunStartedAt is { } start ? DateTimeOffset.Now - start : TimeSpan.Zero;
        runActivity.Add(new CurationRunActivity(
            at, kind, checkName, text, duration, severity, findingCount));
    }

    /// <summary>
    /// Logs exactly one entry per completed check: failed with its message, passed with its note,
    /// or findings with severity and count.
    /// </summary>
    private void RecordCompletion(CurationTestState test, TimeSpan duration)
    {
        var name = test.Check.Name;
        if (test.RunState == CurationTestRunState.Failed)
        {
            AddActivity(CurationRunActivityKind.CheckFailed, name, test.FailureMessage ?? "unknown error", duration);
            return;
        }

        if (test.ActiveFindings.Count == 0)
        {
            AddActivity(CurationRunActivityKind.CheckPassed, name, test.PassNote ?? string.Empty, duration);
            return;
        }

        AddActivity(CurationRunActivityKind.CheckFindings, name, string.Empty, duration,
            test.Check.Severity, test.ActiveFindings.Count);

        // Newest first and bounded; the full results list holds the rest.
        runRecentFindings.InsertRange(0, test.ActiveFindings.Take(RecentFindingLimit)
            .Select(finding => new CurationRecentFinding(finding, test.Check.Severity)));
        // Example: 5 existing entries and a check with 20 findings give 12 new entries in front,
        // 17 in all, and the 5 older ones are cut.
        if (runRecentFindings.Count > RecentFindingLimit)
        {
            runRecentFindings.RemoveRange(RecentFindingLimit, runRecentFindings.Count - RecentFindingLimit);
        }
    }

    /// <summary>
    /// Cancels a run and waits for it to finish. Returns at once when idle:
    /// this is the synchronisation point before closing a file, and without
    /// it a cancelled run's final updates land against the next document.
    /// </summary>
    public async Task CancelRunAndWaitAsync()
    {
        // An in-flight fix or undo finishes first, so its writes complete before the run is
        // cancelled and the file closes.
        var change = changeCompletion;
        if (change is not null)
        {
            await change.Task;
        }

        // The task is read before cancelling because the run's finally block clears runCompletion;
        // awaiting it waits for the run's full unwinding.
        var completion = runCompletion?.Task;
        CancelRun();
        if (completion is not null)
        {
            await completion;
        }
    }

    public void SetTestEnabled(int checkId, bool isEnabled)
    {
        var test = FindTest(checkId);
        // A no-op when the check id is unknown, the toggle already has that value, or modification
        // is blocked.
        if (!CanModify || test is null || test.IsEnabled == isEnabled)
        {
            return;
        }

        // The toggle and the persisted disabled set change together in one edit command; removing
        // first keeps at most one entry per id whichever way the toggle flips.
        editService.Execute(new GenericEditCommand(() =>
        {
            test.IsEnabled = isEnabled;
            stateStore.State.DisabledChecks.Remove(checkId);
            if (!isEnabled)
            {
                stateStore.State.DisabledChecks.Add(checkId);
            }
        }));
        RaiseStateChanged();
    }

    public void Dismiss(string findingId, string? note)
    {
        if (!CanModify)
        {
            return;
        }

        // Only active findings can be dismissed; an unknown or already dismissed id does nothing.
        var found = FindActiveFinding(findingId);
        if (found is null)
        {
            return;
        }

        // Blank or whitespace-only notes are stored as null; others are trimmed.
        var trimmedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        // The timestamp is taken once so the in-memory entry and the stored dismissal agree.
        var dismissedAt = DateTimeOffset.Now;
        editService.Execute(new GenericEditCommand(() =>
        {
            found.Value.Test.ActiveFindings.Remove(found.Value.Finding);
            found.Value.Test.DismissedFindings.Add(
                new CurationDismissedFinding(found.Value.Finding, trimmedNote, dismissedAt));

            // Replaces any earlier dismissal for this id so the store keeps one per finding;
            // ApplyOutcome matches findings against these by id on the next run.
            stateStore.State.Dismissals.RemoveAll(dismissal => dismissal.FindingId == findingId);
            stateStore.State.Dismissals.Add(new CurationDismissal
            {
                FindingId = findingId,
                Note = trimmedNote,
                DismissedAt = dismissedAt
            });
        }));
        RaiseStateChanged();
    }

    public void Restore(string findingId)
    {
        if (!CanModify)
        {
            return;
        }

        // The first test holding a dismissed finding with this id wins; its finding moves to the
        // end of the active list and the stored dismissal is dropped. An id found nowhere does
        // nothing.
        foreach (var test in tests)
        {
            var dismissed = test.DismissedFindings.FirstOrDefault(entry => entry.Finding.Id == findingId);
            if (dismissed is null)
            {
                continue;
            }

            editService.Execute(new GenericEditCommand(() =>
            {
                test.DismissedFindings.Remove(dismissed);
                test.ActiveFindings.Add(dismissed.Finding);
                stateStore.State.Dismissals.RemoveAll(dismissal => dismissal.FindingId == findingId);
            }));
            RaiseStateChanged();
            return;
        }
    }

    /// <summary>
    /// Applies the fix for one open finding, with the user's input where the fix needs it.
    /// </summary>
    public async Task<CurationFixResult> ApplyFixAsync(string findingId, CurationFix fix, string? userInput)
    {
        if (!CanModify)
        {
            return new CurationFixResult(
                CurationFixOutcome.InvalidInput,
                "Wait for checks to finish before making changes.");
        }

        // Set before any await so CanModify is false for the whole change and
        // CancelRunAndWaitAsync can wait on changeCompletion.
        IsApplyingChange = true;
        changeCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            var found = FindActiveFinding(findingId);
            if (found is null)
            {
                return new CurationFixResult(CurationFixOutcome.TargetNotFound, "The finding is no longer open.");
            }

            if (fix is AddToDictionaryFix addFix)
            {
                // Dictionary fixes take their own route: they change word lists rather than the
                // document and can close several findings at once.
                return await AddToDictionaryAsync(found.Value.Test, found.Value.Finding, addFix);
            }

            // Any outcome other than Applied is returned unchanged and the finding stays open.
            var application = fixApplier.Apply(found.Value.Finding, fix, userInput);
            if (application.Result.Outcome != CurationFixOutcome.Applied)
            {
                return application.Result;
            }

            // Removed by the index found above; the index is stored with the finding so UndoAsync
            // can put it back in the same place.
            found.Value.Test.ActiveFindings.RemoveAt(found.Value.Index);
            // Recorded with UndoChanges and no Undo delegate, so UndoAsync replays these changes.
            sessionFixes.Add(new CurationSessionFix
            {
                TestId = found.Value.Test.Check.Id,
                Location = found.Value.Finding.Location,
                Description = application.Description,
                AppliedAt = DateTimeOffset.Now,
                RestoredFindings = [(found.Value.Finding, found.Value.Index)],
                UndoChanges = application.Undo is { } undo ? [undo] : []
            });
            RaiseStateChanged();
            return application.Result;
        }
        finally
        {
            // Runs on every path, including the early returns above, and the render lets the view
            // see the lock released.
            IsApplyingChange = false;
            changeCompletion.TrySetResult();
            changeCompletion = null;
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Applies the fix to every open finding of <paramref name="checkId"/> that has
    /// one; the rest stay for the author. Returns how many were fixed.
    /// </summary>
    public Task<int> ApplyAllAsync(int checkId)
    {
        // Works synchronously and returns a completed task.
        var test = FindTest(checkId);
        if (!CanModify || test is null)
        {
            return Task.FromResult(0);
        }

        // Iterates a copy so the active list stays intact until every fix has been tried; indices
        // are positions in that copy.
        var findings = test.ActiveFindings.ToList();
        var fixedFindings = new List<(CurationFinding Finding, int Index)>();
        var undoChanges = new List<CurationUndoChange>();
        foreach (var (finding, index) in findings.Select((finding, index) => (finding, index)))
        {
            // Only a ReplaceFieldTextFix that needs no input qualifies; findings without one, or
            // whose fix does not apply, stay open for the author.
            if (finding.Fixes.OfType<ReplaceFieldTextFix>().FirstOrDefault(candidate => !candidate.RequiresInput) is not { } fix)
            {
                continue;
            }

            var application = fixApplier.Apply(finding, fix, null);
            if (application.Result.Outcome == CurationFixOutcome.Applied)
            {
                fixedFindings.Add((finding, index));
                if (application.Undo is not null)
                {
                    undoChanges.Add(application.Undo);
                }
            }
        }

        // Nothing is recorded when no fix applied; otherwise all fixed findings form one session
        // fix, so one undo reopens them all.
        if (fixedFindings.Count > 0)
        {
            var fixedIds = fixedFindings.Select(item => item.Finding.Id).ToHashSet();
            test.ActiveFindings.RemoveAll(finding => fixedIds.Contains(finding.Id));
            sessionFixes.Add(new CurationSessionFix
            {
                TestId = checkId,
                Location = "All fields",
                Description = $"Fixed {fixedFindings.Count} character findings",
                AppliedAt = DateTimeOffset.Now,
                RestoredFindings = fixedFindings,
                UndoChanges = undoChanges
            });
            RaiseStateChanged();
        }

        return Task.FromResult(fixedFindings.Count);
    }

    /// <summary>
    /// Undoes one session fix and reopens the findings it closed.
    /// </summary>
    public async Task<CurationFixResult> UndoAsync(CurationSessionFix sessionFix)
    {
        // Only a fix still in the session list can be undone, so the same fix cannot be undone
        // twice.
        if (!CanModify || !sessionFixes.Contains(sessionFix))
        {
            return new CurationFixResult(CurationFixOutcome.InvalidInput, "This fix cannot be undone now.");
        }

        IsApplyingChange = true;
        changeCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        CurationFixResult result;
        try
        {
            // A fix with its own Undo delegate, as dictionary additions have, uses it; others
            // replay their recorded changes.
            result = sessionFix.Undo is not null
                ? await sessionFix.Undo()
                : CurationUndoChange.Apply(sessionFix.UndoChanges);
        }
        finally
        {
            IsApplyingChange = false;
            changeCompletion.TrySetResult();
            changeCompletion = null;
        }

        if (result.Outcome != CurationFixOutcome.Applied)
        {
            // The fix stays in the list.
            return result;
        }

        // Only a successful undo removes the session fix, so a failed one can be tried again.
        sessionFixes.Remove(sessionFix);

        // Reopen the closed findings at their old positions, skipping any already open.
        var test = FindTest(sessionFix.TestId);
        if (test is not null)
        {
            // Ids already open, for example reopened by a later run, are skipped; positions are
            // applied in ascending order and clamped to the list length.
            var alreadyOpen = test.ActiveFindings.Select(finding => finding.Id).ToHashSet();
            var restored = test.ActiveFindings.ToList();
            foreach (var (finding, index) in sessionFix.RestoredFindings.OrderBy(entry => entry.Index))
            {
                if (alreadyOpen.Add(finding.Id))
                {
                    // Example: active [A, D] and restored (B, 1), (C, 2): B goes to index 1 giving
                    // [A, B, D], then C to index 2 giving [A, B, C, D]; an index past the end
                    // appends.
                    restored.Insert(Math.Min(index, restored.Count), finding);
                }
            }

            // Refilled in place rather than replaced, because the list object belongs to the test
            // state.
            test.ActiveFindings.Clear();
            test.ActiveFindings.AddRange(restored);
        }

        RaiseStateChanged();
        return result;
    }

    private async Task<CurationFixResult> AddToDictionaryAsync(
        CurationTestState test, CurationFinding finding, AddToDictionaryFix fix)
    {
        // The file's dictionary changes through the edit service; the application-wide one
        // is saved to the user's preferences. Either way the session fix carries its own undo.
        var word = fix.Word;
        // Captured before any await so a document change during the preferences save can be
        // detected afterwards.
        var generation = dataFileService.DocumentGeneration;
        if (fix.FileScoped)
        {
            // Matching ignores case, so adding "Colour" when "colour" is already present is
            // refused.
            if (stateStore.State.ProjectDictionary.Contains(word, StringComparer.OrdinalIgnoreCase))
            {
                return new CurationFixResult(CurationFixOutcome.InvalidInput,
                    "This word is already in the dictionary. Run checks again.");
            }

            // The command repeats the presence check, so it adds the word only if it is still
            // absent when the command itself runs.
            editService.Execute(new GenericEditCommand(() =>
            {
                if (!stateStore.State.ProjectDictionary.Contains(word, StringComparer.OrdinalIgnoreCase))
                {
                    stateStore.State.ProjectDictionary.Add(word);
                }
            }));
        }
        else
        {
            try
            {
                // Read and rewrite the whole preferences so the other settings survive.
                var preferences = await preferencesService.GetUserPreferences();
                // The same refusal applies to the application-wide list.
                if (preferences.SpellCheckDictionary.Contains(word, StringComparer.OrdinalIgnoreCase))
                {
                    return new CurationFixResult(CurationFixOutcome.InvalidInput,
                        "This word is already in the dictionary. Run checks again.");
                }

                if (!preferences.SpellCheckDictionary.Contains(word, StringComparer.OrdinalIgnoreCase))
                {
                    preferences.SpellCheckDictionary.Add(word);
                    await preferencesService.SaveUserPreferences(preferences);
                }
            }
            catch (Exception exception)
            {
                // Any failure reading or saving leaves the findings open and is reported as
                // invalid input.
                Serilog.Log.Error(exception, "Could not save the application-wide spell check dictionary");
                return new CurationFixResult(CurationFixOutcome.InvalidInput, "Could not save the dictionary.");
            }
        }

        // A document change during the save replaced this test, so the stale finding
        // is gone and nothing should be reported as fixed.
        if (generation != dataFileService.DocumentGeneration)
        {
            return new CurationFixResult(CurationFixOutcome.InvalidInput,
                "The document changed while saving the dictionary.");
        }

        // Close every open finding for the same word now rather than waiting for the next run.
        var closed = new List<(CurationFinding, int)>();
        // Walks backwards so removals do not shift indices still to be visited; inserting at the
        // front keeps the closed list in ascending index order for UndoAsync.
        for (var index = test.ActiveFindings.Count - 1; index >= 0; index--)
        {
            var open = test.ActiveFindings[index];
            // Every open finding of this check whose highlighted text equals the word, ignoring
            // case, is closed, not only the one the fix came from.
            if (string.Equals(open.BodyHighlight, word, StringComparison.OrdinalIgnoreCase))
            {
                test.ActiveFindings.RemoveAt(index);
                closed.Insert(0, (open, index));
            }
        }

        // The undo closure captures word, scope and generation; RemoveFromDictionaryAsync refuses
        // once the document has changed since.
        sessionFixes.Add(new CurationSessionFix
        {
            TestId = test.Check.Id,
            Location = finding.Location,
            Description = fix.FileScoped
                ? "Added \"" + word + "\" to this file's dictionary"
                : "Added \"" + word + "\" to the project dictionary",
            AppliedAt = DateTimeOffset.Now,
            RestoredFindings = closed,
            Undo = () => RemoveFromDictionaryAsync(word, fix.FileScoped, generation)
        });
        RaiseStateChanged();
        return new CurationFixResult(CurationFixOutcome.Applied, null);
    }

    private async Task<CurationFixResult> RemoveFromDictionaryAsync(string word, bool fileScoped, long generation)
    {
        // An undo across documents would change the wrong file's dictionary, so it is refused and
        // the session fix stays.
        if (generation != dataFileService.DocumentGeneration)
        {
            return new CurationFixResult(CurationFixOutcome.InvalidInput, "The document changed.");
        }

        if (fileScoped)
        {
            // Removes every case variant of the word, not only the spelling that was added.
            editService.Execute(new GenericEditCommand(() =>
                stateStore.State.ProjectDictionary.RemoveAll(existing =>
                    string.Equals(existing, word, StringComparison.OrdinalIgnoreCase))));
            return new CurationFixResult(CurationFixOutcome.Applied, null);
        }

        try
        {
            var preferences = await preferencesService.GetUserPreferences();
            // The whole preferences object is read and saved back, so other settings survive; all
            // case variants of the word are removed.
            preferences.SpellCheckDictionary.RemoveAll(existing =>
                string.Equals(existing, word, StringComparison.OrdinalIgnoreCase));
            await preferencesService.SaveUserPreferences(preferences);
            return new CurationFixResult(CurationFixOutcome.Applied, null);
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Could not update the application-wide spell check dictionary");
            return new CurationFixResult(CurationFixOutcome.InvalidInput,
                "Could not save the dictionary. The fix has not been undone.");
        }
    }

    /// <summary>
    /// Rebuilds a test's findings from a fresh outcome; both lists are cleared first so nothing
    /// from an earlier run lingers. A null outcome marks the check failed with the error's message,
    /// or none when no error is given.
    /// </summary>
    private void ApplyOutcome(CurationTestState test, CurationCheckOutcome? outcome, Exception? error)
    {
        test.ActiveFindings.Clear();
        test.DismissedFindings.Clear();

        if (outcome is null)
        {
            test.RunState = CurationTestRunState.Failed;
            test.FailureMessage = error?.Message;
            test.PassNote = null;
            return;
        }

        test.RunState = CurationTestRunState.Completed;
        test.FailureMessage = null;
        test.PassNote = outcome.PassNote;

        // Indexed by finding id; a later stored dismissal for the same id overwrites an earlier
        // one. A finding whose id has a dismissal goes straight to the dismissed list with its
        // note and time, so dismissals carry across runs while the id stays the same.
        var dismissals = new Dictionary<string, CurationDismissal>();
        foreach (var dismissal in stateStore.State.Dismissals)
        {
            dismissals[dismissal.FindingId] = dismissal;
        }

        foreach (var finding in outcome.Findings)
        {
            if (dismissals.TryGetValue(finding.Id, out var dismissal))
            {
                test.DismissedFindings.Add(
                    new CurationDismissedFinding(finding, dismissal.Note, dismissal.DismissedAt));
            }
            else
            {
                test.ActiveFindings.Add(finding);
            }
        }
    }

    private CurationTestState? FindTest(int checkId) =>
        tests.FirstOrDefault(test => test.Check.Id == checkId);

    /// <summary>
    /// Returns the first test and position holding the id; ApplyFixAsync removes by that position
    /// and stores it for a later undo.
    /// </summary>
    private (CurationTestState Test, int Index, CurationFinding Finding)? FindActiveFinding(string findingId)
    {
        foreach (var test in tests)
        {
            var index = test.ActiveFindings.FindIndex(finding => finding.Id == findingId);
            if (index >= 0)
            {
                return (test, index, test.ActiveFindings[index]);
            }
        }

        return null;
    }

    /// <summary>
    /// Clears everything left from any previous document, then sets each check's enablement from
    /// the stored disabled set.
    /// </summary>
    private void OnFileOpened(object? sender, EventArgs e)
    {
        ResetRunState();
        foreach (var test in tests)
        {
            test.IsEnabled = !stateStore.State.DisabledChecks.Contains(test.Check.Id);
        }

        RaiseStateChanged();
    }

    private void OnFileClosed(object? sender, EventArgs e)
    {
        // A run must not survive its document; cancel it so its results are not
        // stamped onto the next one.
        CancelRun();
        ResetRunState();
        // The state store is reset and every check re-enabled, so the next file starts from
        // defaults.
        stateStore.Reset();
        foreach (var test in tests)
        {
            test.IsEnabled = true;
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Touches neither IsRunning, IsApplyingChange nor the enablement toggles; the callers set
    /// those themselves.
    /// </summary>
    private void ResetRunState()
    {
        HasRunOnce = false;
        LastRunCancelled = false;
        LastRunCompletedCheckCount = 0;
        LastRunCheckCount = 0;
        RunFailureMessage = null;
        LastRunAt = null;
        RunProgressFraction = 0;
        RunningCheckId = null;
        RunningCheckName = null;
        RunningCheckFraction = 0;
        RunningCheckItemsDone = null;
        RunningCheckItemsTotal = null;
        RunningCheckStartedAt = null;
        RunStartedAt = null;
        runActivity.Clear();
        runRecentFindings.Clear();
        runCompletedCheckIds.Clear();
        sessionFixes.Clear();
        foreach (var test in tests)
        {
            test.RunState = CurationTestRunState.NotRun;
            test.FailureMessage = null;
            test.PassNote = null;
            test.ActiveFindings.Clear();
            test.DismissedFindings.Clear();
        }
    }

    private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Unsubscribes from file events and requests cancellation of any run, without waiting for it
    /// to finish.
    /// </summary>
    public void Dispose()
    {
        dataFileService.FileOpened -= OnFileOpened;
        dataFileService.FileClosed -= OnFileClosed;
        CancelRun();
    }
}
