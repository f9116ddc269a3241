using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Catalog.Reports;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Export;
using ZentaNex.Commands.DataDictionary;
using ZentaNex.Commands.Export;
using ZentaNex.Commands.Export.Premis;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Commands;

/// <summary>
/// One data file inside a record package: the file's SDTL <c>Stem</c>, its resolved
/// <see cref="DataFrameContext"/> (for the preview / summary document), and a streaming
/// fetch of its decoded table as CSV.
/// </summary>
public sealed class PackageDataFile
{
    /// <summary>SDTL stem; the record-document section heading and file-name stem.</summary>
    public required string Stem { get; init; }

    /// <summary>The resolved dataframe entity (path, format, variables, size).</summary>
    public required Renbetra.Data.Metadata.Model.DataFrameEntity Frame { get; init; }

    /// <summary>Resolved context; <see cref="DataFrameContext.DataSource"/> present for
    /// loadable tabular data, so the preview / summary / profile are computed.</summary>
    public required DataFrameContext Context { get; init; }

    /// <summary>
    /// Streams the decoded, header-with-labels CSV to a fresh temp file and returns its path
    /// (caller deletes).
    /// </summary>
    public required Func<string, CancellationToken, Task<string>> FetchAsync { get; init; }
}

/// <summary>One non-data original kept in the package (SPSS/Stata syntax, codebook, R script, etc.).</summary>
public sealed class PackageOriginalFile
{
    /// <summary>Package-relative name to store the copy as (already unique; stem + original extension).</summary>
    public required string Name { get; init; }

    /// <summary>The original's SHA-256 as carried by its <c>FileAttachment</c>, for the optional <c>#sha256=</c> fragment.
    /// Null when the original is not a managed file (URL attachment).</summary>
    public string Sha256 { get; init; }

    /// <summary>True when the original is a data input (SDTL References <c>DataFile</c>), not a tracking/attached
    /// extra. Drives the manifest's <c>kind: data</c>: a <c>data</c>-kind original gets no content entry and is
    /// recorded with its SDTL <c>References</c> under a data file (e.g. a <c>.rda</c> become a <c>.csv</c>),
    /// rather than being copied alongside the converted tables as if it were one.</summary>
    public bool IsDataSource { get; init; }

    /// <summary>Writes the original's bytes into the archive stream.</summary>
    public required Func<Stream, CancellationToken, Task> CopyToAsync { get; init; }
}

/// <summary>
/// Inputs for building a record package:
/// the rendered record, its data frames with their decoded CSVs, the non-data originals, and
/// the metadata needed to write the manifest and the derived DOCX/PDF renderings.
/// </summary>
public sealed class RecordPackageRequest
{
    /// <summary>Package base name (the user's name, or <c>&lt;record label&gt;_package</c>); the zip is this + <c>.zip</c>.</summary>
    public required string PackageName { get; init; }

    /// <summary>The full record (its dataframes carry files + variables) - the renderer input.</summary>
    public required DataFrameContext Record { get; init; }

    /// <summary>The record's data frames, each with its metadata context ordered first-use-first (sandbox
    /// areas alphabetical after), so the first file is the canonical preview and the order matches the renderers.</summary>
    public IReadOnlyList<PackageDataFile> DataFiles { get; init; } = Array.Empty<PackageDataFile>();

    /// <summary>Originals kept from the record's tracking/attachment rows (stems of <see cref="DataFiles"/> dropped).</summary>
    public IReadOnlyList<PackageOriginalFile> OriginalFiles { get; init; } = Array.Empty<PackageOriginalFile>();

    /// <summary>The shape switches (fold, languages, omit-original, sha fragment...).</summary>
    public required PackageOptions Options { get; init; }

    /// <summary>Document defaults for the derived PDF/DOCX.</summary>
    public required PdfExportOptions DocumentDefaults { get; init; }

    /// <summary>Primary language for the documentation (<c>en</c>/<c>fr</c>).</summary>
    public string Language { get; init; } = "en";
}

/// <summary>Outcome of a package build: the single output zip and what it was assembled from.</summary>
public sealed record RecordPackageResult(string ZipPath, long Length, int FileCount, IReadOnlyList<string> Notes);

