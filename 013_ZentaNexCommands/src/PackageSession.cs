/*
 * Checks and writes the parts of a dataset package from one Parquet file and its metadata context.
 * CheckAsync and BuildAsync each take a single-slot semaphore, so only one runs at a time. Both go
 * through PrepareDataAsync, DescribeCsv and BuildDocument, which cache a data session or metadata
 * document per part under a fingerprint of the choices, so a check followed by a build with the
 * same choices reuses the work. BuildAsync prepares every data part first, drops blocked parts
 * from the plan, and has the nested PackageWriter write into a sibling staging folder. It then
 * moves that folder over the destination and zips it if the plan names a zip. The writer goes in a
 * fixed order: data, CSVW, dictionaries, metadata, readme, preservation records, RO-Crate and bag
 * files, because each later step reads what the earlier ones recorded or left on disk.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Catalog.Reports;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Data.Metadata.Model;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Progress;
using Renbetra.Data.CommandContracts.Services;
using ZentaNex.Commands.DataDictionary;
using ZentaNex.Commands.Export;
using ZentaNex.Commands.Export.Premis;
using Renbetra.Data.Export;

namespace ZentaNex.Commands;

/// <summary>
/// A dataset's files, opened once, from which the parts of a package are checked
/// and written.
///
/// The data session and the metadata document built for each part are cached
/// together with the fingerprint of the choices they were built from, so checking
/// a part and then writing it does the work once.
/// </summary>
public sealed class PackageSession : IDisposable
{
    /// <summary>
    /// Appended to the output root's path rather than placed inside it, so the staging folder is a
    /// sibling: for an output root of out/pkg the package is built in out/pkg.partial.
    /// </summary>
    private const string StagingSuffix = ".partial";

    private readonly DataFrameContext context;
    private readonly DataFrameEntity frame;
    private readonly string parquetPath;
    private readonly PdfExportOptions documentDefaults;
    /// <summary>
    /// Shared with the caller: a dictionary check uses it to tell whether any statistics exist, and
    /// the PDF and HTML renderers are given it.
    /// </summary>
    private readonly ConcurrentDictionary<string, SummaryStatistics> statistics;
    /// <summary>
    /// Passed to every metadata exporter, and used for the source file's SHA-256 when the Parquet
    /// file is not copied into the package.
    /// </summary>
    private readonly ExportFileFactsCache facts;
    /// <summary>
    /// Asked at check time whether statistics are still being computed, and its answer goes into
    /// the dictionary summary.
    /// </summary>
    private readonly Func<bool> statisticsPending;
    /// <summary>
    /// May be null, in which case Document leaves the citation line empty.
    /// </summary>
    private readonly OutputCitation citation;

    /// <summary>
    /// Set once by Dispose, after which CheckAsync and BuildAsync refuse to start.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Serialises CheckAsync and BuildAsync against each other, so two never prepare, write or
    /// stage at the same time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards only the two cache dictionaries. Release and Dispose take it without the gate, so
    /// they can run while a check or build holds the gate.
    /// </summary>
    private readonly Lock cacheLock = new();

    /// <summary>The last data session built for each part, and the fingerprint of the choices it was built from.</summary>
    private readonly Dictionary<PackagePart, (string Fingerprint, SasquatchExportSession Session)> prepared = [];

    /// <summary>The last metadata document built for each part, and the fingerprint of the choices it was built from.</summary>
    private readonly Dictionary<PackagePart, (string Fingerprint, ExportDocument Document)> documents = [];

    /// <summary>
    /// Only stores its arguments. No file is opened and nothing is prepared until a part is checked
    /// or built.
    /// </summary>
    public PackageSession(

        DataFrameContext context,

        DataFrameEntity frame,

        string parquetPath,

        PdfExportOptions documentDefaults,

        ConcurrentDictionary<string, SummaryStatistics> statistics,

        ExportFileFactsCache facts,

        Func<bool> statisticsPending,

        OutputCitation? citation = null)


    {

        this.citation = citation!;

        this.context = context;

        this.frame = frame;

        this.parquetPath = parquetPath;

        this.documentDefaults = documentDefaults;

        this.statistics = statistics;

        this.facts = facts;

        this.statisticsPending = statisticsPending;

    }

    /// <summary>The dataset's name, which names its data file.</summary>
    public string Stem => Path.GetFileNameWithoutExtension(parquetPath);

    /// <summary>Whether the dataset has value labels.</summary>
    public bool HasValueLabels => frame.ValueLabels.Count > 0;

    /// <summary>
    /// Ask about one part without writing it. Nothing of it reaches the destination.
    /// </summary>
    public async Task<PackagePartCheck> CheckAsync(PackagePart part,PackageOptions options,DatasetExportSettings? dataSettings,string language,CancellationToken cancellationToken)
    {
        // Checked before waiting on the gate, because Dispose disposes the semaphore.
        ObjectDisposedException.ThrowIf(disposed, this);

        // A part that is none of data, metadata, dictionary, RO-Crate or CSVW gets an empty check,
        // without taking the gate.
        if (!PackageLayout.HasTarget(part) && !PackageLayout.IsMetadata(part) && !PackageLayout.IsDictionary(part)
            && part != PackagePart.RoCrate && part != PackagePart.Csvw)
            return PackagePartCheck.Empty(part);

        // A cancellation while waiting throws before the try, so the finally releases the gate
        // only when it was actually taken.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // The fingerprint stands for the part, options, language and settings together. A
            // cached session or document is reused only when this string matches exactly.
            var fingerprint = PackageFingerprints.For(part, options, language, dataSettings);

            if (PackageLayout.HasTarget(part))
            {
                // A data part is checked by preparing the real export session and returning its
                // report. The session stays cached for a later build with the same fingerprint.
                var session = await PrepareDataAsync(part, dataSettings, language, fingerprint, cancellationToken).ConfigureAwait(false);
                return new PackagePartCheck(part, session.Report, Array.Empty<ExportIssue>(), null);
            }

            if (part == PackagePart.Csvw)
            {
                // The CSVW check needs the CSV's layout, so the CSV data part is prepared under
                // its own CsvData fingerprint and shares the cache entry that a CSV check or build
                // uses.
                var fp = PackageFingerprints.For(PackagePart.CsvData, options, language, dataSettings);
                var csv = await PrepareDataAsync(PackagePart.CsvData, dataSettings, language, fp, cancellationToken).ConfigureAwait(false);

                // Writing the metadata for a CSV that we then refuse to write would leave a
                // folder pointing at a file that is not there.
                if (!csv.Report.CanWrite)
                    return new PackagePartCheck(part, null, [
                        new ExportIssue(ExportIssueLevel.Required, "The CSV file cannot be written as configured, so its metadata is not written either.")], null);

                // Only the CSVW document's issues are returned. The document itself stays cached
                // under the fingerprint computed for the Csvw part.
                return new PackagePartCheck(part, null, DescribeCsv(csv, language, fingerprint, cancellationToken).Issues, null);
            }

            if (PackageLayout.IsMetadata(part))
            {
                // Building the metadata document is itself the check, and its issues are returned.
                var document = BuildDocument(part, options, language, fingerprint, cancellationToken);
                return new PackagePartCheck(part, null, document.Issues, null);
            }

            if (part == PackagePart.RoCrate)
            {
                // The crate is built against an empty file list into a fresh collector just to
                // gather its issues. Nothing from it is cached.
                cancellationToken.ThrowIfCancellationRequested();
                var issues = new ExportIssueCollector();
                var recordFirst = ExportRecordBuilder.Build(context, language);
                RoCrateMetadataWriter.Build(recordFirst, Array.Empty<PackagedFile>(), issues, objectId: null);
                return new PackagePartCheck(part, null, issues.Items, null);
            }

            // Anything reaching here is a data dictionary. The file name comes from the dictionary
            // stem and the format's extension, so the summary names the file a build would write.
            var format = PackageLayout.DictionaryFormat(part);
            var fileName = PackageLayout.DictionaryStem(Stem) + "." + MetadataExportFormats.Extension(format);
            // Only PDF and HTML dictionaries get the package's document options; CSV and Excel
            // summaries get null instead.
            var rendered = format is DataDictionaryFormat.Pdf or DataDictionaryFormat.Html;
            var summary = DataDictionarySummary.Describe(
                context,format,fileName,rendered ? Document(fileName, language, options) : null,
                !statistics.IsEmpty,statisticsPending());

            return new PackagePartCheck(part, null, [], summary);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Write the whole package into a staging folder, move it into place, and then
    /// zip it if the plan names a zip.
    /// </summary>
    public async Task<PackageResult> BuildAsync(
        PackagePlan plan,
        PackageOptions options,
        IReadOnlyDictionary<PackagePart, DatasetExportSettings> dataSettings,
        string language,
        string outputRoot,
        IProgress<PackageProgress>? progress,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        // The gate is held across the whole build, including the move and the zip, so no check can
        // change the cached sessions in between.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Parts dropped because they cannot be written. They are returned in the result and
            // passed to the readme.
            var leftOut = new List<PackagePart>();
            var sessions = new Dictionary<PackagePart, SasquatchExportSession>();

            // Everything a data part needs is decided before anything is written, so a
            // part that cannot be written can be left out of the package instead of
            // cancelling it. The options' parts are asked, not the plan's, because a plan
            // may already have left the blocked parts out.
            foreach (var part in PackageLayout.Included(options).Where(PackageLayout.HasTarget))
            {
                // A missing entry leaves settings null, and PrepareDataAsync then falls back to
                // the part's default settings.
                dataSettings.TryGetValue(part, out var settings);
                var fingerprint = PackageFingerprints.For(part, options, language, settings);
                var session = await PrepareDataAsync(part, settings, language, fingerprint, cancellationToken).ConfigureAwait(false);

                // A blocked part is either left out or, when the options do not allow that, stops
                // the build with an exception before any file has been written.
                if (session.Report.CanWrite) sessions[part] = session;
                else if (options.LeaveOutBlockedParts) leftOut.Add(part);
                else throw new PackagePartBlockedException(part, session.Report);
            }

            // The CSV on the Web describes the CSV file, so when the CSV is left out
            // its metadata is left out too.
            if (leftOut.Contains(PackagePart.CsvData) && PackageLayout.Included(options).Contains(PackagePart.Csvw))
                leftOut.Add(PackagePart.Csvw);

            // Entries of left-out parts are removed, along with folders that no longer hold
            // anything.
            var entries = Prune(plan.Entries, leftOut);
            // Trailing separators are trimmed so the suffix lands on the folder's name: out/pkg/
            // gives out/pkg.partial rather than out/pkg/.partial.
            var root = Path.TrimEndingDirectorySeparator(outputRoot);
            var staging = root + StagingSuffix;
            // The zip goes into the parent directory of the full output path, beside the package
            // folder rather than inside it.
            var zipPath = plan.ZipName is null
                ? null
                : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(root))!, plan.ZipName);

            // The writer gets only the sessions that can write and the pruned entries, so a
            // left-out part is neither written nor listed.
            var writer = new PackageWriter(
                this, plan, entries, options, sessions, dataSettings, language,
                staging, progress, leftOut, cancellationToken);

            try
            {
                await writer.WriteAsync().ConfigureAwait(false);

                // Only once the package is whole is the destination touched; the
                // finished staging directory is then moved into place.
                cancellationToken.ThrowIfCancellationRequested();

                // The package and the zip it replaces are removed first.
                if (Directory.Exists(outputRoot)) Directory.Delete(outputRoot, recursive: true);
                // Any existing zip of the same name is deleted before the move as well, so no
                // archive of an earlier package stays beside the new folder.
                if (zipPath is not null && File.Exists(zipPath)) File.Delete(zipPath);
                // Directory.Move needs the destination not to exist, which is why the old package
                // is deleted first.
                Directory.Move(staging, outputRoot);
            }
            catch
            {
                // Any failure, including cancellation, discards the staging folder. Errors while
                // deleting it are swallowed, so the original exception is the one rethrown.
                DeleteQuietly(staging);
                throw;
            }

            // Once the package has been moved into place a cancellation is too late to
            // discard it, but the zip step has its own cancellation check and it deletes
            // its partial archive if that is what is stopping it.
            DatasetExportFile? zip = null;

            if (zipPath is not null)
            {
                try
                {
                    // Reported as its own step. The writer's total counted one extra unit for the
                    // zip whenever the plan names one.
                    writer.Report("Zipping the package", plan.ZipName!, 0, 0);
                    cancellationToken.ThrowIfCancellationRequested();
                    // includeBaseDirectory puts the package folder itself at the archive's top
                    // level, so unzipping recreates it by name.
                    ZipFile.CreateFromDirectory(outputRoot, zipPath, CompressionLevel.Optimal,includeBaseDirectory: true);
                    zip = new DatasetExportFile(zipPath, new FileInfo(zipPath).Length);
                    writer.Finished(plan.ZipName!, zip.Length);
                }
                catch
                {
                    // A failure or cancellation removes the partial archive, but the package
                    // folder already moved into place stays.
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                    throw;
                }
            }

            // The writer's paths are relative, with forward slashes. They are turned into absolute
            // paths under the final output root, not under the staging folder, which no longer
            // exists.
            var files = writer.Files
                .Select(file => new DatasetExportFile(
                    Path.Combine(outputRoot, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)), file.Length))
                .ToList();

            return new PackageResult(outputRoot, files, zip, leftOut);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Release what was built for a part.
    /// </summary>
    public void Release(PackagePart part)
    {
        // The cached data session is disposed, while the metadata document is only forgotten.
        lock (cacheLock)
        {
            if (prepared.Remove(part, out var data))
                data.Session.Dispose();

            documents.Remove(part);
        }
    }

    public void Dispose()
    {
        // A second call returns at once. The flag is set before the caches are emptied, so new
        // checks and builds are refused from here on.
        if (disposed) return;
        disposed = true;

        lock (cacheLock)
        {
            foreach (var (_, session) in prepared.Values)
                session.Dispose();

            prepared.Clear();
            documents.Clear();
        }

        // The gate is disposed only after the caches have been cleared.
        gate.Dispose();
    }

    // ---- checks ----

    private async Task<SasquatchExportSession> PrepareDataAsync(PackagePart part,DatasetExportSettings? settings,string language,string fingerprint,CancellationToken cancellationToken)
    {
        // The lock is held only for the lookup. The slow prepare below runs outside it.
        lock (cacheLock)
        {
            // A fingerprint mismatch falls through to a fresh prepare, whose result replaces and
            // disposes the stale entry.
            if (prepared.TryGetValue(part, out var cached) && cached.Fingerprint == fingerprint)
                return cached.Session;
        }

        // Settings that were not given come from the part's defaults for this stem and language.
        // The target is then taken from the part, whatever the settings said.
        var chosen = (settings ?? PackageLayout.DefaultSettings(part, Stem, language)).Snapshot();
        chosen.Target = PackageLayout.Target(part);
        // Overwrite is always set, so writing into the staging folder does not depend on the
        // caller's choice.
        chosen.Overwrite = true;

        var session = await SasquatchExportSession
            .PrepareAsync(parquetPath, frame, chosen, progress: null, cancellationToken)
            .ConfigureAwait(false);

        lock (cacheLock)
        {
            // Another prepare for the same part may have stored a session while the lock was
            // released. Whatever is stored is disposed and replaced by this one.
            if (prepared.Remove(part, out var old))
                old.Session.Dispose();

            prepared[part] = (fingerprint, session);
        }

        return session;
    }

    private ExportDocument DescribeCsv(SasquatchExportSession csv,string language,string fingerprint,CancellationToken cancellationToken)
    {
        lock (cacheLock)
        {
            if (documents.TryGetValue(PackagePart.Csvw, out var cached) && cached.Fingerprint == fingerprint)
                return cached.Document;
        }

        // A CSV session without a layout cannot be described, and the exception reaches the check
        // or build that asked.
        var layout = csv.CsvLayout ?? throw new InvalidOperationException("The CSV part has no CSV layout.");

        // The CSV is named after the dataset stem with a .csv extension.
        var document = new CsvwExporter(new CsvwExportRequest($"{Stem}.csv", layout, language),context).Build(cancellationToken);

        // Stored unconditionally, replacing any older Csvw document whatever its fingerprint.
        lock (cacheLock)
            documents[PackagePart.Csvw] = (fingerprint, document);

        return document;
    }

    private ExportDocument BuildDocument(PackagePart part,PackageOptions options,string language,string fingerprint,CancellationToken cancellationToken)
    {
        lock (cacheLock)
        {
            if (documents.TryGetValue(part, out var cached) && cached.Fingerprint == fingerprint)
                return cached.Document;
        }

        // Built outside the lock like a data session, then stored under its fingerprint, replacing
        // any older document for the part.
        var document = CreateExporter(part, options, language).Build(cancellationToken);

        lock (cacheLock)
            documents[part] = (fingerprint, document);

        return document;
    }

    private IMetadataExporter CreateExporter(PackagePart part,PackageOptions options,string language)
    {
        // Captured into a local so the helper below sets every exporter's data file to the source
        // Parquet path.
        var dataFilePath = parquetPath;

        // Sets the language and data file path on any standard options object and hands back the
        // same object, so each case stays one expression.
        T build<T>(T exportOptions) where T : StandardMetadataExportOptions
        {
            exportOptions.Language = language;
            exportOptions.DataFilePath = dataFilePath;
            return exportOptions;
        }

        // Each metadata part maps to one exporter with fixed format choices. The codebook writes
        // DDI 2.6 only when it is chosen and DDI 2.5 otherwise, and the lifecycle part always
        // writes DDI 3.3. Frictionless points at data/<stem>.parquet when the Parquet part is
        // chosen, and otherwise at the source file's bare name. Any other part throws.
        return part switch
        {
            PackagePart.DdiCodebook => MetadataExporters.Create(
                build(new DdiExportOptions(string.Empty, options.DdiCodebookVersion == DdiVersion.Ddi26 ? DdiVersion.Ddi26 : DdiVersion.Ddi25, options.DdiAgencyId)),
                context, facts),
            PackagePart.DdiLifecycle => MetadataExporters.Create(
                build(new DdiExportOptions(string.Empty, DdiVersion.Ddi33, options.DdiAgencyId)),
                context, facts),
            PackagePart.SchemaOrg => MetadataExporters.Create(
                build(new JsonLdExportOptions(string.Empty, JsonLdFlavor.SchemaOrg) { IncludeVariables = options.IncludeVariables }),
                context, facts),
            PackagePart.DataCite => MetadataExporters.Create(
                build(new DataCiteExportOptions(string.Empty, DataCiteFormat.Xml)),
                context, facts),
            PackagePart.DcatAp => MetadataExporters.Create(
                build(new DcatExportOptions(string.Empty, DcatProfile.DcatAp, RdfFormat.Turtle)),
                context, facts),
            PackagePart.Frictionless => MetadataExporters.Create(
                build(new FrictionlessExportOptions(string.Empty)
                {
                    IncludeVariables = options.IncludeVariables,
                    DataPath = options.Parts.Contains(PackagePart.ParquetData)
                        ? "data/" + Stem + ".parquet"
                        : Path.GetFileName(parquetPath),
                }),
                context, facts),
            _ => throw new ArgumentOutOfRangeException(nameof(part), part, "Not a metadata part."),
        };
    }

    /// <summary>
    /// The package's document. The style and identity are what the form chose for
    /// the package as a whole; only the destination is this file's own.
    /// </summary>
    private PdfExportOptions Document(string targetFileName,string language,PackageOptions options) => new(targetFileName,documentDefaults.PaperSize)
    {
        Style = documentDefaults.Style,
        OrganizationName = documentDefaults.OrganizationName,
        LogoPath = documentDefaults.LogoPath,
        Language = language,
        Citation = citation is not null && citation.AppliesWhen(options.DocumentCitation)
            ? citation.Line : null
    };

    // ---- the plan, made to match what is chosen ----

    /// <summary>
    /// Removes the entries of the parts that are left out.
    ///
    /// A folder exists only to hold something, so once its contents are gone it
    /// goes too, and so does any folder that then holds nothing at all.
    /// </summary>
    private static List<PackageEntry> Prune(IReadOnlyList<PackageEntry> entries,IReadOnlyList<PackagePart>leftOut)
    {
        // In this first pass, entries without a part are always kept, and only entries of left-out
        // parts are dropped.
        var kept = entries.Where(entry => entry.Part is null || !leftOut.Contains(entry.Part.Value)).ToList();

        // A folder survives when its path is empty, or when a kept non-folder entry sits somewhere
        // below it, directly or through a kept subfolder. For example, if data/csv/x.csv is left
        // out and nothing else lies under data/, both data/ and data/csv/ go. The added "/" stops
        // data from matching database/x.
        return kept.Where(entry =>
            entry.Kind != PackageEntryKind.Folder || entry.RelativePath.Length == 0 ||
            kept.Any(other => other.Kind != PackageEntryKind.Folder &&
                              other.RelativePath.StartsWith(entry.RelativePath + "/", StringComparison.Ordinal)) ||
            kept.Any(other => other.Kind == PackageEntryKind.Folder &&
                              other.RelativePath.StartsWith(entry.RelativePath + "/", StringComparison.Ordinal) &&
                              kept.Any(file => file.Kind != PackageEntryKind.Folder &&
                                               file.RelativePath.StartsWith(other.RelativePath + "/", StringComparison.Ordinal))))
            .ToList();
    }

    private static void DeleteQuietly(string directory)
    {
        try
        {
            // Failures to delete are ignored, so the exception that triggered the cleanup is the
            // one the caller sees.
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // ---- writing the package ----

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Forwards progress from an exporter to a delegate.
    /// </summary>
    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to the synchronization context it captured.
        /// </summary>
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Writes the staged package. One method per part keeps each rule — the
    /// readme's links from the staged file list, the preservation record and
    /// checksums from the actual files, the bag's manifests from the actual payload —
    /// in one place.
    /// </summary>
    private sealed class PackageWriter(
        PackageSession owner,
        PackagePlan plan,
        IReadOnlyList<PackageEntry> entries,
        PackageOptions options,
        IReadOnlyDictionary<PackagePart, SasquatchExportSession> sessions,
        IReadOnlyDictionary<PackagePart, DatasetExportSettings> dataSettings,
        string language,
        string staging,
        IProgress<PackageProgress>? progress,
        IReadOnlyList<PackagePart> leftOut,
        CancellationToken cancellationToken)
    {
        /// <summary>
        /// Every file written, in write order, as BuildAsync returns them through Files.
        /// </summary>
        private readonly List<(string RelativePath, long Length)> files = [];
        /// <summary>
        /// The same files with their part, finish time and row count, for the preservation records.
        /// </summary>
        private readonly List<WrittenFile> written = [];
        /// <summary>
        /// Checksums keyed by absolute path, so preservation, the crate and the bag hash one file
        /// only once. Ordinal keys make the path match exact.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyDictionary<PackageChecksum, string>> digests = new(StringComparer.Ordinal);
        /// <summary>
        /// Set when WriteAsync starts, and given to the preservation records as the package's start
        /// time.
        /// </summary>
        private DateTimeOffset started;

        /// <summary>One file, recorded as it is written.</summary>
        private sealed record WrittenFile(
            string RelativePath, long Length, PackagePart? Part, DateTimeOffset Finished, long? RowCount);

        /// <summary>The packaged files' names and sizes, relative to the package folder.</summary>
        public IReadOnlyList<(string RelativePath, long Length)> Files => files;

        /// <summary>
        /// Progress total: one unit per file or bag-tag entry in the plan, plus one for the zip
        /// when there is one.
        /// </summary>
        private readonly int total = entries.Count(entry => entry.Kind is PackageEntryKind.File or PackageEntryKind.BagTag)
            + (plan.ZipName is not null ? 1 : 0);

        /// <summary>
        /// Count of finished steps, raised by each Finished call.
        /// </summary>
        private int done;

        /// <summary>
        /// With an empty payload root the payload is the staging folder itself; otherwise it is the
        /// named subfolder of it.
        /// </summary>
        private string PayloadRoot => plan.PayloadRoot.Length == 0 ? staging : Path.Combine(staging, plan.PayloadRoot);

        public async Task WriteAsync()
        {
            started = DateTimeOffset.UtcNow;

            // A staging folder left from an earlier run is removed, so the Parquet copy's
            // CreateNew and the directory scans below see only this run's files.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            Directory.CreateDirectory(staging);

            // Folders are created up front from the plan so each writer can write straight to its
            // path. The entry with an empty path is the staging folder itself and is skipped.
            foreach (var folder in entries.Where(entry => entry.Kind == PackageEntryKind.Folder && entry.RelativePath.Length > 0))
                Directory.CreateDirectory(Absolute(folder.RelativePath));

            // Data goes first, so that every later step finds the data files in the recorded list
            // or on disk.
            foreach (var part in PartsOf(PackageLayout.IsData))
                await WriteDataAsync(part).ConfigureAwait(false);

            // CSVW is written only if the plan still has it. Prune drops it together with the CSV
            // data.
            var csvw = Entry(PackagePart.Csvw);
            if (csvw is not null) WriteCsvw(csvw);

            foreach (var part in PartsOf(PackageLayout.IsDictionary))
                await WriteDictionaryAsync(part).ConfigureAwait(false);

            foreach (var part in PartsOf(PackageLayout.IsMetadata))
                WriteMetadata(part);

            // One record describes the whole package; it is built once, when a part
            // first needs it.
            ExportRecord? record = null;

            // The record is built at most once and shared by the readme, the preservation records,
            // the crate and the bag.
            var readme = Entry(PackagePart.Readme);
            if (readme is not null)
            {
                record = ExportRecordBuilder.Build(owner.context, language);
                WriteReadme(readme, record);
            }

            // Any preservation entry in the plan triggers one preservation pass, which writes only
            // the forms the plan names.
            if (entries.Any(entry => entry.Part is { } part && PackageLayout.IsPreservation(part)))
            {
                record ??= ExportRecordBuilder.Build(owner.context, language);
                await WritePreservationAsync(record).ConfigureAwait(false);
            }

            // The crate comes after the preservation files, so it lists and checksums them like
            // any other payload file.
            var crate = Entry(PackagePart.RoCrate);
            if (crate is not null)
            {
                record ??= ExportRecordBuilder.Build(owner.context, language);
                await WriteRoCrateAsync(crate, record).ConfigureAwait(false);
            }

            // The bag is written last because its manifest hashes every payload file, the crate
            // and preservation records included.
            if (options.Container == PackageContainer.BagIt)
                await WriteBagAsync(record ?? ExportRecordBuilder.Build(owner.context, language)).ConfigureAwait(false);
        }

        // ---- naming and reporting ----

        private IEnumerable<PackagePart> PartsOf(Func<PackagePart, bool> predicate) => entries
            .Select(entry => entry.Part).OfType<PackagePart>().Distinct().Where(predicate);

        /// <summary>
        /// The first plan entry of the part, or null when the plan does not have it.
        /// </summary>
        private PackageEntry? Entry(PackagePart part) => entries.FirstOrDefault(entry => entry.Part == part);

        private IEnumerable<PackageEntry> Entries(PackagePart part) => entries.Where(entry => entry.Part == part);

        /// <summary>
        /// Plan paths use forward slashes and are converted to the platform separator under the
        /// staging folder.
        /// </summary>
        private string Absolute(string relativePath) => Path.Combine(staging, relativePath.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// The inverse of Absolute, back to forward slashes, so recorded paths look the same on
        /// every platform.
        /// </summary>
        private string Relative(string absolutePath) => Path.GetRelativePath(staging, absolutePath).Replace('\\', '/');

        /// <summary>
        /// Takes the size from disk after writing, for writers that do not report a length.
        /// </summary>
        private void Record(string absolutePath,PackagePart?part=null)
            => Written(Relative(absolutePath), new FileInfo(absolutePath).Length, part);

        /// <summary>
        /// Reports a step in progress without advancing the done count.
        /// </summary>
        public void Report(string label, string? relativePath, long completed, long totalUnits)
            => progress?.Report(new PackageProgress(done, total, label, relativePath, completed, totalUnits, false));

        /// <summary>
        /// Records a file the moment it has been written. The readme's list, the
        /// PREMIS inventory and the manifests all talk about what is on disk, so
        /// each writer reports the file it finished and its part.
        /// </summary>
        public void Written(string relativePath,long length,PackagePart? part=null,long? rowCount=null)
        {
            // Both lists grow together. files holds what BuildAsync returns, and written holds
            // what preservation needs.
            files.Add((relativePath, length));
            // The finish time is taken now, so it is when the file was recorded, not when writing
            // began.
            written.Add(new WrittenFile(relativePath, length, part, DateTimeOffset.UtcNow, rowCount));
            Finished(relativePath, length);
        }

        public void Finished(string relativePath,long length)
        {
            // Also called directly for the zip, which is counted but not listed as a package file.
            done++;
            progress?.Report(new PackageProgress(done, total, "Written", relativePath, length, length, true));
        }

        // ---- data ----

        private async Task WriteDataAsync(PackagePart part)
        {
            // Each writer checks for cancellation before it starts, so a stop takes effect between
            // files.
            cancellationToken.ThrowIfCancellationRequested();

            // Only the part's first entry names the target. A session may write more files beside
            // it, and those are recorded from its result.
            var first = Entries(part).First();
            var target = Absolute(first.RelativePath);

            if (part == PackagePart.ParquetData)
            {
                // The Parquet part is a byte copy of the source file, not an export.
                await CopyParquetAsync(first.RelativePath, target).ConfigureAwait(false);
                Record(target, part);
                return;
            }

            var label = ExportFamily(part);
            Report("Writing " + label + " data", first.RelativePath, 0, 0);

            // Uses the session prepared before anything was written. Of the files it returns, a
            // .sas7bcat file gets no row count and every other file gets the session's row count.
            var result = await sessions[part].WriteAsync(
                target,new Relay<DatasetProgress>(value => Report("Writing " + label + " data", first.RelativePath, value.Completed, value.Total)),cancellationToken)
                .ConfigureAwait(false);

            // A session wrote exactly what it reported; nothing is listed from a
            // directory scan, so the package records each file's own byte count.
            foreach (var file in result.Files)
                Written(Relative(file.FileName),file.Length,part,
                    rowCount: file.FileName.EndsWith(".sas7bcat", StringComparison.OrdinalIgnoreCase) ? null : result.RowCount);
        }

        private async Task CopyParquetAsync(string relativePath,string target)
        {
            var source = new FileInfo(owner.parquetPath);

            // Progress is measured in bytes of the source file.
            Report("Copying the Parquet file", relativePath, 0, source.Length);

            // 1 MiB buffers with sequential-scan and asynchronous I/O. FileShare.Read lets other
            // readers open the source meanwhile.
            await using var input = new FileStream(
                source.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            // CreateNew fails if the file already exists. Because the staging folder is recreated,
            // a file there would have to come from this run.
            await using var output = new FileStream(
                target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous);

            var buffer = new byte[1 << 20];
            long copied = 0;

            // Copies until ReadAsync returns zero, reporting after each chunk. With full chunks a
            // 3.5 MiB file reports at 1, 2, 3 and 3.5 MiB.
            for (int read; (read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                copied += read;
                Report("Copying the Parquet file", relativePath, copied, source.Length);
            }
        }

        private async Task WriteDictionaryAsync(PackagePart part)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var entry = Entries(part).First();
            var target = Absolute(entry.RelativePath);

            switch (PackageLayout.DictionaryFormat(part))
            {
                case DataDictionaryFormat.Pdf:
                    Report("Rendering the PDF data dictionary", entry.RelativePath, 0, 0);
                    // Rendered to the absolute target with the package's shared document options
                    // and the statistics gathered so far.
                    await CatalogDocumentRenderer.GeneratePdfAsync(owner.context, owner.Document(target, language, options),
                        cancellationToken, owner.statistics).ConfigureAwait(false);
                    Record(target, part);
                    break;

                case DataDictionaryFormat.Html:
                    Report("Rendering the HTML data dictionary", entry.RelativePath, 0, 0);
                    await CatalogDocumentRenderer.GenerateHtmlAsync(owner.context, owner.Document(target, language, options),
                        cancellationToken, owner.statistics).ConfigureAwait(false);
                    Record(target, part);
                    break;

                case DataDictionaryFormat.Csv:
                case DataDictionaryFormat.Excel:
                    // ExcelDictionary is the only part mapped to Excel here; any other part
                    // reaching this case is written as CSV.
                    var tabular = part == PackagePart.ExcelDictionary ? TabularFormat.Excel : TabularFormat.Csv;

                    // A CSV dictionary is written under the dictionary's own stem.
                    var underName = tabular == TabularFormat.Csv
                        ? Path.Combine(Path.GetDirectoryName(target)!,
                            PackageLayout.DictionaryStem(owner.Stem) + ".csv")
                        : target;

                    Report("Writing the " + (tabular == TabularFormat.Excel ? "Excel" : "CSV") + " data dictionary", entry.RelativePath, 0, 0);

                    // The output name is rebuilt from the dictionary stem in the target's folder
                    // for CSV, and is the planned target for Excel.
                    var output = new MetadataExportOptions(underName) { Language = language };

                    // The tabular exporter may return more than one file, and each is recorded
                    // under this part.
                    foreach (var file in await new ExportDataDictionaryAsTabular().ExportDataDictionaryAsync(
                                 owner.context, output, tabular, cancellationToken).ConfigureAwait(false))
                        Written(Relative(file.FileName), file.Length, part);

                    break;
            }
        }

        private void WriteCsvw(PackageEntry entry)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Report("Writing CSV on the Web metadata", entry.RelativePath, 0, 0);

            // The CSV data part's settings, if any, go into the fingerprint, because the CSVW
            // document describes that CSV's layout.
            dataSettings.TryGetValue(PackagePart.CsvData, out var csv);

            var csvFingerprint = PackageFingerprints.For(PackagePart.Csvw, options, language, csv);

            // Reuses a document cached during a check when the fingerprint matches. Otherwise it
            // builds one from the CSV session prepared for this build.
            var document = owner.DescribeCsv(sessions[PackagePart.CsvData], language, csvFingerprint, cancellationToken);

            // WriteTo returns the files it created, and each is recorded under the CSVW part.
            foreach (var file in document.WriteTo(Absolute(entry.RelativePath)))
                Written(Relative(file.FileName), file.Length, PackagePart.Csvw);
        }

        private void WriteMetadata(PackagePart part)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var entry = Entries(part).First();
            Report("Writing " + MetadataLabel(part) + " metadata", entry.RelativePath, 0, 0);

            // The fingerprint is computed without data settings.
            var fingerprint = PackageFingerprints.For(part, options, language, dataSettings: null);
            // Reuses the document a check built when the fingerprint matches, so the exporter does
            // not run twice.
            var document = owner.BuildDocument(part, options, language, fingerprint, cancellationToken);

            foreach (var file in document.WriteTo(Absolute(entry.RelativePath)))
                Written(Relative(file.FileName), file.Length, part);
        }

        private void WriteReadme(PackageEntry entry,ExportRecord record)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Earlier steps have already recorded their files, so the file list below sees every
            // data, CSVW, dictionary and metadata file.
            Report("Writing the readme", entry.RelativePath, 0, 0);

            // Paths inside the payload, which is what the readme names when it points
            // at a file.
            var list = files.Select(file => new ReadmeFile(PayloadRelative(file.RelativePath), Describe(file.RelativePath))).ToList();

            // The preservation records and the crate are written after the readme, so
            // they are listed from the plan.
            foreach (var part in new[] { PackagePart.Premis, PackagePart.PremisRdf, PackagePart.Mets, PackagePart.RoCrate })
                if (Entry(part) is { } file)
                    list.Add(new ReadmeFile(PayloadRelative(file.RelativePath), file.Description));

            // The readme options, the current UTC time and the left-out parts' descriptions, given
            // with an empty file name, are passed to the readme builder.
            var text = PackageReadme.Build(
                plan.PackageName, record, list,
                options.ReadmeDatasetInformation, options.ReadmeFileList, DateTime.UtcNow,
                leftOut.Select(part => PackageLayout.Describe(part, string.Empty, options)).ToList());

            var absolutePath = Absolute(entry.RelativePath);
            // Written as UTF-8 without a byte-order mark, like the other text files the writer
            // creates.
            File.WriteAllText(absolutePath, text, Utf8NoBom);
            Record(absolutePath, PackagePart.Readme);
        }

        private async Task WritePreservationAsync(ExportRecord record)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Report("Describing the files for preservation", null, 0, 0);

            // One record per written file, with its checksums and its format.
            var preserved = new List<PremisFile>();
            // Covers every file recorded so far (data, CSVW, dictionaries, metadata and the
            // readme), but not the preservation files being written now or the crate.
            foreach (var file in written)
            {
                var absolute = Absolute(file.RelativePath);
                // The cache computes every algorithm the package needs in one go, so the crate and
                // the bag later reuse these results.
                var digests = await DigestsAsync(absolute).ConfigureAwait(false);
                // Data settings are looked up only for a file whose part has settings; every other
                // file passes null.
                var settings = file.Part is { } part && dataSettings.TryGetValue(part, out var given) ? given : null;

                // For the Parquet copy, the written time is left empty and the row count comes
                // from the record's structural count, which is left empty when zero or less. Other
                // files keep their own finish time and row count.
                preserved.Add(new PremisFile
                {
                    RelativePath = PayloadRelative(file.RelativePath),
                    Role = Role(file.Part),
                    Part = file.Part,
                    Format = PremisFormats.Describe(Path.GetFileName(absolute), file.Part, settings, absolute),
                    Size = file.Length,
                    Sha256 = digests.GetValueOrDefault(PackageChecksum.Sha256),
                    Sha512 = digests.GetValueOrDefault(PackageChecksum.Sha512),
                    Written = file.Part is not PackagePart.ParquetData ? file.Finished : null,
                    RowCount = file.Part is not PackagePart.ParquetData
                        ? file.RowCount : record.Structural.RecordCount <= 0 ? null : record.Structural.RecordCount,
                });
            }

            // When the Parquet file is in the package, the source needs no separate name or
            // SHA-256. Otherwise both are taken from the source file outside it.
            var sourceIsInPackage = written.Any(file => file.Part == PackagePart.ParquetData);
            // For example, a bag that is zipped is described as "a BagIt bag, zipped".
            var shape = (options.Container == PackageContainer.BagIt ? "a BagIt bag" : "a folder")
                      + (plan.ZipName is not null ? ", zipped" : string.Empty);

            // The source evidence is read from a string the frame holds in the metadata context
            // under a fixed key, and the read time comes from the frame's timestamp for that
            // context.
            var context = new PremisBuildContext
            {
                PackageName = plan.PackageName,
                PackageShape = shape,
                PackageStarted = started,
                DigestsComputed = DateTimeOffset.UtcNow,

                // Only a bag names its source organization.
                SourceOrganization = options.Container == PackageContainer.BagIt ? options.SourceOrganization : null,
                SourceFileName = sourceIsInPackage ? null : Path.GetFileName(owner.parquetPath),
                SourceSha256 = sourceIsInPackage ? null : owner.facts.Describe(owner.parquetPath, record.Structural).Sha256,
                SourceEvidence = SourceEvidence.Read(owner.context.Frame.GetString(
                    owner.context.MetadataContext, "https://datadocumentation.org/ns/datadoc#sasquatchProvenanceV1")),
                SourceRead = owner.context.Frame.GetTimestamp(owner.context.MetadataContext),
            };

            // One model feeds all three forms below.
            var model = PremisModelBuilder.Build(record, preserved, context, new ExportIssueCollector());

            // Three forms of the same record: PREMIS XML, RDF and a METS profile.
            foreach (var part in new[] { PackagePart.Premis, PackagePart.PremisRdf, PackagePart.Mets })
            {
                var entry = Entry(part);
                // A form the plan does not name is skipped.
                if (entry is null) continue;

                cancellationToken.ThrowIfCancellationRequested();
                Report("Writing the preservation metadata", entry.RelativePath, 0, 0);

                // Only the three parts in the loop reach this switch, and the default arm writes
                // PREMIS XML.
                var text = part switch
                {
                    PackagePart.PremisRdf => PremisRdfWriter.Build(model),
                    PackagePart.Mets => ExportXml.Text(PremisMetsWriter.Build(model)),
                    _ => ExportXml.Text(PremisXmlWriter.Build(model)),
                };

                var absolutePath = Absolute(entry.RelativePath);
                await File.WriteAllTextAsync(absolutePath, text, Utf8NoBom, cancellationToken).ConfigureAwait(false);
                Record(absolutePath, part);
            }
        }

        /// <summary>
        /// Data parts are data, metadata parts and CSVW are metadata, and anything else, including
        /// a file recorded without a part, is documentation.
        /// </summary>
        private static PremisFileRole Role(PackagePart? part)
        {
            if (part is { } datasetPart && PackageLayout.IsData(datasetPart)) return PremisFileRole.Data;
            if (part is { } metadataPart && (PackageLayout.IsMetadata(metadataPart) || metadataPart == PackagePart.Csvw)) return PremisFileRole.Metadata;
            return PremisFileRole.Documentation;
        }

        /// <summary>Computed once per distinct file and shared by every manifest that names it.</summary>
        private async Task<IReadOnlyDictionary<PackageChecksum, string>> DigestsAsync(string absolutePath)
        {
            if (digests.TryGetValue(absolutePath, out var known)) return known;

            // The set holds SHA-256 when the plan has a crate or a preservation record, plus the
            // bag's chosen checksum. It depends only on the plan and options, so it is the same on
            // every call and a cached entry holds every algorithm needed.
            var algorithms = new HashSet<PackageChecksum>();
            if (entries.Any(entry => entry.Part is { } part && (part == PackagePart.RoCrate || PackageLayout.IsPreservation(part))))
                algorithms.Add(PackageChecksum.Sha256);
            if (options.Container == PackageContainer.BagIt)
                algorithms.Add(options.BagChecksum);

            var result = await FileChecksums.HashAsync(absolutePath, algorithms, cancellationToken).ConfigureAwait(false);
            digests[absolutePath] = result;
            return result;
        }

        private async Task WriteRoCrateAsync(PackageEntry entry,ExportRecord record)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Report("Writing the RO-Crate manifest", entry.RelativePath, 0, 0);

            // Every file except the crate itself, with its byte size and SHA-256.
            // The descriptions come from the package plan; where a file is not on
            // the plan it says what it is.
            var packaged = new List<PackagedFile>();
            // Files are read from disk and sorted ordinally, so the crate lists them in the same
            // order on every run.
            foreach (var path in Directory.EnumerateFiles(PayloadRoot, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var relative = Path.GetRelativePath(PayloadRoot, path).Replace('\\', '/');
                // The crate's own file is skipped because it is being written now.
                if (relative == "ro-crate-metadata.json") continue;

                // SHA-256 is always in the digest set when the plan has a crate, so this lookup
                // finds it.
                var digest = (await DigestsAsync(path).ConfigureAwait(false))[PackageChecksum.Sha256];
                // The description is looked up by the staging-relative path, while the crate lists
                // the payload-relative one.
                packaged.Add(new PackagedFile(relative, new FileInfo(path).Length, digest, Describe(Relative(path))));
            }

            await RoCrateMetadataWriter.WriteAsync(PayloadRoot, record, packaged, issues: null).ConfigureAwait(false);
            // The crate file's name is fixed by its writer, so it is recorded under that name in
            // the payload root.
            Record(Path.Combine(PayloadRoot, "ro-crate-metadata.json"), PackagePart.RoCrate);
        }

        private async Task WriteBagAsync(ExportRecord record)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Report("Writing the bag manifests", PackageLayout.ManifestName(options.BagChecksum), 0, 0);

            // Each line ends in a line feed only.
            const string Declaration = "BagIt-Version: 1.0\nTag-File-Character-Encoding: UTF-8\n";
            var declaration = Path.Combine(staging, "bagit.txt");
            await File.WriteAllTextAsync(declaration, Declaration, Utf8NoBom, cancellationToken).ConfigureAwait(false);
            Record(declaration);

            // The manifest and the bag-info describe the data directory, so they
            // are computed after every file above has been written — never before.
            var manifest = new StringBuilder();
            // Payload-Oxum needs the total bytes and the number of payload files, so both are
            // gathered in the same pass as the manifest.
            long payloadBytes = 0;
            int payloadCount = 0;

            // Sorted ordinally so the manifest lines come out in a stable order.
            foreach (var path in Directory.EnumerateFiles(PayloadRoot, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                // Goes through the cache, so files already hashed for preservation or the crate
                // are not read again.
                var digest = (await DigestsAsync(path).ConfigureAwait(false))[options.BagChecksum];

                // Each line is the digest, two spaces, then the path relative to the bag root,
                // such as "<digest>  <payload root>/x.csv".
                manifest.Append(digest).Append("  ").Append(Relative(path)).Append('\n');
                payloadBytes += new FileInfo(path).Length;
                payloadCount++;
            }

            var manifestPath = Path.Combine(staging, PackageLayout.ManifestName(options.BagChecksum));
            await File.WriteAllTextAsync(manifestPath, manifest.ToString(), Utf8NoBom, cancellationToken).ConfigureAwait(false);
            Record(manifestPath);

            var info = new StringBuilder();

            // Source-Organization is written only when it is set, and it is trimmed.
            if (!string.IsNullOrWhiteSpace(options.SourceOrganization))
                info.Append("Source-Organization: ").Append(options.SourceOrganization.Trim()).Append('\n');

            // The bagging date is the current UTC day.
            info.Append("Bagging-Date: ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd")).Append('\n');
            // Bytes, then a dot, then the count: three files of 1,200 bytes in total give 1200.3.
            info.Append("Payload-Oxum: ").Append(payloadBytes).Append('.').Append(payloadCount).Append('\n');
            info.Append("External-Identifier: ").Append(plan.PackageName).Append('\n');

            // Without a given description the title is used, and without a title the package name.
            var title = record.Text(record.Descriptive.Title);
            var description = string.IsNullOrWhiteSpace(options.ExternalDescription)
                ? "Dataset package: " + (string.IsNullOrWhiteSpace(title) ? plan.PackageName : title)
                : options.ExternalDescription.Trim();

            info.Append("External-Description: ").Append(description).Append('\n');

            var infoPath = Path.Combine(staging, "bag-info.txt");
            await File.WriteAllTextAsync(infoPath, info.ToString(), Utf8NoBom, cancellationToken).ConfigureAwait(false);
            Record(infoPath);

            // The tag manifest lists what sits outside the data directory, which is
            // everything else the bag is made of.
            var tags = new StringBuilder();

            // Only these three tag files are hashed. The tag manifest is written after them and
            // does not list itself.
            foreach (var path in new[] { declaration, infoPath, manifestPath })
            {
                // Hashed directly rather than through the cache, with the bag's one algorithm.
                var digest = await FileChecksums.HashAsync(path, options.BagChecksum, cancellationToken).ConfigureAwait(false);
                tags.Append(digest).Append("  ").Append(Relative(path)).Append('\n');
            }

            var tagManifestPath = Path.Combine(staging, PackageLayout.TagManifestName(options.BagChecksum));
            await File.WriteAllTextAsync(tagManifestPath, tags.ToString(), Utf8NoBom, cancellationToken).ConfigureAwait(false);
            Record(tagManifestPath);
        }

        /// <summary>
        /// A path relative to the payload root, as the package readme writes one.
        /// </summary>
        private string PayloadRelative(string stagingRelativePath)
        {
            // With an empty payload root the prefix is empty and every path passes through
            // unchanged; with a root of data, data/x.csv becomes x.csv.
            var prefix = plan.PayloadRoot.Length == 0 ? string.Empty : plan.PayloadRoot + "/";

            // A path outside the payload, such as a file at the bag root, is returned as it is.
            return stagingRelativePath.StartsWith(prefix, StringComparison.Ordinal)
                ? stagingRelativePath[prefix.Length..]
                : stagingRelativePath;
        }

        /// <summary>
        /// What the package plan says about a file, or what it is: the readme is
        /// written into a package the plan did not name, and the manifests inside a
        /// bag are not on the plan at all.
        /// </summary>
        private string Describe(string stagingRelativePath)
        {
            // The plan's own entry for the path wins.
            var entry = plan.Entry(stagingRelativePath);
            if (entry is not null) return entry.Description;

            // Otherwise the file takes the part of any planned entry in the same folder, which
            // covers extra files a session wrote. A file in a folder with no planned part gets a
            // generic line.
            var part = entries.FirstOrDefault(other => other.Part is not null && SameFolder(other.RelativePath, stagingRelativePath))?.Part;
            return part is { } planned
                ? PackageLayout.Describe(planned, Path.GetFileName(stagingRelativePath), options)
                : "Written with the package.";
        }

        /// <summary>
        /// Compares parent folders ordinally. Two files at the root both have an empty folder, so
        /// they match.
        /// </summary>
        private static bool SameFolder(string left,string right)
            => string.Equals(Path.GetDirectoryName(left), Path.GetDirectoryName(right), StringComparison.Ordinal);

        // ---- labels ----

        private static string ExportFamily(PackagePart part) => part switch
        {
            PackagePart.CsvData => "CSV",
            PackagePart.SpssData => "SPSS",
            PackagePart.StataData => "Stata",
            PackagePart.SasData => "SAS",
            PackagePart.ExcelData => "Excel",
            _ => "Parquet",
        };

        /// <summary>
        /// Any part not listed, Frictionless included, is labelled Frictionless.
        /// </summary>
        private static string MetadataLabel(PackagePart part) => part switch
        {
            PackagePart.DdiCodebook => "DDI Codebook",
            PackagePart.DdiLifecycle => "DDI Lifecycle",
            PackagePart.SchemaOrg => "Schema.org",
            PackagePart.DataCite => "DataCite",
            PackagePart.DcatAp => "DCAT-AP",
            _ => "Frictionless",
        };
    }
}