/// <summary>
/// Builds a record package: the record's data files in every format asked for, its metadata and data dictionary,
/// any original uploaded files, and, for a bag, the bag's own files, all in one ZIP file.
/// </summary>
/// <remarks>
/// <para>
/// The ZIP holds one folder named for the package. The data files go in a <c>data</c> folder, the data dictionary
/// in <c>data-dictionary</c>, the uploaded files in <c>original-files</c>, and the metadata in the folder its part
/// names. In a bag all of these sit under the bag's own <c>data</c> folder, beside <c>bagit.txt</c>,
/// <c>bag-info.txt</c> and the manifests.
/// </para>
/// <para>
/// Every file is measured and its checksums taken as it is packed; the SHA-256 taken of a data file when it is read
/// is not taken again when it is packed.
/// </para>
/// <para>
/// The work files go to the work directory, which is made here; the ZIP goes to the given path and is removed if the
/// build fails. The package is written one file at a time, so the ZIP grows as each one arrives.
/// </para>
/// </remarks>
public static partial class RecordPackageBuilder
{
    /// <summary>The folder an uploaded file is copied into.</summary>
    public const string OriginalFilesFolder = "original-files";

    /// <summary>
    /// Tag files and generated text are written without a byte order mark, so the digests taken of
    /// these bytes match what a reader of the bag's UTF-8 tag files sees.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Builds the record package into a ZIP file.
    /// </summary>
    public static async Task<RecordPackageResult> BuildAsync(
        RecordPackageRequest request,
        string workDirectory,
        string zipPath,
        IProgress<PackageProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(workDirectory);
        var build = new Build(request, workDirectory, progress, cancellationToken);

        try
        {
            // FileShare.None keeps other processes out of the ZIP until it is finished. The stream
            // and the archive are scoped to this try block, so both are disposed, and the file
            // closed, before the catch deletes it.
            await using var output = new FileStream(zipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None,
                1024 * 1024, FileOptions.Asynchronous);
            using var zip = new ZipArchive(output, ZipArchiveMode.Create);
            await build.WriteAsync(zip).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including cancellation, removes the partial ZIP, so a half-written
            // package is never left at zipPath.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            throw;
        }

        // The length is read only after the archive has been disposed, so it includes the central
        // directory written on dispose.
        return new RecordPackageResult(zipPath, new FileInfo(zipPath).Length, build.FileCount, build.Notes);
    }

    /// <summary>The parts added to every data file in the record.</summary>
    public static IReadOnlyList<PackagePart> DataParts(PackageOptions options) =>
        PackageLayout.Included(options).Where(part => PackageLayout.IsData(part) || part == PackagePart.Csvw).ToList();

    /// <summary>The parts for a whole record, rather than for each data file.</summary>
    public static IReadOnlyList<PackagePart> RecordParts(PackageOptions options) =>
        PackageLayout.Included(options).Where(part => PackageLayout.IsDictionary(part) ||
            (PackageLayout.IsMetadata(part) && part != PackagePart.Csvw)).ToList();

    /// <summary>One bit of the package, and what the readme and the PREMIS file say about it.</summary>
    private sealed record Packed(
        string PayloadPath,
        long Length,
        PackagePart? Part,
        string Description,
        PremisFileRole Role,
        PremisFormat Format,
        IReadOnlyDictionary<PackageChecksum, string> Digests,
        DateTimeOffset? Written,
        long? RowCount);

    /// <summary>One run of the build, so that the state of a run is not something the run has to carry around.</summary>
    private sealed partial class Build
    {
        private readonly RecordPackageRequest request;
        private readonly string work;
        private readonly IProgress<PackageProgress>? progress;
        private readonly CancellationToken cancellationToken;
        private readonly PackageOptions options;
        private readonly List<Packed> packed = new List<Packed>();
        private readonly List<string> notes = new List<string>();
        private readonly ExportFileFactsCache facts = new ExportFileFactsCache();
        /// <summary>
        /// The comparison ignores case, so two payload paths that differ only in case are renamed
        /// apart rather than clashing when extracted on a case-insensitive file system.
        /// </summary>
        private readonly HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly DateTimeOffset started = DateTimeOffset.UtcNow;
        private ZipArchive zip = null!;
        private int tagFiles;

        public Build(RecordPackageRequest request, string work, IProgress<PackageProgress>? progress, CancellationToken cancellationToken)
        {
            this.request = request;
            this.work = work;
            this.progress = progress;
            this.cancellationToken = cancellationToken;
            options = request.Options;
        }

        /// <summary>The number of files in the package, including the bag's own.</summary>
        public int FileCount => packed.Count + tagFiles;

        /// <summary>The notes the package came out with.</summary>
        public IReadOnlyList<string> Notes => notes;

        private bool Bag => options.Container == PackageContainer.BagIt;

        /// <summary>The folder every payload file is under.</summary>
        private string Root => request.PackageName + "/";

        /// <summary>Where the payload files go, inside the bag if there is one.</summary>
        private string Payload => Bag ? Root + "data/" : Root;

        /// <summary>The file name the data files, the data dictionary and the readme share.</summary>
        private string Stem => request.PackageName;

        /// <summary>Writes the package into the archive, and then the bag's files if it is a bag.</summary>
        public async Task WriteAsync(ZipArchive archive)
        {
            zip = archive;

            foreach (PackageDataFile file in request.DataFiles)
            {
                await WriteDataFileAsync(file).ConfigureAwait(false);
            }

            foreach (PackageOriginalFile original in request.OriginalFiles)
            {
                await CopyOriginalAsync(original).ConfigureAwait(false);
            }

            // The data dictionaries first, and then the rest of the metadata.
            foreach (PackagePart part in RecordParts(options).Where(PackageLayout.IsDictionary))
            {
                await WriteDictionaryAsync(part).ConfigureAwait(false);
            }

            // The record, read once and shared by the steps below.
            ExportRecord record = ExportRecordBuilder.Build(request.Record, request.Language);

            // The readme, the preservation files and the RO-Crate description are left out of this
            // loop because they are written later, in a fixed order.
            foreach (PackagePart part in RecordParts(options).Where(part => !PackageLayout.IsDictionary(part) && !PackageLayout.IsPreservation(part)
                && part != PackagePart.Readme && !(part == PackagePart.RoCrate)))
            {
                await WriteMetadataAsync(part, record).ConfigureAwait(false);
            }

            IReadOnlyList<PackagePart> included = PackageLayout.Included(options);

            // The readme after the metadata, and before the preservation files and the bag's own files.
            if (included.Contains(PackagePart.Readme)) await WriteReadmeAsync(record, included).ConfigureAwait(false);

            if (included.Any(PackageLayout.IsPreservation)) await WritePreservationAsync(record, included).ConfigureAwait(false);

            // The RO-Crate description after the other payload files, because it lists every file packed so far
            // with its checksum.
            if (included.Contains(PackagePart.RoCrate)) await WriteRoCrateAsync(record).ConfigureAwait(false);

            // And the tag files last, so that what they describe is final: they list every payload file and its
            // checksum.
            if (Bag) await WriteBagAsync(record).ConfigureAwait(false);
        }

        private async Task WriteDataFileAsync(PackageDataFile file)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<PackagePart> parts = DataParts(options);
            // Each data file gets its own work folder under a fresh GUID, so files that share a
            // stem never overwrite each other's outputs.
            string folder = Path.Combine(work, "data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            try
            {
                Report("Reading the data file", file.Stem + ".parquet");
                string parquet = await file.FetchAsync(folder, cancellationToken).ConfigureAwait(false);
                var source = new FileInfo(parquet);
                string parquetHash = await FileChecksums.HashAsync(parquet, PackageChecksum.Sha256, cancellationToken)
                    .ConfigureAwait(false);

                // Every exporter below is told the data file's name, size and checksum before it runs.
                bool packagesParquet = parts.Contains(PackagePart.ParquetData);
                // The facts must be provided before any metadata is built. The metadata exporters
                // created later read them from this cache, and they describe the Parquet file even
                // when Parquet itself is not packaged.
                facts.Provide(file.Frame.Uuid, new DataFileFacts(file.Stem + ".parquet", source.Length, parquetHash));

                SasquatchExportSession? csv = null;
                try
                {
                    foreach (PackagePart part in parts.Where(part => part is not (PackagePart.ParquetData or PackagePart.Csvw)))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        DatasetExportSettings settings = PackageLayout.DefaultSettings(part, file.Stem, request.Language);
                        settings.Target = PackageLayout.Target(part);
                        settings.Overwrite = true;

                        Report($"Writing {file.Stem} as {Family(part)}", file.Stem);
                        SasquatchExportSession session = await SasquatchExportSession.PrepareAsync(parquet, file.Frame,
                            settings, cancellationToken: cancellationToken).ConfigureAwait(false);

                        // The flag passes ownership of the session. When it is true, the session
                        // moves to csv and the outer finally disposes it instead of the inner one.
                        bool keep = false;
                        try
                        {
                            if (!session.Report.CanWrite)
                            {
                                string reason = DatasetExportBlockers.Describe(session.Report,
                                    file.Frame.Columns.ToDictionary(c => c.Index, c => c.Name));
                                notes.Add($"{file.Stem} was not written as {Family(part)}: {reason}");
                                // A blocked format is reported in the notes and skipped. The rest
                                // of the build carries on.
                                continue;
                            }

                            string output = Path.Combine(folder, file.Stem + "." + settings.Extension);
                            DatasetExportResult result = await session.WriteAsync(output, cancellationToken: cancellationToken)
                                .ConfigureAwait(false);

                            // A SAS dataset is a pair of files, and both go into the package.
                            foreach (DatasetExportFile produced in result.Files)
                            {
                                // A .sas7bcat catalog file holds no rows, so only the data file of
                                // the pair carries the row count.
                                bool dataFile = !produced.FileName.EndsWith(".sas7bcat", StringComparison.OrdinalIgnoreCase);
                                await AddAsync(produced.FileName, "data/" + Path.GetFileName(produced.FileName), part,
                                    PackageLayout.Describe(part, produced.FileName, options), PremisFileRole.Data,
                                    settings, dataFile ? result.RowCount : null,
                                    written: DateTimeOffset.UtcNow).ConfigureAwait(false);
                            }

                            // CSVW is described by the CSV beside it, so the session that can tell it which columns
                            // need quoting is kept open until the descriptor has been rebuilt.
                            keep = part == PackagePart.CsvData && parts.Contains(PackagePart.Csvw);
                            if (keep) csv = session;
                        }
                        finally
                        {
                            if (!keep) session.Dispose();
                        }
                    }

                    // CSVW describes the CSV that was just written, and a CSV that did not write has nothing to
                    // describe, so the part is left out.
                    if (parts.Contains(PackagePart.Csvw) && csv?.CsvLayout is { } layout)
                    {
                        var exporter = new CsvwExporter(new CsvwExportRequest(file.Stem + ".csv", layout, request.Language), file.Context);
                        ExportDocument built = exporter.Build(cancellationToken);
                        await AddTextAsync(built.Text, "data/" + CsvwFileNames.Descriptor(file.Stem + ".csv"),
                            PackagePart.Csvw, PremisFileRole.Metadata).ConfigureAwait(false);
                    }
                }
                finally
                {
                    csv?.Dispose();
                }

                if (packagesParquet)
                {
                    // The SHA-256 taken when the file was read is passed along, so AddAsync does
                    // not read the Parquet file again for it. A record count of zero or less is
                    // reported as no count.
                    await AddAsync(parquet, "data/" + file.Stem + ".parquet", PackagePart.ParquetData,
                        "The data file in Apache Parquet format, as the catalog holds it.", PremisFileRole.Data,
                        rowCount: file.Frame.RecordCount > 0 ? file.Frame.RecordCount : null, knownSha256: parquetHash)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                // Cleanup runs whether or not the exports succeeded, and it never throws over the
                // original exception.
                TryDelete(folder);
            }
        }

        private async Task CopyOriginalAsync(PackageOriginalFile file)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string payloadPath = Unique(OriginalFilesFolder + "/" + file.Name);
            Report("Copying an uploaded file", payloadPath);

            ZipArchiveEntry entry = zip.CreateEntry(Payload + payloadPath, Compression(file.Name));
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // A SHA-512 is only taken when the bag's manifests need it. SHA-256 is always taken,
            // because the checksum check and RO-Crate use it.
            using var sha512 = Bag && options.BagChecksum == PackageChecksum.Sha512 ? IncrementalHash.CreateHash(HashAlgorithmName.SHA512) : null;

            long length;
            await using (Stream target = entry.Open())
            await using (var hashing = new HashingStream(target, sha256, sha512))
            {
                // The bytes are hashed as they are written into the entry, so the uploaded file is
                // read once and the digest covers exactly the bytes that were packed.
                await file.CopyToAsync(hashing, cancellationToken).ConfigureAwait(false);
                length = hashing.Length;
            }

            // The hashes are finalised only after the entry stream has been disposed, once every
            // byte has been appended.
            var digests = new Dictionary<PackageChecksum, string> { [PackageChecksum.Sha256] = Convert.ToHexStringLower(sha256.GetHashAndReset()) };
            if (sha512 is not null)
            {
                digests[PackageChecksum.Sha512] = Convert.ToHexStringLower(sha512.GetHashAndReset());
            }

            // The bytes must be the ones the catalog recorded, however they came to the catalog: the digest is
            // taken while they are written.
            if (file.Sha256 is not null && !string.Equals(file.Sha256, digests[PackageChecksum.Sha256], StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The uploaded file {file.Name} did not match its recorded checksum while it was copied.");
            }

            packed.Add(new Packed(payloadPath, length, null, "An uploaded file, exactly as it is held in the catalog.",
                file.IsDataSource ? PremisFileRole.Data : PremisFileRole.Documentation,
                PremisFormats.Describe(file.Name, null, null, null), digests, null, null));
            Done(payloadPath, length);
        }

        private async Task WriteDictionaryAsync(PackagePart part)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string folder = Path.Combine(work, "dictionary-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            try
            {
                DataDictionaryFormat format = PackageLayout.DictionaryFormat(part);
                string stem = PackageLayout.DictionaryStem(Stem);
                Report("Writing the data dictionary", stem);

                if (format is DataDictionaryFormat.Pdf or DataDictionaryFormat.Html)
                {
                    string target = Path.Combine(folder, stem + "." + MetadataExportFormats.Extension(format));
                    var document = new PdfExportOptions(target, request.DocumentDefaults.PaperSize)
                    {
                        Style = request.DocumentDefaults.Style,
                        OrganizationName = request.DocumentDefaults.OrganizationName,
                        LogoPath = request.DocumentDefaults.LogoPath,
                        Language = request.Language
                    };
                    if (format == DataDictionaryFormat.Pdf) await CatalogDocumentRenderer.GeneratePdfAsync(request.Record, document, cancellationToken).ConfigureAwait(false);
                    else await CatalogDocumentRenderer.GenerateHtmlAsync(request.Record, document, cancellationToken).ConfigureAwait(false);

                    await AddAsync(target, "data-dictionary/" + Path.GetFileName(target), part,
                        PackageLayout.Describe(part, target, options), PremisFileRole.Documentation,
                        written: DateTimeOffset.UtcNow).ConfigureAwait(false);
                    return;
                }

                TabularFormat tabular = format == DataDictionaryFormat.Excel ? TabularFormat.Excel : TabularFormat.Csv;
                string outputFile = Path.Combine(folder, stem + (tabular == TabularFormat.Excel ? ".xlsx" : ".csv"));
                IReadOnlyList<DatasetExportFile> dictionary = await new ExportDataDictionaryAsTabular()
                    .ExportDataDictionaryAsync(request.Record, new MetadataExportOptions(outputFile) { Language = request.Language },
                        tabular, cancellationToken).ConfigureAwait(false);

                foreach (DatasetExportFile produced in dictionary)
                {
                    await AddAsync(produced.FileName, "data-dictionary/" + Path.GetFileName(produced.FileName), part,
                        PackageLayout.Describe(part, produced.FileName, options), PremisFileRole.Documentation,
                        written: DateTimeOffset.UtcNow).ConfigureAwait(false);
                }
            }
            finally
            {
                TryDelete(folder);
            }
        }

        private async Task WriteMetadataAsync(PackagePart part, ExportRecord record)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A DDI codebook describes one dataset, so a record that is a series is left out of it.
            if (part == PackagePart.DdiCodebook && record.IsSeries)
            {
                notes.Add("DDI Codebook metadata was left out: a codebook describes one dataset, and this record is a series.");
                return;
            }

            // The empty path is kept because the exporter returns text, and AddTextAsync writes
            // the file itself.
            StandardMetadataExportOptions metadata = part switch
            {
                PackagePart.DdiCodebook => new DdiExportOptions(string.Empty,
                    options.DdiCodebookVersion == DdiVersion.Ddi26 ? DdiVersion.Ddi26 : DdiVersion.Ddi25, options.DdiAgencyId),
                PackagePart.DdiLifecycle => new DdiExportOptions(string.Empty, DdiVersion.Ddi33, options.DdiAgencyId),
                PackagePart.SchemaOrg => new JsonLdExportOptions(string.Empty, JsonLdFlavor.Croissant)
                {
                    IncludeVariables = options.IncludeVariables
                },
                PackagePart.DataCite => new DataCiteExportOptions(string.Empty, DataCiteFormat.Json),
                PackagePart.DcatAp => new DcatExportOptions(string.Empty, DcatProfile.DcatUs, RdfFormat.Turtle),
                PackagePart.Frictionless => new FrictionlessExportOptions(string.Empty)
                {
                    IncludeVariables = options.IncludeVariables,
                    DataFolder = "data"
                },
                _ => throw new ArgumentOutOfRangeException(nameof(part), part, "Not a metadata part.")
            };
            metadata.Language = request.Language;

            // Only the first name the layout gives for the part is used.
            string fileName = PackageLayout.FileNames(part, Stem, options, null, false)[0];
            Report("Writing metadata", fileName);

            IMetadataExporter exporter = MetadataExporters.Create(metadata, request.Record, facts);
            ExportDocument built = exporter.Build(cancellationToken);

            // An empty folder places the file directly in the payload root.
            string folder = PackageLayout.Folder(part);
            await AddTextAsync(built.Text, (folder.Length == 0 ? string.Empty : folder + "/") + fileName, part,
                PremisFileRole.Metadata).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the readme: the dataset's information and every payload file packed so far, with the
        /// preservation files and the RO-Crate description, which are written after it, listed from the layout.
        /// </summary>
        private async Task WriteReadmeAsync(ExportRecord record, IReadOnlyList<PackagePart> included)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string readme = PayloadPath(PackagePart.Readme);
            Report("Writing the readme", readme);

            var files = packed.Select(file => new ReadmeFile(file.PayloadPath, file.Description)).ToList();
            foreach (PackagePart part in included.Where(part => PackageLayout.IsPreservation(part) || part == PackagePart.RoCrate))
            {
                string path = part == PackagePart.RoCrate ? RoCrateMetadataWriter.FileName : PayloadPath(part);
                files.Add(new ReadmeFile(path, PackageLayout.Describe(part, path, options)));
            }

            string text = PackageReadme.Build(request.PackageName, record, files,
                options.ReadmeDatasetInformation, options.ReadmeFileList, DateTime.UtcNow);
            await AddTextAsync(text, readme, PackagePart.Readme, PremisFileRole.Documentation).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the preservation files the package asks for - PREMIS XML, PREMIS RDF, METS - from one model of
        /// every payload file packed so far, with its format, size, checksums and the events that made it.
        /// </summary>
        private async Task WritePreservationAsync(ExportRecord record, IReadOnlyList<PackagePart> included)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Report("Describing the files for preservation", Stem);

            List<PremisFile> files = packed.Select(file => new PremisFile
            {
                RelativePath = file.PayloadPath,
                Role = file.Role,
                Part = file.Part,
                Format = file.Format,
                Size = file.Length,
                Sha256 = file.Digests.GetValueOrDefault(PackageChecksum.Sha256),
                Sha512 = file.Digests.GetValueOrDefault(PackageChecksum.Sha512),
                Written = file.Written,
                RowCount = file.RowCount,
            }).ToList();

            var context = new PremisBuildContext
            {
                PackageName = request.PackageName,
                PackageShape = (Bag ? "a BagIt bag" : "a folder") + ", zipped",
                PackageStarted = started,
                DigestsComputed = DateTimeOffset.UtcNow,
                // Only a bag names its source organization.
                SourceOrganization = Bag ? options.SourceOrganization : null,
                SourceEvidence = SourceEvidence.Read(request.Record.Frame.GetString(
                    request.Record.MetadataContext, "https://datadocumentation.org/ns/datadoc#sasquatchProvenanceV1")),
                SourceRead = request.Record.Frame.GetTimestamp(request.Record.MetadataContext),
            };

            // The issues of the model are not shown for a package, so they go to a collector that is not read.
            PremisModel model = PremisModelBuilder.Build(record, files, context, new ExportIssueCollector());

            foreach (PackagePart part in included.Where(PackageLayout.IsPreservation))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string text = part switch
                {
                    PackagePart.PremisRdf => PremisRdfWriter.Build(model),
                    PackagePart.Mets => ExportXml.Text(PremisMetsWriter.Build(model)),
                    _ => ExportXml.Text(PremisXmlWriter.Build(model)),
                };
                await AddTextAsync(text, PayloadPath(part), part, PremisFileRole.Metadata).ConfigureAwait(false);
            }
        }

        /// <summary>Where a record part is written in the payload: the folder of the part and its first file name.</summary>
        private string PayloadPath(PackagePart part)
        {
            string folder = PackageLayout.Folder(part);
            string name = PackageLayout.FileNames(part, Stem, options, null, false)[0];
            return folder.Length == 0 ? name : folder + "/" + name;
        }

        /// <summary>
        /// Writes <c>ro-crate-metadata.json</c>, which lists every payload file packed so far with its size, its
        /// SHA-256 and its description.
        /// </summary>
        private async Task WriteRoCrateAsync(ExportRecord record)
        {
            // Ordinal ordering keeps the file list the same from run to run, whatever order the
            // files were packed in.
            var files = packed
                .OrderBy(file => file.PayloadPath, StringComparer.Ordinal)
                .Select(file => new PackagedFile(file.PayloadPath, file.Length,
                    file.Digests.GetValueOrDefault(PackageChecksum.Sha256), file.Description))
                .ToList();

            string json = ExportJson.Text(RoCrateMetadataWriter.Build(record, files, null, null));

            await AddTextAsync(json, "ro-crate-metadata.json", PackagePart.RoCrate, PremisFileRole.Metadata)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the bag's own files - the declaration, the bag metadata, the two manifests - and adds them to the
        /// archive, so a bag is a complete, reusable package rather than something to assemble afterwards.
        /// </summary>
        private async Task WriteBagAsync(ExportRecord record)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Report("Writing the bag manifests", PackageLayout.ManifestName(options.BagChecksum));

            var manifest = new StringBuilder();
            // Every packed file carries a digest in the bag's algorithm. AddAsync adds it whenever
            // this is a bag, and CopyOriginalAsync always has SHA-256 and adds SHA-512 when that
            // is chosen, so this lookup does not miss.
            foreach (Packed file in packed.OrderBy(file => file.PayloadPath, StringComparer.Ordinal))
            {
                // Each line is the digest, two spaces, and the path relative to the bag root, so
                // "data/" is prefixed. Lines end in LF.
                manifest.Append(file.Digests[options.BagChecksum]).Append("  ")
                    .Append("data").Append('/').Append(file.PayloadPath).Append('\n');
            }

            var info = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(options.SourceOrganization))
            {
                info.Append("Source-Organization: ").Append(options.SourceOrganization!.Trim()).Append('\n');
            }
            // The date is in UTC with the invariant culture, so it does not depend on the
            // machine's locale.
            info.Append("Bagging-Date: ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n');

            // The Payload-Oxum counts the bytes of the payload files, then the files.
            info.Append("Payload-Oxum: ").Append(packed.Sum(file => file.Length)).Append('.').Append(packed.Count).Append('\n');
            info.Append("External-Identifier: ").Append(request.PackageName).Append('\n');

            string title = record.Text(record.Descriptive.Title);
            // An explicit description is used when one is set. Otherwise the record's title is
            // used, and the package name when there is no title.
            string externalDescription = string.IsNullOrWhiteSpace(options.ExternalDescription)
                ? "Dataset package: " + (string.IsNullOrWhiteSpace(title) ? request.PackageName : title)
                : options.ExternalDescription.Trim();
            info.Append("External-Description: ").Append(externalDescription).Append('\n');

            var tagFilesToAdd = new (string Name, string Text)[]
            {
                ("bagit.txt", "BagIt-Version: 1.0\nTag-File-Character-Encoding: UTF-8\n"),
                ("bag-info.txt", info.ToString()),
                (PackageLayout.ManifestName(options.BagChecksum), manifest.ToString())
            };

            var tagManifest = new StringBuilder();
            foreach ((string name, string text) in tagFilesToAdd)
            {
                // The digest is taken of the same bytes that WriteTagAsync stores, so the tag
                // manifest matches the entries.
                byte[] bytes = Utf8NoBom.GetBytes(text);
                string digest = Convert.ToHexStringLower(
                    options.BagChecksum == PackageChecksum.Sha512 ? SHA512.HashData(bytes) : SHA256.HashData(bytes));
                tagManifest.Append(digest).Append("  ").Append(name).Append('\n');
                await WriteTagAsync(name, bytes).ConfigureAwait(false);
            }

            // The tag manifest lists the tag files above in the bag's checksum algorithm.
            await WriteTagAsync(PackageLayout.TagManifestName(options.BagChecksum), Utf8NoBom.GetBytes(tagManifest.ToString()))
                .ConfigureAwait(false);
        }

        private async Task WriteTagAsync(string name, byte[] bytes)
        {
            // Tag files sit at the bag root beside data/, not under Payload, and they are not
            // added to packed, so neither the manifest nor RO-Crate lists them.
            ZipArchiveEntry entry = zip.CreateEntry(Root + name, CompressionLevel.Optimal);
            await using Stream target = entry.Open();
            await target.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            // They are counted separately so that FileCount includes them.
            tagFiles++;
            Done(name, bytes.Length);
        }

        /// <summary>Writes text the package makes, measures it, and packs it. The text is the artefact.</summary>
        private async Task AddTextAsync(string text, string payloadPath, PackagePart part, PremisFileRole role)
        {
            // A GUID name keeps temporary text files from colliding. The payload's extension is
            // kept on the local file.
            string local = Path.Combine(work, "text-" + Guid.NewGuid().ToString("N") + Path.GetExtension(payloadPath));
            await File.WriteAllTextAsync(local, text, Utf8NoBom, cancellationToken).ConfigureAwait(false);
            try
            {
                await AddAsync(local, payloadPath, part, PackageLayout.Describe(part, payloadPath, options), role, written: DateTimeOffset.UtcNow)
                    .ConfigureAwait(false);
            }
            finally
            {
                // AddAsync normally deletes the file already. File.Delete does not throw on a
                // missing file, so this only matters when AddAsync fails first.
                File.Delete(local);
            }
        }

        /// <summary>
        /// Copies a built file into the package, and takes the checksums the catalog's required digests are taken
        /// from - unless the bytes are the catalog's, in which case the known digest stands and the bytes are not
        /// measured again.
        /// </summary>
        private async Task AddAsync(string localPath, string payloadPath, PackagePart? part, string description,
            PremisFileRole role, DatasetExportSettings? settings = null, long? rowCount = null, DateTimeOffset? written = null,
            string? knownSha256 = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The name is made unique before the entry is created, so the manifest, RO-Crate and
            // ZIP all agree on it.
            payloadPath = Unique(payloadPath);

            var wanted = new HashSet<PackageChecksum>();
            if (knownSha256 is null) wanted.Add(PackageChecksum.Sha256);
            // The set merges SHA-256 with the bag's algorithm when they are the same, so it is
            // hashed once.
            if (Bag) wanted.Add(options.BagChecksum);

            // With a known SHA-256 and no bag, nothing is wanted and the file is not read for
            // hashing.
            IReadOnlyDictionary<PackageChecksum, string> digests = wanted.Count == 0
                ? new Dictionary<PackageChecksum, string>()
                : await FileChecksums.HashAsync(localPath, wanted, cancellationToken).ConfigureAwait(false);
            var digestsOut = new Dictionary<PackageChecksum, string>(digests);
            if (knownSha256 is not null) digestsOut[PackageChecksum.Sha256] = knownSha256;

            PremisFormat format = PremisFormats.Describe(Path.GetFileName(payloadPath), part, settings, localPath);
            // The length comes from the local file, so it is the uncompressed size, the size
            // Payload-Oxum and RO-Crate need.
            long length = new FileInfo(localPath).Length;

            ZipArchiveEntry entry = zip.CreateEntry(Payload + payloadPath, Compression(payloadPath));
            await using (Stream target = entry.Open())
            await using (var source = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }
            // The work copy goes as soon as it is packed, so the work directory holds at most one
            // packed file at a time.
            File.Delete(localPath);

            packed.Add(new Packed(payloadPath, length, part, description, role, format, digestsOut, written, rowCount));
            Done(payloadPath, length);
        }

        /// <summary>Gives a payload file a name no earlier file has used, appending <c>-2</c>, <c>-3</c> and so on.</summary>
        private string Unique(string payloadPath)
        {
            string path = payloadPath;
            // Only the file name is numbered. For example, "data/x.csv" a second time becomes
            // "data/x-2.csv" and a third time "data/x-3.csv". A name without a slash has no
            // folder.
            string folder = payloadPath.Contains('/') ? payloadPath[..(payloadPath.LastIndexOf('/') + 1)] : string.Empty;
            string stem = Path.GetFileNameWithoutExtension(payloadPath);
            string extension = Path.GetExtension(payloadPath);
            int number = 2;
            while (!paths.Add(path))
            {
                path = folder + stem + "-" + number + extension;
                number++;
            }
            return path;
        }

        /// <summary>A file already in a binary format is not worth compressing again.</summary>
        private static CompressionLevel Compression(string name) =>
            Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".parquet" or ".zip" or ".pdf" or ".png" or ".jpg" or ".jpeg" or ".mp4" or ".gz" or ".7z"
                    or ".xlsx" or ".docx" or ".pptx" or ".zsav" => CompressionLevel.NoCompression,
                _ => CompressionLevel.Optimal
            };

        /// <summary>The family a part belongs to, for the notes the package leaves.</summary>
        private static string Family(PackagePart part) => part switch
        {
            PackagePart.CsvData => "CSV",
            PackagePart.SpssData => "SPSS",
            PackagePart.StataData => "Stata",
            PackagePart.SasData => "SAS",
            PackagePart.ExcelData => "Excel",
            _ => "Parquet"
        };

        /// <summary>
        /// FileCount at the moment of the call serves as the progress count. Bytes are zero because
        /// nothing has been written yet.
        /// </summary>
        private void Report(string label, string path) => progress?.Report(
            new PackageProgress(FileCount, 0, label, path, Completed: 0, Total: 0, FileDone: false));

        private void Done(string path, long length) => progress?.Report(
            new PackageProgress(FileCount, 0, "Written", path, length, length, FileDone: true));

        /// <summary>
        /// IO and access errors are swallowed, so a cleanup failure never hides the real result or
        /// exception of the build.
        /// </summary>
        private static void TryDelete(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Copies a stream to another while digesting it, so a file is read once for all of its checksums.</summary>
    private sealed class HashingStream : Stream
    {
        private readonly Stream inner;
        private readonly IncrementalHash first;
        private readonly IncrementalHash? second;
        private long length;

        public HashingStream(Stream inner, IncrementalHash first, IncrementalHash? second)
        {
            this.inner = inner;
            this.first = first;
            this.second = second;
        }

        /// <summary>
        /// The length counts the bytes written through this stream. The inner stream cannot report
        /// a length.
        /// </summary>
        public override long Length => length;
        /// <summary>
        /// The stream is write-only, so reads and seeks throw NotSupportedException.
        /// </summary>
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Position
        {
            get => length;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Both hashes see each buffer before it reaches the inner stream, so the digests and
            // the length cover every byte written.
            first.AppendData(buffer);
            second?.AppendData(buffer);
            inner.Write(buffer);
            length += buffer.Length;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            first.AppendData(buffer.Span);
            second?.AppendData(buffer.Span);
            await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            length += buffer.Length;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
