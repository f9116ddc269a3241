/*
 * Reads SAS data sets with their catalogs, SAS transport files, SPSS files, Stata files and
 * framesets, Feather, R and Lotus files through the Sasquatch readers, then describes them as a
 * catalog dataset and writes one chosen frame to Parquet. InspectSourceAsync opens the readers and
 * wraps them in Source objects, one per frame. Each Source holds closures that build an Arrow
 * schema or a batch stream for a given column selection and batch size. Inspection then maps every
 * frame's fields, labels and provenance. WriteParquetCoreAsync must run after inspection, and only
 * on the frame the base class selected. Readers stay open in owners until Dispose, and diagnostics
 * collect across both phases.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Progress;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Model;
using Renbetra.Sasquatch;

namespace Renbetra.Data;

/// <summary>SAS, SPSS, Stata, R, Feather, and Lotus import through Sasquatch.</summary>
public sealed class SasquatchDatasetImporter : DatasetImporter
{
    /// <summary>
    /// The importer's own options, read back from the base Options after the base constructor has
    /// stored them. OpenSourcesAsync clears Password here once every reader is open, and Dispose
    /// clears it on both this object and Options.
    /// </summary>
    private readonly SasquatchImportOptions settings;
    private bool disposed;
    /// <summary>
    /// Every reader opened by OpenSourcesAsync is added here straight after opening. This lets
    /// Dispose release it even if a later step of inspection throws. The Source closures call these
    /// readers, so no schema or stream can be built after Dispose.
    /// </summary>
    private readonly List<IDisposable> owners = [];
    /// <summary>
    /// One entry per importable frame, such as an XPORT member, a Stata frame, an R data frame or a
    /// Lotus worksheet. A frame's position in this list is the frame index used by ColumnsByFrame,
    /// sourceFrames, the diagnostics and the provenance Ordinal.
    /// </summary>
    private readonly List<Source> sources = [];
    private readonly List<DatasetSourceFrame> sourceFrames = [];
    private readonly List<DatasetImportDiagnostic> diagnostics = [];
    /// <summary>
    /// Stata business calendars, keyed ordinally by calendar file name without extension.
    /// OpenSourcesAsync fills the map and passes it to the Stata readers. MapValueLabels reads it
    /// again when it turns labelled values into dates.
    /// </summary>
    private readonly Dictionary<string, StataBusinessCalendar> businessCalendars = new(StringComparer.Ordinal);

    public SasquatchDatasetImporter(SasquatchImportOptions options) : base(options.Snapshot())
    {
        settings = ((SasquatchImportOptions)Options).Snapshot();
        // Registers the code-page provider so that Encoding.GetEncoding can resolve legacy code
        // pages by name. This matters for the user-chosen EncodingName and for the readers. The
        // registration is process-wide.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    protected override IReadOnlyList<DatasetImportDiagnostic> GetDiagnostics() => diagnostics.AsReadOnly();

    protected override IReadOnlyList<DatasetSourceFrame> GetSourceFrames() => sourceFrames.AsReadOnly();

    protected override async Task<DatasetEntity> InspectSourceAsync(
        IProgress<DatasetProgress> progress,
        CancellationToken cancellationToken)
    {
        // The limits are checked before any reader is opened. A bad setting therefore fails before
        // any file handle or temporary file exists. For example, a BatchSize of 0 or 70,000, or
        // MaximumWorkingBytes under 1,048,576 (1 MiB), throws here.
        ObjectDisposedException.ThrowIf(disposed, this);
        if (settings.BatchSize is < 1 or > 65_536 ||
            settings.MaximumWorkingBytes < 1_048_576 || settings.MaximumMetadataBytes <= 0 ||
            settings.MaximumTemporaryBytes <= 0)
        {
            throw new ArgumentException(
                "Import resource limits must be positive and batch size must be 1–65,536.");
        }
        // On any failure, including cancellation and a rejected column selection, the importer
        // disposes itself so readers opened so far are released. After that the disposed flag
        // blocks any later inspection or write.
        try
        {
            await OpenSourcesAsync(progress, cancellationToken).ConfigureAwait(false);
            DatasetEntity dataset = new();
            for (int index = 0; index < sources.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Source source = sources[index];
                // Feather frames report their columns through their own helper. Other frames get
                // one entry per described column. A column is supported only when CanImport
                // accepts it. Its issue text prefers the R read issue, then the Lotus table read
                // issue, and falls back to a generic message only for unsupported columns.
                DatasetSourceColumn[] columns = source.Feather?.SelectableColumns() ?? [.. source.Description.Columns
                    .Select(column => new DatasetSourceColumn(column.SourceIndex, column.Name,
                        column.ArrowType.Name, CanImport(column),
                        column.R?.ReadIssue ?? column.Lotus?.TableReadIssue ?? (CanImport(column) ? null :
                            "This column needs a supported native view or explicit exclusion.")))];
                (string origin, string originWriter) = DescribeFrameOrigin(source);
                // The frame is listed before its selection is validated. Its columns, including
                // unsupported ones, are therefore recorded in the same order as sources.
                sourceFrames.Add(new DatasetSourceFrame(index, source.Identity,
                    source.Description.HasKnownRowCount, columns, origin, originWriter));
                // An explicit selection from ColumnsByFrame, keyed by this frame index, replaces
                // the default. The default is every supported column in source order.
                int[] selection = settings.ColumnsByFrame.TryGetValue(index, out int[]? requested)
                    ? [.. requested] : [.. columns.Where(column => column.Supported).Select(column => column.Index)];
                // A selection fails if it names a column twice or names any index that is not a
                // supported column of this frame. For example, [2, 2] fails the distinct count,
                // and [7] fails when column 7 is absent or unsupported.
                if (selection.Distinct().Count() != selection.Length ||
                    selection.Any(item => !columns.Any(column => column.Index == item && column.Supported)))
                {
                    throw new ArgumentException($"Frame {index} contains an invalid or unsupported column selection.");
                }
                // The validated selection may be widened by the Feather helper with companion
                // columns. Selected is the list actually passed to the schema and stream closures.
                source.Selected = source.Feather?.IncludeCompanions(selection) ?? selection;
                // A selection is required only when the default was used and the frame has
                // unsupported columns. Naming columns explicitly in ColumnsByFrame clears the
                // requirement. WriteParquetCoreAsync refuses frames that still require a
                // selection.
                source.RequiresSelection = requested is null && columns.Any(column => !column.Supported);
                if (source.RequiresSelection)
                {
                    diagnostics.Add(new("ColumnSelectionRequired",
                        "Explicitly exclude unsupported columns before importing.", index, null, true));
                }
                // R frames also need a known row count before they can be read. Every frame needs
                // at least one column in the validated selection, before any companions are added.
                source.CanRead = (source.Description.R is null || source.Description.HasKnownRowCount) &&
                    selection.Length > 0;
                if (!source.CanRead)
                {
                    diagnostics.Add(new("FrameNotReadable",
                        "This frame requires an established row count and at least one supported column.", index, null, true));
                }
                // An unreadable frame gets an empty schema. Mapping then yields a frame with no
                // columns, and the reader is never asked for a schema it cannot build.
                source.Schema = source.CanRead ? source.GetSchema(source.Selected, settings.BatchSize)
                    : new Schema(System.Array.Empty<Field>(), null);
                // R attributes and Lotus metadata must be captured before MapFrame. MapFrame calls
                // AddProvenance, which serializes the evidence these two calls gather on the
                // Source.
                await CaptureRMetadataAsync(source, cancellationToken).ConfigureAwait(false);
                await CaptureLotusMetadataAsync(source, cancellationToken).ConfigureAwait(false);
                // MapFrame must run before the Feather category read and before
                // MapFactorLevelsAsync. Both of those read source.Frame, and the factor mapping
                // also reads the OutputSchema that MapFrame sets.
                source.Frame = MapFrame(source, index);
                if (source.Feather is not null && source.CanRead)
                    await source.Feather.ReadCategoriesAsync(source.Frame, DefaultSourceLanguage,
                        settings.MaximumMetadataBytes, cancellationToken).ConfigureAwait(false);
                await MapFactorLevelsAsync(source, cancellationToken).ConfigureAwait(false);
                dataset.DataFrames.Add(source.Frame);
                AddDiagnostics(source.Description, index);
            }
            // Dataset is assigned only after every frame has mapped without error. A failed
            // inspection leaves it unset.
            Dataset = dataset;
            return dataset;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private async Task OpenSourcesAsync(IProgress<DatasetProgress>? progress, CancellationToken token)
    {
        // An unknown encoding name makes GetEncoding throw. The exception fallbacks make
        // characters that cannot be encoded or decoded throw too, rather than being replaced
        // silently.
        Encoding? specifiedEncoding = string.IsNullOrWhiteSpace(settings.EncodingName) ? null :
            Encoding.GetEncoding(settings.EncodingName, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        // The raw-bytes option makes readers that take a CharacterOutput setting deliver character
        // columns as bytes rather than decoded text.
        CharacterOutput characterOutput = settings.RawCharacterBytes ? CharacterOutput.Bytes : CharacterOutput.Text;
        switch (settings.Format)
        {
            case DatasetSourceFormat.Sas:
            {
                // Each companion file is passed to the SAS reader as a format catalog. The reader
                // resolves value-label references against these catalogs while opening.
                Sas7bdatReader reader = await Sas7bdatReader.OpenAsync(SourceFileName,
                    new Sas7bdatReaderOptions
                    {
                        ConvertTemporalValues = settings.ConvertTemporalValues,
                        InferIntegerTypes = settings.InferIntegerTypes,
                        Catalogs = settings.CompanionFiles.Select(path => new Sas7bcatCompanionInput { Path = path }).ToArray()
                    }, cancellationToken: token).ConfigureAwait(false);
                owners.Add(reader);
                DataFrameDescription description = reader.GetMetadata();
                // A SAS data set yields a single frame, "sas:0". Its closures build fresh read
                // options on every call, so the selection and batch size come from the caller.
                Source source = new(description, "sas:0",
                    (indexes, size) => reader.GetArrowSchema(CreateSasReadOptions(indexes, size)),
                    (indexes, size) => reader.GetRecordBatchStream(CreateSasReadOptions(indexes, size)));
                sources.Add(source);
                // Catalog i is reported under the name of CompanionFiles[i]. The catalogs in the
                // description are therefore taken to follow the order of the companion files.
                IReadOnlyList<Sas7bcatDescription> catalogs = description.Sas!.Catalogs;
                for (int catalogIndex = 0; catalogIndex < catalogs.Count; catalogIndex++)
                {
                    Sas7bcatDescription catalog = catalogs[catalogIndex];
                    diagnostics.Add(new("SasCatalogAssociations",
                        $"Read catalog {Path.GetFileName(settings.CompanionFiles[catalogIndex])}; " +
                        "detected codes and labels are imported without expanding unresolved range/operator semantics.",
                        null, null));
                    source.Catalogs.Add(catalog);
                    foreach (Sas7bcatDiagnostic diagnostic in catalog.Diagnostics)
                        diagnostics.Add(new(diagnostic.Code.ToString(), diagnostic.Message));
                }
                // Per-column resolution evidence is kept only when at least one catalog was read.
                // It records the referenced format, its status and each candidate's catalog and
                // format index, and AddProvenance serializes it.
                if (catalogs.Count > 0)
                {
                    source.CatalogResolution = [.. description.Columns.Select(column => new
                    {
                        column.SourceIndex,
                        column.Sas!.ValueLabels.ReferencedFormatName,
                        Status = column.Sas.ValueLabels.Status.ToString(),
                        Candidates = column.Sas.ValueLabels.Candidates.Select(candidate => new
                        { candidate.CatalogIndex, candidate.FormatIndex, candidate.IsStorageCompatible }).ToArray()
                    })];
                    // Duplicate and Incompatible references get one diagnostic per column against
                    // frame 0. MapValueLabels imports labels only for Resolved references, so
                    // these columns receive no catalog labels.
                    foreach (DataFrameColumnDescription column in description.Columns.Where(column =>
                        column.Sas!.ValueLabels.Status is SasValueLabelResolutionStatus.Duplicate or
                            SasValueLabelResolutionStatus.Incompatible))
                    {
                        diagnostics.Add(new($"SasCatalog{column.Sas!.ValueLabels.Status}",
                            $"Catalog reference {column.Sas.ValueLabels.ReferencedFormatName} is " +
                            $"{column.Sas.ValueLabels.Status}; candidates are preserved without choosing a mapping.",
                            0, column.SourceIndex));
                    }
                }
                break;
            }
            case DatasetSourceFormat.Xport:
            {
                // Transport files default to Latin-1 text. The row-count policy name is parsed
                // with Enum.Parse, which throws on a name that is not a member of the enum.
                SasXportReader xportReader = await SasXportReader.OpenAsync(SourceFileName,
                    new SasXportReaderOptions
                    {
                        ConvertTemporalValues = settings.ConvertTemporalValues,
                        InferIntegerTypes = settings.InferIntegerTypes,
                        TextEncoding = specifiedEncoding ?? Encoding.Latin1,
                        CharacterOutput = characterOutput,
                        AmbiguousRowCountPolicy = Enum.Parse<SasXportAmbiguousRowCountPolicy>(settings.XportRowCountPolicy)
                    }, cancellationToken: token).ConfigureAwait(false);
                owners.Add(xportReader);
                foreach (SasXportMemberDescription member in xportReader.GetMetadata().Members)
                {
                    // Taken as sources.Count before the add, so the value is also this member's
                    // frame index. The closures capture this per-iteration copy, so each one reads
                    // its own member.
                    int memberIndex = sources.Count;
                    sources.Add(new Source(member.DataFrame, $"xport:{memberIndex}",
                        (indexes, size) => xportReader.GetArrowSchema(memberIndex, CreateXportReadOptions(indexes, size)),
                        (indexes, size) => xportReader.GetRecordBatchStream(memberIndex, CreateXportReadOptions(indexes, size)))
                    { OriginEncoding = (specifiedEncoding ?? Encoding.Latin1).WebName });
                    foreach (SasXportDiagnostic diagnostic in member.Diagnostics)
                        diagnostics.Add(new(diagnostic.Code, diagnostic.Message, memberIndex));
                    // When padding leaves the row count ambiguous, the chosen count and every
                    // compatible count with its padding bytes are reported. For example, a
                    // diagnostic might read "Selected 10 rows. Compatible interpretations: 10 rows
                    // (0 padding bytes), 11 rows (40 padding bytes)".
                    if (member.Xport.RowCount.IsAmbiguous)
                    {
                        string candidates = string.Join(", ", member.Xport.RowCount.CompatibleCandidates.Select(candidate =>
                            $"{candidate.RowCount} rows ({candidate.PaddingByteCount} padding bytes)"));
                        diagnostics.Add(new("XportRowCountCandidates",
                            $"Selected {member.Xport.RowCount.SelectedRowCount} rows. " +
                            $"Compatible interpretations: {candidates}.", memberIndex));
                    }
                }
                break;
            }
            case DatasetSourceFormat.Spss:
            {
                // The encryption check reads the file header before the reader opens. This lets a
                // missing password be reported as Required instead of surfacing as a parse
                // failure.
                bool encrypted = await IsEncryptedSpssAsync(SourceFileName, token).ConfigureAwait(false);
                if (encrypted && settings.Password is null)
                    throw new DatasetPasswordException(DatasetPasswordFailure.Required,
                        "This SPSS file is encrypted. Enter its password to read it.");
                using SpssPassword? password = CreateSpssPassword(specifiedEncoding);
                SpssReader reader;
                try
                {
                    reader = await SpssReader.OpenAsync(
                        SourceFileName,
                        new()
                        {
                            ScanRowCount = settings.ScanRowCount, ConvertTemporalValues = settings.ConvertTemporalValues,
                            InferIntegerTypes = settings.InferIntegerTypes, TextEncoding = specifiedEncoding,
                            CharacterOutput = characterOutput, Password = password,
                            MaximumMetadataBytes = settings.MaximumMetadataBytes, MaximumRowBytes = settings.MaximumWorkingBytes,
                            FloatingPointFormat = string.IsNullOrWhiteSpace(settings.FloatingPointFormat) ? null :
                                Enum.Parse<SpssFloatingPointFormat>(settings.FloatingPointFormat),
                            LongStringMissingLayout = settings.LegacyRepeatedMissingLength ?
                                SpssLongStringMissingLayout.LegacyRepeatedLength : SpssLongStringMissingLayout.Contiguous
                        }, cancellationToken: token).ConfigureAwait(false);
                }
                catch (InvalidDataException exception) when (encrypted)
                {
                    throw new DatasetPasswordException(DatasetPasswordFailure.Rejected,
                        "The password was not accepted.", exception);
                }
                owners.Add(reader);
                sources.Add(new Source(reader.GetMetadata(), "spss:0",
                    (indexes, size) => reader.GetArrowSchema(CreateSpssReadOptions(indexes, size)),
                    (indexes, size) => reader.GetRecordBatchStream(CreateSpssReadOptions(indexes, size))));
                break;
            }
            case DatasetSourceFormat.Stata:
            case DatasetSourceFormat.StataFrameset:
            {
                Dictionary<string, StataBusinessCalendar> calendars = businessCalendars;
                // Each calendar file is parsed under its file name without extension.
                // Dictionary.Add throws if two files share a name or if the name is already in
                // businessCalendars.
                foreach (string path in settings.BusinessCalendarFiles)
                    calendars.Add(Path.GetFileNameWithoutExtension(path),
                        StataBusinessCalendar.Parse(Path.GetFileNameWithoutExtension(path),
                            await File.ReadAllTextAsync(path, token).ConfigureAwait(false)));
                StataReaderOptions stataOptions = new()
                {
                    TextEncoding = specifiedEncoding, CharacterOutput = characterOutput,
                    MaximumMetadataBytes = settings.MaximumMetadataBytes,
                    MaximumRowBytes = settings.MaximumWorkingBytes, MaximumValueBytes = settings.MaximumWorkingBytes,
                    BusinessCalendars = calendars
                };
                // Raw values take priority, then temporal conversion. Otherwise values come back
                // labelled. For example, RawValues false with ConvertTemporalValues true gives
                // Temporal.
                StataValueMode mode = settings.RawValues ? StataValueMode.Raw : settings.ConvertTemporalValues ?
                    StataValueMode.Temporal : StataValueMode.Labelled;
                if (settings.Format == DatasetSourceFormat.Stata)
                {
                    StataReader reader = await StataReader.OpenAsync(SourceFileName, stataOptions, cancellationToken: token).ConfigureAwait(false);
                    owners.Add(reader);
                    sources.Add(new Source(reader.GetMetadata(mode), "stata:0",
                        (indexes, size) => reader.GetArrowSchema(StataOptions(indexes, size, mode)),
                        (indexes, size) => reader.GetRecordBatchStream(StataOptions(indexes, size, mode))));
                }
                else
                {
                    // The frameset reader may expand frames into TemporaryDirectory, up to
                    // MaximumTemporaryBytes.
                    StataFramesetReader reader = await StataFramesetReader.OpenAsync(SourceFileName,
                        new() { ReaderOptions = stataOptions, MaximumExpandedBytes = settings.MaximumTemporaryBytes, TemporaryDirectory = settings.TemporaryDirectory }, cancellationToken: token).ConfigureAwait(false);
                    owners.Add(reader);
                    foreach (StataFrameInfo frame in reader.Frames)
                    {
                        // The frame name is copied into a loop local so each source's identity
                        // "dtas:<name>" and its closures refer to that frame.
                        string name = frame.Name;
                        sources.Add(new Source(reader.GetMetadata(name, mode), $"dtas:{name}",
                            (indexes, size) => reader.GetArrowSchema(name, StataOptions(indexes, size, mode)),
                            (indexes, size) => reader.GetRecordBatchStream(name, StataOptions(indexes, size, mode))));
                    }
                }
                break;
            }
            case DatasetSourceFormat.Feather:
            {
                FeatherReader feather = await FeatherReader.OpenAsync(SourceFileName,
                    new FeatherReaderOptions
                    {
                        MaximumMetadataBytes = settings.MaximumMetadataBytes,
                        MaximumWorkingBytes = settings.MaximumWorkingBytes
                    }, cancellationToken: token).ConfigureAwait(false);
                owners.Add(feather);
                // The Feather helper supplies both the schema and the stream functions. Setting
                // Feather on the Source switches later steps to the helper: column listing,
                // companion selection, field mapping, categories, provenance schema and batch
                // normalization.
                FeatherDocumentImport featherImport = new(feather, settings.MaximumWorkingBytes);
                sources.Add(new Source(feather.GetMetadata(), "feather:0", featherImport.GetSchema,
                    featherImport.GetStream) { Feather = featherImport });
                break;
            }
            case DatasetSourceFormat.R:
            {
                RReader rReader = await RReader.OpenAsync(SourceFileName,
                    new RReaderOptions
                    {
                        UnmarkedTextEncoding = specifiedEncoding,
                        CharacterOutput = characterOutput,
                        NativeByteOrder = string.IsNullOrWhiteSpace(settings.NativeByteOrder) ? null :
                            Enum.Parse<RByteOrder>(settings.NativeByteOrder),
                        RejectInexactTemporalValues = settings.RejectInexactValues,
                        MaximumMetadataBytes = settings.MaximumMetadataBytes,
                        MaximumWorkingBytes = settings.MaximumWorkingBytes,
                        MaximumTemporaryBytes = settings.MaximumTemporaryBytes,
                        MaximumDecompressedBytes = settings.MaximumTemporaryBytes,
                        TemporaryDirectory = settings.TemporaryDirectory
                    }, cancellationToken: token).ConfigureAwait(false);
                owners.Add(rReader);
                // Raw values bypass decoding. Otherwise the decoded view converts temporal values
                // and decodes factors as the options ask.
                RValueView valueView = settings.RawValues ? RValueView.Raw : RValueView.Decoded(
                    settings.ConvertTemporalValues, settings.DecodeFactors);
                RFileDescription rMetadata = rReader.GetMetadata(valueView);
                // Each R data frame found in the file becomes its own source, identified by its R
                // path. Origin encoding prefers the user's encoding over the file's native one.
                foreach (DataFrameDescription description in rMetadata.Frames)
                    sources.Add(new Source(description, description.R!.Path,
                        (indexes, size) => rReader.GetArrowSchema(description, CreateRReadOptions(indexes, size)),
                        (indexes, size) => rReader.GetRecordBatchStream(description, CreateRReadOptions(indexes, size)))
                    { RReader = rReader, OriginEncoding = specifiedEncoding?.WebName ??
                        rMetadata.NativeEncoding, OriginWriter = DescribeRWriter(rMetadata.WriterVersion) });
                break;
            }
            case DatasetSourceFormat.Lotus:
            {
                // A Lotus range needs all four coordinates or none of them. For example, FirstRow
                // = 1 with the other three unset throws. With all four unset, the worksheet
                // default is used.
                if ((settings.FirstRow is not null || settings.LastRow is not null ||
                     settings.FirstColumn is not null || settings.LastColumn is not null) &&
                    (settings.FirstRow is null || settings.LastRow is null ||
                     settings.FirstColumn is null || settings.LastColumn is null))
                    throw new ArgumentException("A Lotus range needs all four coordinates.");
                // The password is turned into bytes with the chosen encoding or Latin-1. The
                // finally block zeroes the array whether opening succeeds or throws.
                byte[] lotusPassword = settings.Password is null ? [] :
                    (specifiedEncoding ?? Encoding.Latin1).GetBytes(settings.Password);
                try
                {
                    LotusReader lotusReader = await LotusReader.OpenAsync(SourceFileName, new()
                    {
                        TextEncodingOverride = specifiedEncoding,
                        Companions = [.. settings.CompanionFiles.Select(file => new LotusCompanionInput { Path = file })],
                        DefaultWorksheet = new()
                        {
                            HeaderRowIndex = settings.HeaderRowIndex,
                            RejectInexactNumbers = settings.RejectInexactValues,
                            ConvertTemporalValues = settings.ConvertTemporalValues, CharacterOutput = characterOutput,
                            Range = settings.FirstRow is null ? null : new LotusRange(
                                settings.FirstRow.Value, settings.FirstColumn!.Value, settings.LastRow!.Value, settings.LastColumn!.Value)
                        },
                        PasswordBytes = lotusPassword,
                        MaximumMetadataBytes = settings.MaximumMetadataBytes,
                        MaximumWorkingBytes = settings.MaximumWorkingBytes
                    }, cancellationToken: token).ConfigureAwait(false);
                    owners.Add(lotusReader);
                    // Workbook-level Lotus diagnostics carry no frame index. Each worksheet then
                    // becomes a source, "lotus:<sheet index>".
                    foreach (LotusDiagnostic diagnostic in lotusReader.GetMetadata().Diagnostics)
                        diagnostics.Add(new(diagnostic.Code.ToString(), diagnostic.Message));
                    foreach (LotusWorksheetDescription sheet in lotusReader.GetMetadata().Worksheets)
                        sources.Add(new Source(lotusReader.GetMetadata(sheet.Index), $"lotus:{sheet.Index}",
                            (indexes, size) => lotusReader.GetArrowSchema(sheet.Index, CreateLotusReadOptions(indexes, size)),
                            (indexes, size) => lotusReader.GetRecordBatchStream(sheet.Index, CreateLotusReadOptions(indexes, size)))
                        { LotusReader = lotusReader, OriginEncoding = lotusReader.GetMetadata().EncodingPolicy });
                }
                catch (NotSupportedException exception) when (settings.Password is null &&
                    exception.Message.Contains("ncrypted", StringComparison.Ordinal))
                {
                    throw new DatasetPasswordException(DatasetPasswordFailure.Required,
                        "This Lotus file is encrypted. Enter its password to read it.", exception);
                }
                catch (InvalidDataException exception) when (settings.Password is not null &&
                    exception.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
                {
                    throw new DatasetPasswordException(DatasetPasswordFailure.Rejected,
                        "The password was not accepted.", exception);
                }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(lotusPassword);
                }
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(settings.Format));
        }
        // Called only when the user named an encoding, so a note on where that encoding is ignored
        // can be added.
        if (specifiedEncoding is not null) ReportEncodingScope(specifiedEncoding);
        // The password is no longer needed once every reader has opened, so this importer's copy
        // is cleared at this point.
        settings.Password = null;
        progress?.Report(new() { Phase = DatasetProgressPhase.Inspecting, Label = "Source metadata indexed",
                Completed = 1, Total = 1 });
    }

    private DataFrameEntity MapFrame(Source source, int ordinal)
    {
        // UsedColumnNames is cleared at the start of each frame, before GetParquetColumnName names
        // that frame's columns.
        UsedColumnNames.Clear();
        // The frame label prefers the source's label, then its name. A Feather frame falls back to
        // the source file name, and any other frame to its identity, such as "xport:2".
        DataFrameEntity frame = new()
        {
            RecordCount = source.Description.LogicalRowCount,
            Label = new Dictionary<string, string>
            {
                [DefaultSourceLanguage] = source.Description.Label ?? source.Description.Name ??
                    (source.Feather is null ? source.Identity : Path.GetFileNameWithoutExtension(SourceFileName))
            },
            Languages = [DefaultSourceLanguage]
        };
        // The returned schema is what the Parquet writer uses and what WriteParquetCoreAsync
        // validates against. Feather frames build it through their own mapper.
        source.OutputSchema = source.Feather is null ? MapStatisticalFields(source, frame) :
            source.Feather.MapFields(source.Selected, source.Schema, frame, GetParquetColumnName,
                DefaultSourceLanguage);
        AddProvenance(source, frame, ordinal);
        return frame;
    }

    private Schema MapStatisticalFields(Source source, DataFrameEntity frame)
    {
        // byOriginalIndex maps a source column index to the primary DataColumn already added for
        // it. Missing-value companion fields that come later are attached to that primary.
        List<Field> fields = [];
        Dictionary<int, DataColumn> byOriginalIndex = [];
        foreach (Field field in source.Schema.FieldsList)
        {
            int sourceIndex = SourceIndex(field);
            // Single throws if the field's source index matches no described column, or more than
            // one.
            DataFrameColumnDescription originalColumn = source.Description.Columns.Single(item => item.SourceIndex == sourceIndex);
            bool missing = IsMissing(field);
            string parquetName = GetParquetColumnName(field.Name);
            // Dictionary-encoded fields are written as Int32 codes, which NormalizeBatch shifts to
            // start at 1. All-null fields are written as strings. Every other type passes through
            // unchanged.
            IArrowType type = field.DataType is DictionaryType ? Int32Type.Default :
                field.DataType is not NullType ? field.DataType : StringType.Default;
            // Index is the field's position in the output schema, because fields.Count is read
            // before this field is appended.
            DataColumn column = new(parquetName)
            {
                Index = fields.Count, OriginalIndex = sourceIndex, OriginalName = field.Name,
                DataType = GetDataType(type), Nullable = true, IsFlaggedMissingValues = missing,
                Label = originalColumn.Label == null ? null : new Dictionary<string, string>
                { [DefaultSourceLanguage] = originalColumn.Label }
            };
            if (type is Decimal128Type decimalType)
            {
                column.DecimalPrecision = decimalType.Precision;
                column.DecimalScale = decimalType.Scale;
            }

            // Reader metadata is copied into a fresh dictionary and tagged with the source format.
            // The references below can then be rewritten without changing the reader's field.
            Dictionary<string, string?> metadata = field.Metadata is null
                ? new() : new Dictionary<string, string?>(field.Metadata)!;
            metadata["renbetra.source_format"] = source.Description.SourceFormat.ToString();
            if (missing)
            {
                // A companion field must come after its primary field. If it comes first, the
                // dictionary lookup throws KeyNotFoundException. The companion's back-reference
                // keys are rewritten to name the primary's Parquet column.
                DataColumn primary = byOriginalIndex[sourceIndex];
                if (metadata.ContainsKey("sas.missing_flag_for")) metadata["sas.missing_flag_for"] = primary.Name;
                if (metadata.ContainsKey("spss.missing_value_for")) metadata["spss.missing_value_for"] = primary.Name;
                // Each primary records one companion. Assigning a new single-element list means a
                // second companion for the same primary would replace the first.
                primary.MissingValuesColumnIndexes = [column.Index];
                primary.MissingValuesColumnNames = [column.Name];
                // The primary's labels were mapped when the primary field was seen. Any labels
                // marked missing can now move to the companion column.
                MoveMissingValueLabels(frame, primary, column);
            }
            else if (!metadata.ContainsKey("lotus.status_for"))
            {
                byOriginalIndex[sourceIndex] = column;
                MapValueLabels(source.Description, originalColumn, frame, column, type);
                // SPSS measure codes 1, 2 and 3 map to nominal, ordinal and interval. Any other
                // code leaves the level unset.
                column.LevelOfMeasurement = originalColumn.Spss?.Measure switch
                {
                    1 => LevelOfMeasurement.Nominal,
                    2 => LevelOfMeasurement.Ordinal,
                    3 => LevelOfMeasurement.Interval,
                    _ => null
                };
                // R classes override the SPSS level. An ordered factor becomes ordinal, and a
                // plain factor nominal.
                if (originalColumn.R?.Classes.Contains("ordered") == true) column.LevelOfMeasurement = LevelOfMeasurement.Ordinal;
                else if (originalColumn.R?.Classes.Contains("factor") == true) column.LevelOfMeasurement = LevelOfMeasurement.Nominal;
                // A column is marked as an identifier when SPSS gives it the record-ID role. A
                // nominal column whose name MeasureTaxonomy judges identifier-like is marked as
                // well.
                if (HasSpssRecordIdRole(originalColumn) ||
                    (column.LevelOfMeasurement == LevelOfMeasurement.Nominal &&
                     MeasureTaxonomy.LooksLikeIdentifierName(originalColumn.Name)))
                    column.VariableRole = VariableRole.Identifier;
            }
            frame.Columns.Add(column);
            fields.Add(new Field(parquetName, type, true, metadata));
        }
        return new Schema(fields, source.Schema.Metadata);
    }

    private void AddProvenance(Source source, DataFrameEntity frame, int ordinal)
    {
        // The provenance copy of the options keeps only file names, with no directories. It also
        // drops the temporary directory and the password before being serialized.
        SasquatchImportOptions remarkable = settings.Snapshot();
        remarkable.SourceFileName = Path.GetFileName(remarkable.SourceFileName);
        remarkable.CompanionFiles = remarkable.CompanionFiles.Select(Path.GetFileName).Select(name => name!).ToList();
        remarkable.BusinessCalendarFiles = remarkable.BusinessCalendarFiles.Select(Path.GetFileName).Select(name => name!).ToList();
        remarkable.TemporaryDirectory = null;
        remarkable.Password = null;
        using BoundedProvenanceStream stream = new(settings.MaximumMetadataBytes);
        JsonSerializer.Serialize(stream, new
        {
            Version = 1, Format = source.Description.SourceFormat.ToString(),
            FeatherSchema = source.Feather?.EncodeSchema(settings.MaximumMetadataBytes),
            DatasetName = source.Description.Name, Ordinal = ordinal, SourceIdentity = source.Identity,
            ReaderVersion = typeof(Sas7bdatReader).Assembly.GetName().Version?.ToString(),
            Options = remarkable,
            PhysicalRows = source.Description.PhysicalRowCount, DeletedRows = source.Description.DeletedRowCount,
            RawRAttributes = source.RAttributes, source.CatalogResolution,
            Sas = source.Description.Sas is { } sas ? new
            {
                sas.Encoding, Compression = sas.Compression.ToString(), ByteOrder = sas.ByteOrder.ToString(),
                Layout = sas.Layout.ToString(), sas.PageSize, sas.PageCount, sas.HeaderLength, sas.FileLength,
                sas.Release, sas.Platform, sas.Created, sas.Modified,
                RawHeader = Convert.ToBase64String(sas.RawHeaderData.Span)
            } : null,
            Lotus = source.Description.Lotus is { } lotus ? new
            {
                lotus.SourceSheetIndex, lotus.Name, Range = LotusRangeEvidence(lotus.Range),
                FirstDataRowIndex = lotus.FirstDataRow, Encoding = source.LotusReader!.GetMetadata().EncodingPolicy,
                Encrypted = source.LotusReader.GetMetadata().IsEncrypted,
                Streams = source.LotusReader.GetMetadata().Streams.Select(stream => new
                {
                    Index = stream.Index, Revision = stream.Revision, Format = stream.Format.ToString(), Length = stream.Length,
                    RawBof = stream.RawBof, Fragments = stream.Fragments.Select(fragment => new { Offset = fragment.PhysicalOffset, Length = fragment.Length }).ToArray()
                }).ToArray(), Evidence = source.LotusEvidence
            } : null,
            Xport = source.Description.Xport is { } xport ? new
            {
                MemberIndex = xport.MemberIndex, ShortName = xport.ShortName, LongName = xport.LongName,
                DescriptorLength = xport.DescriptorLength, RowWidth = xport.RowWidth, RowCount = xport.RowCount.SelectedRowCount,
                AmbiguityPolicy = xport.RowCount.AmbiguityPolicy.ToString(),
                CompatibleRowCounts = xport.RowCount.CompatibleCandidates.Select(item => new
                {
                    item.RowCount,
                    PaddingByteCount = item.PaddingByteCount
                }).ToArray(),
                Columns = xport.Columns.Select(item => new
                {
                    item.SourceIndex, item.VariableNumber, item.Offset, item.StorageLength,
                    RawHashFlags = item.RawHashFlags, RawJustification = item.RawJustification, RawFill = item.RawFill,
                    item.ShortName, item.LongName, item.ShortLabel, item.ShortFormat, item.ShortInformat, item.InformatWidth,
                    item.InformatDecimals, PreHeaderBytes = item.DescriptorSuffixBytes.ToArray()
                }).ToArray()
            } : null,
            Stata = source.Description.Stata is { } stata ? new
            {
                stata.Release, ByteOrder = stata.ByteOrder.ToString(), Encoding = stata.EncodingName,
                UsesDefaultLegacyEncoding = stata.UsesDefaultLegacyEncoding, stata.Timestamp,
                RawHeaderSegments = stata.RawHeaderSegments.Select(segment => new
                {
                    Offset = segment.Offset, Bytes = segment.Bytes.ToArray()
                }).ToArray(), SortList = stata.SortList, Map = stata.Map,
                Characteristics = stata.Characteristics.Select(item => new
                {
                    Variable = item.Variable.Value, Name = item.Name.Value, Contents = item.Contents.Value,
                    RawVariable = item.Variable.Bytes.ToArray(), RawName = item.Name.Bytes.ToArray(), RawContents = item.Contents.Bytes.ToArray()
                }).ToArray(),
                Expansions = stata.ExpansionRecords.Select(item => new { Type = item.Type, RawData = item.Bytes.ToArray() }).ToArray(),
                ValueLabels = stata.ValueLabels.Select(item => new { Name = item.Name.Value, RawData = item.RawBytes.ToArray() }).ToArray()
            } : null,
            Spss = source.Description.Spss is { } spss ? new
            {
                spss.Encoding, spss.EncodingSource, spss.DeclaredRowCount, spss.Documents, RawHeader = Convert.ToBase64String(spss.RawHeader.Span),
                Dictionary = spss.Dictionary.Select(record => new { Type = record.Type, Subtype = record.Subtype, Offset = record.Offset, RawData = Convert.ToBase64String(record.RawData.Span) }).ToArray(),
                Attributes = spss.Attributes.Select(attribute => new { attribute.Name, attribute.Values }).ToArray()
            } : null,
            Catalogs = source.Catalogs.Select(catalog => new
            {
                Name = catalog.Name, Encoding = catalog.File.Encoding,
                Formats = catalog.Formats.Select(format => new
                {
                    format.SourceIndex, Name = format.EffectiveName, RawFlags = format.RawFlags, Kind = format.Kind.ToString(),
                    format.DefaultLabelPositionCandidate, DefaultLabelStatus = format.DefaultLabelStatus.ToString(),
                    format.CharacterKeyOffsetDelta,
                    Values = format.Values.Select(value => new
                    {
                        SourceIndex = value.SourceIndex, LabelOrdinal = value.LabelOrdinal, Kind = value.Key.Kind.ToString(),
                        NumericValueBits = value.Key.Kind == Sas7bcatKeyKind.Number ? BitConverter.DoubleToUInt64Bits(value.Key.NumericValue).ToString("X16", CultureInfo.InvariantCulture) : null,
                        CharacterValue = value.Key.Kind == Sas7bcatKeyKind.Character ? value.Key.CharacterValue : null,
                        RawMissingTag = value.Key.IsMissing ? value.Key.RawMissingTag : (uint?)null,
                        AbsoluteOffset = value.AbsoluteOffset, PayloadLength = value.PayloadLength
                    }),
                    Labels = format.Labels.Select(label => new { SourceIndex = label.SourceIndex, Text = label.Text, DeclaredByteLength = label.DeclaredByteLength, AvailableByteLength = label.AvailableByteLength, IsTruncated = label.IsTruncated }),
                    Associations = format.Associations.Select(association => new { ValueIndex = association.Value.SourceIndex, LabelIndex = association.Label.SourceIndex, LabelOrdinal = association.LabelOrdinal, Status = "Unresolved" })
                })
            }),
            Columns = source.Description.Columns.Select(column => new
            {
                column.SourceIndex, column.Name, column.Label, column.StorageLength, column.Format, column.FormatWidth, column.FormatDecimals, column.Informat,
                ArrowType = column.ArrowType.ToString(),
                Sas = column.Sas is { } metadata ? new
                {
                    StorageKind = metadata.StorageKind.ToString(), metadata.Offset,
                    SourceFormatWidth = metadata.InformatWidth,
                    SourceFormatDecimals = metadata.InformatDecimals
                } : null,
                SpssFormats = column.Spss is { } spssColumn ? new
                {
                    Print = new { spssColumn.PrintFormat.Type, spssColumn.PrintFormat.Width, spssColumn.PrintFormat.Decimals },
                    Write = new { spssColumn.WriteFormat.Type, spssColumn.WriteFormat.Width, spssColumn.WriteFormat.Decimals }
                } : null,
                SpssMissing = column.Spss is { } spssMissing ? new
                {
                    RawCode = spssMissing.MissingValues.RawCode,
                    Values = spssMissing.MissingValues.DiscreteValues.Select(MissingEvidence),
                    Lower = MissingEvidence(spssMissing.MissingValues.Lower),
                    Upper = MissingEvidence(spssMissing.MissingValues.Upper),
                    spssMissing.MissingValues.LowerUnbounded, spssMissing.MissingValues.UpperUnbounded
                } : null,
                R = column.R is { } r ? new { Classes = r.Classes, ReadIssue = r.ReadIssue, ObjectIndex = r.ObjectIndex,
                    Attributes = r.Attributes.Select(attribute => new
                    {
                        attribute.Name, LogicalOffset = attribute.Payload.Offset, LogicalLength = attribute.Payload.Length
                    }).ToArray() } : null,
                Lotus = column.Lotus is { } cell ? new { cell.SourceSheetIndex, cell.SourceColumnIndex, HasStatus = cell.HasStatus, IsMixed = cell.IsMixed, TableReadIssue = cell.TableReadIssue } : null
            })
        });
        // GetBuffer may return more bytes than were written, so only the first Length bytes are
        // decoded. The checked cast throws on a length above int.MaxValue.
        frame.ExtensionProperties.Add(new PropertyString("https://datadocumentation.org/ns/datadoc#sasquatchProvenanceV1")
        { Value = Encoding.UTF8.GetString(stream.GetBuffer(), 0, checked((int)stream.Length)) });
    }

    /// <summary>
    /// SPSS missing-value evidence keeps the number as hex bits, the text, and the raw bytes in
    /// base64, and notes whether the value is system-missing. A null value yields null.
    /// </summary>
    private static object? MissingEvidence(SpssValue? value) => value is null ? null :
        new { NumberBits = value.Number is double number ? BitConverter.DoubleToUInt64Bits(number).ToString("X16", CultureInfo.InvariantCulture) : null,
            Text = value.Text, Raw = Convert.ToBase64String(value.RawData.Span), value.IsSystemMissing };

    private async Task CaptureRMetadataAsync(Source source, CancellationToken token)
    {
        // Only R sources with an R frame description carry attribute evidence. Every other source
        // returns at once.
        if (source.RReader is null || source.Description.R is not { } frame) return;
        // Frame-level attributes come first, with a null column. Each column's attributes follow,
        // tagged with its source index.
        IEnumerable<(int? Column, RAttributeDescription Attribute)> attributes =
            frame.Attributes.Select(item => (default(int?), item)).Concat(
            source.Description.Columns.SelectMany(column => column.R?.Attributes.Select(item =>
                (new int?(column.SourceIndex), item)) ?? []));
        long bytes = 0;
        foreach ((int? column, RAttributeDescription attribute) in attributes)
        {
            // The running total of payload bytes for this source is capped at a quarter of
            // MaximumMetadataBytes, by integer division. For example, a limit of 4,000,000 allows
            // 1,000,000 bytes across all attributes. One byte more throws before the payload is
            // read.
            bytes = checked(bytes + attribute.Payload.Length);
            if (bytes > settings.MaximumMetadataBytes / 4 || attribute.Payload.Length > int.MaxValue)
                throw new InvalidDataException(
                    "R attribute evidence exceeds the import metadata limit. Increase the limit or choose another frame.");
            byte[] payload = new byte[checked((int)attribute.Payload.Length)];
            // A short read means the payload ended before its declared length, and the import
            // fails rather than storing partial evidence.
            if (await source.RReader.ReadPayloadAsync(attribute.Payload, payload, 0, token).ConfigureAwait(false) !=
                payload.Length)
                throw new InvalidDataException("R attribute evidence was truncated.");
            source.RAttributes.Add(new(column, attribute.Name, attribute.Payload.Offset, payload));
        }
    }

    /// <summary>
    /// Lotus ranges are stored as their four coordinates, or null when there is no range.
    /// </summary>
    private static object? LotusRangeEvidence(LotusRange? range) => range is null ? null : new
    {
        range.Value.FirstRow, range.Value.FirstColumn, range.Value.LastRow, range.Value.LastColumn
    };

    private async Task CaptureLotusMetadataAsync(Source source, CancellationToken token)
    {
        if (source.LotusReader is null || source.Description.Lotus is not { } sheet) return;
        long bytes = 0;
        // Workbook-wide items, which have no sheet index, and items for this worksheet are
        // captured. Each worksheet's provenance therefore repeats the workbook items.
        foreach (LotusMetadataItem item in source.LotusReader.GetMetadata().Items.Where(item =>
            item.SourceSheetIndex is null || item.SourceSheetIndex == sheet.SourceSheetIndex))
        {
            bytes = checked(bytes + item.Payload.Length);
            // Lotus evidence uses the same per-source budget as R attributes: a quarter of
            // MaximumMetadataBytes in total. The checked sum throws on overflow.
            if (bytes > settings.MaximumMetadataBytes / 4 || item.Payload.Length > int.MaxValue)
                throw new InvalidDataException("Lotus metadata evidence exceeds the import metadata limit. Increase the limit or choose another worksheet.");
            byte[] payload = new byte[checked((int)item.Payload.Length)];
            if (await source.LotusReader.ReadPayloadAsync(item.Payload, payload, 0, token).ConfigureAwait(false) !=
                payload.Length) throw new InvalidDataException("Lotus metadata evidence was truncated.");
            source.LotusEvidence.Add(new
            {
                item.Kind, SourceSheetIndex = item.SourceSheetIndex, item.Name, StreamIndex = item.Payload.StreamIndex,
                LogicalOffset = item.Payload.Offset, Range = LotusRangeEvidence(item.Range),
                Fields = item.Fields.Select(field => new { field.Name, field.Offset, Width = field.Width, field.Value }).ToArray(), RawData = payload
            });
        }
    }

    private void MapValueLabels(DataFrameDescription frame, DataFrameColumnDescription source, DataFrameEntity target,
        DataColumn column, IArrowType type)
    {
        // SPSS datetime and string columns label values as strings. Every other column starts out
        // numeric. The notation type is reset to the column's type once the labels are collected.
        ValueLabels valueLabels = new(source.Spss?.StorageKind is SpssStorageKind.Datetime or SpssStorageKind.String ?
            DataType.String : DataType.Double) { Name = source.Name };

        // Catalog labels are imported only when the reference resolved to exactly one compatible
        // format. Associations that could not be converted are counted and reported once, rather
        // than added.
        if (source.Sas?.ValueLabels is { Status: SasValueLabelResolutionStatus.Resolved } sasLabels)
        {
            int skipped = 0;
            foreach (SasResolvedValueLabelAssociation association in sasLabels.Associations)
            {
                ValueLabel? label = CreateSasValueLabel(association, type);
                if (label is null) skipped++; else valueLabels.Values.Add(label);
            }
            if (skipped > 0)
                diagnostics.Add(new("SasCatalogLabelNotRepresentable",
                    $"{skipped} catalog labels cannot be represented in the imported column; " +
                    "their original entries remain in source metadata.", 0, source.SourceIndex));
        }

        if (source.Spss is { } spss)
        {
            foreach (SpssValueLabel label in spss.ValueLabels)
            {
                // System-missing labels get the notation of double.MinValue. Binary columns use
                // the raw bytes in base64. Other values use the number in round-trip form, or the
                // text, or the raw bytes in base64 as a last resort.
                ValueLabel value = new(valueLabels.NotationType)
                {
                    Notation = label.Value.IsSystemMissing ?
                        double.MinValue.ToString("R", CultureInfo.InvariantCulture) :
                        type is BinaryType ? Convert.ToBase64String(label.Value.RawData.Span) :
                            label.Value.Number?.ToString("R", CultureInfo.InvariantCulture) ??
                            label.Value.Text ?? Convert.ToBase64String(label.Value.RawData.Span),
                    Label = new Dictionary<string, string> { [DefaultSourceLanguage] = label.Label }
                };
                if (label.Value.IsSystemMissing)
                    MarkMissingLabel(value, MissingValueCode.FromFloat64(double.MinValue));
                else if (label.Value.Number is double number)
                {
                    SpssMissingValues discreteMissing = spss.MissingValues;
                    // A number counts as missing if it equals a discrete missing value or lies
                    // inside the missing range. An unbounded side accepts anything on that side.
                    // For example, with range 90 to 99, the value 95 is missing and 100 is not. If
                    // a bound is absent and not unbounded, the comparison with null is false.
                    if (label.Value.IsSystemMissing || discreteMissing.DiscreteValues.Any(item => item.Number == number) ||
                        (discreteMissing.HasRange &&
                            (discreteMissing.LowerUnbounded || number >= discreteMissing.Lower?.Number) &&
                            (discreteMissing.UpperUnbounded || number <= discreteMissing.Upper?.Number)))
                        MarkMissingLabel(value, MissingValueCode.FromFloat64(number));
                    else if (type is TimestampType or DurationType)
                        SetTemporalLabel(value, TemporalMetadataValue.FromSpss(
                            number, type is DurationType));
                }
                else if (spss.MissingValues.DiscreteValues.Any(item => type is BinaryType ?
                    item.RawData.Span.SequenceEqual(label.Value.RawData.Span) : item.Text == label.Value.Text))
                    MarkMissingLabel(value, type is BinaryType ?
                        MissingValueCode.FromBytes(label.Value.RawData.Span) :
                        MissingValueCode.FromString(label.Value.Text ?? ""));
                valueLabels.Values.Add(value);
            }
        }

        if (source.Stata is { } stata && frame.Stata is { } data)
        {
            // A Stata column uses the label table whose name matches its value-label name. All
            // matching tables contribute labels.
            foreach (StataValueLabel label in data.ValueLabels
                         .Where(table => table.Name.Value == stata.ValueLabelName.Value)
                         .SelectMany(table => table.Labels))
            {
                ValueLabel value = new(DataType.Int32)
                {
                    Notation = label.Value.ToString(CultureInfo.InvariantCulture),
                    Label = new Dictionary<string, string> { [DefaultSourceLanguage] = label.Label.Value }
                };
                // Each label value is classified as a Stata long. Values in the missing range are
                // then re-expressed in the column's own storage type.
                StataMissingValue missing = StataMissingValue.Classify(data.Release, StataStorageType.Long, (ulong)label.Value);
                if (missing.Kind is not StataMissingKind.None)
                {
                    StataStorageType missingStorage = stata.ResolvedAlias?.StorageType ?? stata.StorageType;
                    ulong bits = StataMissingValue.SystemBits(stata.ResolvedAlias?.Release ?? data.Release, missingStorage);
                    // A tagged missing value moves up from the system-missing bits by the tag's
                    // position times one step of the storage type. The step is 1 for integer
                    // types, 2^11 for float and 2^40 for double. For example, tag 'c' on a byte
                    // column gives SystemBits + 3.
                    if (missing.Tag is { } tag) bits += ((ulong)(tag - 'a') + 1) * (missingStorage switch
                    {
                        StataStorageType.Float => 1ul << 11,
                        StataStorageType.Double => 1ul << 40,
                        _ => 1ul
                    });
                    // The notation and code are rebuilt in the column's storage type, with an
                    // alias's storage taking priority. For a float column, the float's bits are
                    // converted back to a round-trip float string.
                    CultureInfo invariant = CultureInfo.InvariantCulture;
                    (MissingValueCode code, value.NotationType, string notation) = missingStorage switch
                    {
                        StataStorageType.Byte => (MissingValueCode.FromInt8((sbyte)bits), DataType.Int8,
                            ((sbyte)bits).ToString(invariant)),
                        StataStorageType.Int => (MissingValueCode.FromInt16((short)bits), DataType.Int16,
                            ((short)bits).ToString(invariant)),
                        StataStorageType.Long => (MissingValueCode.FromInt32((int)bits), DataType.Int32,
                            ((int)bits).ToString(invariant)),
                        StataStorageType.Float => (MissingValueCode.FromFloat32Bits((uint)bits), DataType.Float,
                            BitConverter.UInt32BitsToSingle((uint)bits).ToString("R", invariant)),
                        _ => (MissingValueCode.FromFloat64Bits(bits), DataType.Double,
                            BitConverter.UInt64BitsToDouble(bits).ToString("R", invariant))
                    };
                    // The notation is replaced before MarkMissingLabel runs. OriginalNotation in
                    // the missing-code JSON therefore holds the storage-type notation, not the
                    // long value.
                    value.Notation = notation;
                    MarkMissingLabel(value, code);
                }
                else if (type is Date32Type or TimestampType)
                {
                    // Date and timestamp labels are converted with the column's display format.
                    // Business-calendar formats resolve against the calendars loaded for this
                    // import.
                    SetTemporalLabel(value, TemporalMetadataValue.FromStata(label.Value,
                        stata.Format, businessCalendars));
                }
                valueLabels.Values.Add(value);
            }
        }
        // A column with no labels gets no label set. Otherwise the set's notation type is reset to
        // the column's Parquet type before it is attached.
        if (valueLabels.Values.Count <= 0) return;
        valueLabels.NotationType = GetDataType(type);
        target.ValueLabels.Add(valueLabels);
        column.ValueLabelsIdentifier = valueLabels.Uuid;
    }

    private ValueLabel? CreateSasValueLabel(SasResolvedValueLabelAssociation association, IArrowType type)
    {
        // Only associations the reader fully converted become labels. A null return makes
        // MapValueLabels count the entry as not representable.
        if (association.ConversionStatus != SasValueLabelConversionStatus.Converted) return null;
        SasLogicalValue value = association.LogicalValue;
        ValueLabel label = new(GetDataType(type))
        {
            Label = new Dictionary<string, string> { [DefaultSourceLanguage] = association.Source.Label.Text }
        };
        switch (value.Kind)
        {
            case SasLogicalValueKind.Utf8:
                // Text, float and integer values are written in invariant form. Floats use
                // round-trip "R" formatting, so the text parses back to the same double.
                label.Notation = value.Utf8Value!;
                break;
            case SasLogicalValueKind.Float64:
                label.Notation = value.Float64Value.ToString("R", CultureInfo.InvariantCulture);
                break;
            case SasLogicalValueKind.Int8:
            case SasLogicalValueKind.UInt8:
            case SasLogicalValueKind.Int16:
            case SasLogicalValueKind.UInt16:
            case SasLogicalValueKind.Int32:
            case SasLogicalValueKind.UInt32:
                label.Notation = value.IntegerValue.ToString(CultureInfo.InvariantCulture);
                break;
            case SasLogicalValueKind.Date32:
            case SasLogicalValueKind.TimestampNanoseconds:
                // Dates and nanosecond timestamps that overflow the DateTime tick range are
                // skipped instead of failing the import.
                try
                {
                    SetTemporalLabel(label, new TemporalMetadataValue(value.IntegerValue,
                        value.Kind == SasLogicalValueKind.TimestampNanoseconds));
                }
                catch (Exception exception) when (exception is OverflowException or ArgumentOutOfRangeException)
                {
                    return null;
                }
                break;
            case SasLogicalValueKind.SpecialMissing:
            case SasLogicalValueKind.UndersizedCharacterMissing:
                // Special missing values become string labels: a dot followed by the normalized
                // tag character, or just a dot for undersized character missings. Each is also
                // marked as missing with that text.
                label.NotationType = DataType.String;
                label.Notation = value.Kind != SasLogicalValueKind.SpecialMissing ? "."
                    : "." + (char)value.NormalizedMissingTag!.Value;
                MarkMissingLabel(label, MissingValueCode.FromString(label.Notation));
                break;
            default:
                return null;
        }
        return label;
    }

    private static void MoveMissingValueLabels(DataFrameEntity frame, DataColumn primary, DataColumn companion)
    {
        // Labels are moved only when the primary has a label set that contains missing-marked
        // labels. Otherwise nothing changes.
        ValueLabels? source = frame.ValueLabels.FirstOrDefault(set => set.Uuid == primary.ValueLabelsIdentifier);
        List<ValueLabel> missingLabels = source?.Values.Where(IsMissingLabel).ToList() ?? [];
        if (source is null || missingLabels.Count == 0) return;
        // The new set takes the companion column's data type and the primary set's name plus "
        // missing values".
        ValueLabels values = new(companion.DataType)
        {
            Name = source.Name + " missing values"
        };
        values.Values.AddRange(missingLabels);
        frame.ValueLabels.Add(values);
        companion.ValueLabelsIdentifier = values.Uuid;
        // Moved labels are removed from the primary. If none remain, the empty set is dropped and
        // the primary loses its label reference.
        source.Values.RemoveAll(IsMissingLabel);
        if (source.Values.Count == 0)
        {
            frame.ValueLabels.Remove(source);
            primary.ValueLabelsIdentifier = null;
        }
    }

    /// <summary>Creates one factor-level label per code.</summary>
    private async Task MapFactorLevelsAsync(Source source, CancellationToken token)
    {
        // Factor levels exist only for R sources. Other sources return before any column is
        // scanned.
        if (source.RReader is null) return;
        foreach (DataColumn column in source.Frame!.Columns)
        {
            RColumnMetadata? classes = source.Description.Columns.Single(item => item.SourceIndex == column.OriginalIndex).R;
            // Only columns whose R classes include "factor" get levels. Missing-value companion
            // fields are skipped, even when they come from a factor.
            if (classes?.Classes.Contains("factor") != true || IsMissing(source.OutputSchema!.GetFieldByIndex(column.Index))) continue;
            IArrowArray levels = await source.RReader.ReadFactorLevelsAsync(source.Description,
                column.OriginalIndex, token).ConfigureAwait(false);
            try
            {
                // Level i, counted from zero in the array, is labelled with code i + 1. This
                // matches the codes that NormalizeBatch writes, which are dictionary indices plus
                // one. A null level keeps its code but has no label text.
                ValueLabels values = new(DataType.Int32) { Name = column.Name };
                for (int index = 0; index < levels.Length; index++)
                {
                    string? text = levels.IsNull(index) ? null : levels switch
                    {
                        StringArray strings => strings.GetString(index),
                        BinaryArray bytes => Convert.ToBase64String(bytes.GetBytes(index)),
                        _ => throw new InvalidDataException("Unsupported factor level representation.")
                    };
                    values.Values.Add(new(DataType.Int32)
                    {
                        IntValue = index + 1,
                        Label = text is null ? null : new Dictionary<string, string>
                        { [DefaultSourceLanguage] = text }
                    });
                }
                source.Frame.ValueLabels.Add(values);
                column.ValueLabelsIdentifier = values.Uuid;
                // Levels stored as bytes are kept as base64 text, and a diagnostic tells the user
                // so.
                if (levels is BinaryArray) diagnostics.Add(new("BinaryFactorLabels",
                    "Factor labels are preserved as base64 encoded bytes.", null, column.OriginalIndex));
            }
            finally
            {
                // The level array is disposed whether mapping succeeds or throws.
                levels.Dispose();
            }
        }
    }

    /// <summary>
    /// A label counts as missing only if it carries the missing-code property that MarkMissingLabel
    /// adds.
    /// </summary>
    private static bool IsMissingLabel(ValueLabel label) =>
        label.ExtensionProperties.OfType<PropertyString>().Any(property =>
            property.Uri == "https://datadocumentation.org/ns/datadoc#sasquatchMissingLabelCodeV1");

    private static bool HasSpssRecordIdRole(DataFrameColumnDescription column) =>
        column.Spss?.Attributes.Any(attribute => attribute.Name == "$@Role" &&
            attribute.Values.FirstOrDefault()?.Trim() == "7") == true;

    private static void MarkMissingLabel(ValueLabel label, MissingValueCode code)
    {
        // The missing code is stored as JSON: its kind, 64-bit pattern in 16 hex digits, text, and
        // raw bytes in base64, with the label's notation at the time of marking.
        label.ExtensionProperties.Add(new PropertyString(
            "https://datadocumentation.org/ns/datadoc#sasquatchMissingLabelCodeV1")
        {
            Value = JsonSerializer.Serialize(new
            {
                Kind = code.Kind.ToString(), Bits = code.Bits.ToString("X16", CultureInfo.InvariantCulture),
                Text = code.Text, Raw = Convert.ToBase64String(code.Bytes.Span), OriginalNotation = label.Notation
            })
        });
    }

    private static void SetTemporalLabel(ValueLabel label, TemporalMetadataValue value)
    {
        // Leap-second values cannot be written as labels, so they throw instead.
        if (value.IsLeapSecond) throw new NotSupportedException("Leap-second labels require a native numeric view.");
        label.NotationType = value.IsDuration ? DataType.TimeSpan : value.IsDate ? DataType.DateOnly : DataType.DateTime;
        // Microseconds become ticks by multiplying by 10, in a checked multiplication that throws
        // on overflow. For example, 86,400,000,000 microseconds gives the duration "1.00:00:00",
        // or the date "1970-01-02" counted from the Unix epoch. Timestamps use round-trip "O" text
        // with an unspecified kind, so no offset is written.
        label.Notation = value.IsDuration ? TimeSpan.FromTicks(checked(value.Microseconds * 10))
                .ToString("c", CultureInfo.InvariantCulture) :
            DateTime.SpecifyKind(DateTime.UnixEpoch.AddTicks(checked(value.Microseconds * 10)), DateTimeKind.Unspecified)
            .ToString(value.IsDate ? "yyyy-MM-dd" : "O", CultureInfo.InvariantCulture);
    }

    protected override async Task<DatasetEntity> WriteParquetCoreAsync(DataFrameEntity frame, IProgress<DatasetProgress>? progress, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // The frame is found by reference. Single throws when the selected frame belongs to no
        // source, for example when called before inspection.
        Source source = sources.Single(item => item.Frame == SelectedSourceFrame);
        if (source.RequiresSelection || !source.CanRead) throw new NotSupportedException(
            "Explicitly select supported columns and reinspect before importing this frame.");
        // The catalog frame the caller passes must still match the output schema built during
        // inspection. This check runs before any file is opened.
        ArrowParquet.ValidateReadSchema(source.OutputSchema!, frame);
        // The Arrow batch size is the smaller of the configured BatchSize and the size the base
        // class derives from the row-group size.
        int arrowBatchRows = Math.Min(settings.BatchSize,
            CalculateArrowBatchRowCount(frame, CalculateRowGroupSize(frame)));
        using IArrowArrayStream stream = source.GetStream(source.Selected, arrowBatchRows);
        // The output is declared after the stream, so on exit it is disposed first, while the
        // input stream is still open.
        await using ArrowParquetOutput output = new(TargetFileName, OverwriteTarget, source.OutputSchema!,
            CalculateRowGroupSize(frame));
        DatasetProgressReporter reporter = new(progress);
        long rows = 0;
        while (await stream.ReadNextRecordBatchAsync(cancellationToken).ConfigureAwait(false) is { } read)
        {
            // The row count is summed in a checked add. The final count comes from rows actually
            // read, not from the declared row count.
            rows = checked(rows + read.Length);
            ArrowRecordBatchLease batch = source.Feather is null ? NormalizeBatch(read, source) :
                FeatherDocumentImport.NormalizeBatch(read, source.OutputSchema!);
            await output.WriteAsync(batch, cancellationToken).ConfigureAwait(false);
            reporter.Report(DatasetProgressPhase.Reading, "Importing data", rows,
                source.Description.LogicalRowCount);
        }
        // RecordCount is replaced with the number of rows actually written, which may differ from
        // the described logical row count.
        frame.RecordCount = rows;
        reporter.Report(DatasetProgressPhase.Finalizing, "Finalizing Parquet", 0, 0, true);
        await output.CompleteAsync(GetDataDocForEmbedding, cancellationToken,
            () => reporter.Report(DatasetProgressPhase.Completed, "Import complete", rows, rows, true)).ConfigureAwait(false);
        return Dataset;
    }

    private ArrowRecordBatchLease NormalizeBatch(RecordBatch batch, Source source)
    {
        List<IArrowArray> arrays = [];
        List<IArrowArray> created = [];
        try
        {
            for (int i = 0; i < batch.ColumnCount; i++)
            {
                batch.Schema.GetFieldByIndex(i);
                IArrowArray array = batch.Column(i);
                // Dictionary columns become Int32 codes raised by one, and null codes stay null.
                // For example, index 0 is written as 1, matching factor label 1. The cast assumes
                // Int32 indices, which CanImport requires for dictionary columns.
                if (array is DictionaryArray dictionary)
                {
                    Int32Array.Builder indices = new();
                    indices.Reserve(batch.Length);
                    Int32Array codes = (Int32Array)dictionary.Indices;
                    for (int row = 0; row < batch.Length; row++)
                    {
                        if (codes.IsNull(row)) indices.AppendNull();
                        else indices.Append(checked(codes.Values[row] + 1));
                    }
                    array = indices.Build();
                    created.Add(array);
                }
                else if (array is NullArray)
                {
                    StringArray.Builder strings = new();
                    strings.Reserve(batch.Length);
                    for (int row = 0; row < batch.Length; row++) strings.AppendNull();
                    array = strings.Build();
                    created.Add(array);
                }
                arrays.Add(array);
            }
            // The batch is rebuilt against the output schema, so its column count and order must
            // match the mapped fields. Disposing the lease frees the arrays built here and the
            // reader's batch.
            return new ArrowRecordBatchLease(new RecordBatch(source.OutputSchema!, arrays, batch.Length), () =>
            {
                foreach (IArrowArray array in created) array.Dispose();
                batch.Dispose();
            });
        }
        catch
        {
            // If conversion fails partway, the arrays built so far and the input batch are
            // released before the exception continues.
            foreach (IArrowArray array in created) array.Dispose();
            batch.Dispose();
            throw;
        }
    }

    internal static int SourceIndex(Field field)
    {
        // The first metadata key ending in ".source_index" supplies the index, whatever format
        // prefix it has. When no key matches, the default pair has a null value and the throw
        // fires. int.Parse throws on text that is not a number.
        string value = field.Metadata?.FirstOrDefault(pair => pair.Key.EndsWith(".source_index", StringComparison.Ordinal)).Value ??
            throw new InvalidDataException("Reader field has no source identity.");
        return int.Parse(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A field is a missing-value companion only if it carries one of the three back-reference
    /// keys. Its mere presence is enough; the value is not read.
    /// </summary>
    internal static bool IsMissing(Field field) => field.Metadata?.Keys.Any(key =>
        key is "sas.missing_flag_for" or "spss.missing_value_for" or "stata.missing_value_for") == true;

    /// <summary>
    /// A column is importable when it has no R or Lotus read issue and either has a mapped type or
    /// is an Int32-indexed dictionary of strings or bytes. For example, Decimal128(38, 2) maps to
    /// None and is unsupported.
    /// </summary>
    private static bool CanImport(DataFrameColumnDescription column) =>
        column.R?.ReadIssue is null && column.Lotus?.TableReadIssue is null &&
        ((column.ArrowType is DictionaryType dictionary && dictionary.IndexType is Int32Type &&
          (dictionary.ValueType is StringType or BinaryType)) || GetDataType(column.ArrowType) != DataType.None);

    /// <summary>
    /// The order of cases matters: nanosecond timestamps, durations and Time64 are matched before
    /// their general forms. Decimals map only up to precision 29 and scale 0 to 28, and any other
    /// type maps to None.
    /// </summary>
    internal static DataType GetDataType(IArrowType type) => type switch
    {
        DoubleType => DataType.Double,
        FloatType => DataType.Float,
        HalfFloatType => DataType.Half,
        Int8Type => DataType.Int8,
        Int16Type => DataType.Int16,
        Int32Type => DataType.Int32,
        Int64Type => DataType.Int64,
        UInt8Type => DataType.UInt8,
        UInt16Type => DataType.UInt16,
        UInt32Type => DataType.UInt32,
        UInt64Type => DataType.UInt64,
        StringType or NullType => DataType.String,
        BinaryType => DataType.ByteArray,
        BooleanType => DataType.Boolean,
        Date32Type => DataType.DateOnly,
        TimestampType { Unit: TimeUnit.Nanosecond } => DataType.DateTime96,
        TimestampType => DataType.DateTime,
        DurationType { Unit: TimeUnit.Nanosecond } or Time64Type { Unit: TimeUnit.Nanosecond } => DataType.TimeSpan64,
        DurationType or Time64Type or Time32Type => DataType.TimeSpan,
        Decimal128Type { Precision: <= 29, Scale: >= 0 and <= 28, } => DataType.Decimal,
        _ => DataType.None
    };

    private void ReportEncodingScope(Encoding encoding)
    {
        // Only the first source's description is checked. That is enough for the single-file
        // formats, and for Stata framesets it reads the first frame's release.
        DataFrameDescription? description = sources.FirstOrDefault()?.Description;
        string prefix = "The text encoding " + encoding.WebName + " was not applied.";
        // A note is raised only where the chosen encoding has no effect, or a limited one. For
        // example, Stata release 118 or later gets a note and release 117 does not. XPORT, Feather
        // and Lotus files never get one.
        string? scope = settings.Format switch
        {
            DatasetSourceFormat.Sas => prefix + " A SAS data set declares its encoding in its header.",
            DatasetSourceFormat.Stata or DatasetSourceFormat.StataFrameset
                when description?.Stata is { Release: >= 118 } stata => prefix +
                $" Stata release {stata.Release} files are UTF-8 by definition; " +
                "the option is for files written before Stata 14.",
            DatasetSourceFormat.Spss when description?.Spss is
                { Format: SpssFileFormat.Portable } => prefix + " A portable file carries its own character table.",
            DatasetSourceFormat.R => "The text encoding " + encoding.WebName +
                " applies only to text R left unmarked. Most R text carries its own encoding mark.",
            _ => null
        };
        if (scope is not null)
            diagnostics.Add(new("TextEncodingScope", scope));
    }

    private static (string? Encoding, string? Writer) DescribeFrameOrigin(Source source)
    {
        DataFrameDescription description = source.Description;
        // SAS writer text is the release, with the platform in parentheses when both are known. A
        // missing release gives no writer.
        if (description.Sas is { } sas)
        {
            string? writer = sas.Release is null ? null : sas.Platform is null ?
                "SAS " + sas.Release : $"SAS {sas.Release} ({sas.Platform})";
            return (sas.Encoding, writer);
        }
        if (description.Spss is { } spss)
        {
            // A product string starting with "@(#)" loses that prefix and the spaces after it. For
            // example, "@(#) Writer 1.0" becomes "Writer 1.0".
            string? writer = spss.Product?.StartsWith("@(#)", StringComparison.Ordinal) == true
                ? spss.Product[4..].TrimStart() : spss.Product;
            return (spss.Encoding, writer);
        }
        if (description.Stata is { } stata)
            return (stata.EncodingName, $"Stata, dta release {stata.Release}");
        // Formats without their own branch use the encoding and writer set on the Source. An XPORT
        // frame falls back to the creator release recorded in its metadata.
        return (source.OriginEncoding, source.OriginWriter ?? description.Xport?.CreatorRelease);
    }

    /// <summary>
    /// The version is packed one byte per part, major.minor.patch. For example, 263,425 (0x040501)
    /// becomes "R 4.5.1". A missing version gives null.
    /// </summary>
    private static string? DescribeRWriter(int? version) =>
        version is { } value ? $"R {value >> 16}.{value >> 8 & 255}.{value & 255}" : null;

    private static async Task<bool> IsEncryptedSpssAsync(string path, CancellationToken token)
    {
        // The check needs the first 17 bytes. A file whose bytes 8 to 16 read "ENCRYPTED" counts
        // as encrypted. A shorter file reads fewer bytes without throwing and counts as not
        // encrypted.
        byte[] header = new byte[17];
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
        int read = await stream.ReadAtLeastAsync(header, header.Length, false, token).ConfigureAwait(false);
        return read == header.Length && header.AsSpan(8, 9).SequenceEqual("ENCRYPTED"u8);
    }

    private SpssPassword? CreateSpssPassword(Encoding? encoding)
    {
        // No password gives no SpssPassword. Plain passwords are encoded with the chosen encoding.
        // An already-encoded password that fails to parse is reported as rejected.
        if (settings.Password is null) return null;
        if (!settings.PasswordIsEncoded) return SpssPassword.FromText(settings.Password, encoding);
        try
        {
            return SpssPassword.FromEncodedPassword(settings.Password);
        }
        catch (ArgumentException exception)
        {
            throw new DatasetPasswordException(DatasetPasswordFailure.Rejected,
                "The SPSS-encoded password is not valid.", exception);
        }
    }

    /// <summary>
    /// Diagnostics from each format's description are recorded against this frame's index. Sas7bdat
    /// diagnostics come from the description's common list, which every format has.
    /// </summary>
    private void AddDiagnostics(DataFrameDescription description, int frame)
    {
        if (description.Feather is { } feather)
            foreach (FeatherDiagnostic diagnostic in feather.Diagnostics)
                diagnostics.Add(new(diagnostic.Code, diagnostic.Message, frame));
        foreach (Sas7bdatDiagnostic diagnostic in description.Diagnostics)
            diagnostics.Add(new(diagnostic.Code.ToString(), diagnostic.Message, frame));
        if (description.Spss is { } spss)
            foreach (SpssDiagnostic diagnostic in spss.Diagnostics)
                diagnostics.Add(new(diagnostic.Code, diagnostic.Message, frame));
        if (description.Stata is { } stata)
            foreach (StataDiagnostic diagnostic in stata.Diagnostics)
                diagnostics.Add(new(diagnostic.Code, diagnostic.Message, frame));
        if (description.R is { } r)
            foreach (RDiagnostic diagnostic in r.Diagnostics)
                diagnostics.Add(new(diagnostic.Code, diagnostic.Message, frame));
    }

    public override void Dispose()
    {
        // Dispose can be called more than once, and only the first call does anything. It clears
        // both password copies and disposes readers in the order they were opened.
        if (disposed) return;
        disposed = true;
        settings.Password = null;
        ((SasquatchImportOptions)Options).Password = null;
        foreach (IDisposable owner in owners) owner.Dispose();
        owners.Clear();
    }
    /// <summary>
    /// SAS, XPORT and SPSS reads ask for missing-value companion columns. These are the fields
    /// IsMissing detects and MapStatisticalFields attaches to their primaries.
    /// </summary>
    private Sas7bdatReadOptions CreateSasReadOptions(int[] indexes, int size) => new()
    {
        Selection = ColumnSelection.ByIndices(indexes),
        BatchSize = size,
        IncludeDeletedRows = settings.IncludeDeletedRows,
        IncludeMissingCompanions = true
    };
    internal static SasXportReadOptions CreateXportReadOptions(int[] indexes, int size) => new()
    {
        Selection = ColumnSelection.ByIndices(indexes),
        BatchSize = size,
        IncludeMissingCompanions = true
    };
    private SpssReadOptions CreateSpssReadOptions(int[] indexes, int size) => new()
    {
        Selection = ColumnSelection.ByIndices(indexes),
        BatchSize = size,
        TargetBatchBytes = settings.MaximumWorkingBytes,
        IncludeMissingCompanions = true,
        Diagnostics = new InlineProgress<SpssDiagnostic>(item => diagnostics.Add(new(item.Code, item.Message)))
    };
    private StataReadOptions StataOptions(int[] indexes, int size, StataValueMode mode) => new()
    {
        Selection = ColumnSelection.ByIndices(indexes), BatchSize = size,
        TargetBatchBytes = settings.MaximumWorkingBytes, Mode = mode
    };
    private RReadOptions CreateRReadOptions(int[] indexes, int size) => new()
    {
        Selection = ColumnSelection.ByIndices(indexes), BatchSize = size,
        TargetBatchBytes = settings.MaximumWorkingBytes
    };
    private LotusReadOptions CreateLotusReadOptions(int[] indexes, int size) => new()
    {
        Selection = ColumnSelection.ByIndices(indexes), BatchSize = size,
        TargetBatchBytes = settings.MaximumWorkingBytes
    };

    /// <summary>
    /// Holds one frame's description, identity and reader closures. Inspection fills the rest of
    /// its state in order: Schema and Selected, then evidence, then Frame and OutputSchema.
    /// WriteParquetCoreAsync reads all of it.
    /// </summary>
    private sealed class Source(DataFrameDescription description, string identity,
        Func<int[], int, Schema> getSchema, Func<int[], int, IArrowArrayStream> getStream)
    {
        internal RReader? RReader { get; init; }
        internal FeatherDocumentImport? Feather { get; init; }
        internal LotusReader? LotusReader { get; init; }
        internal List<RAttributeEvidence> RAttributes { get; } = [];
        internal List<object?> LotusEvidence { get; } = [];
        internal DataFrameDescription Description { get; } = description;
        internal string Identity { get; } = identity;
        internal Func<int[], int, Schema> GetSchema { get; } = getSchema;
        internal Func<int[], int, IArrowArrayStream> GetStream { get; } = getStream;
        internal DataFrameEntity? Frame { get; set; }
        internal Schema? Schema { get; set; }
        internal Schema? OutputSchema { get; set; }
        /// <summary>
        /// Selected is the column list passed to the reader, including any Feather companions. It
        /// starts empty until inspection validates a selection.
        /// </summary>
        internal int[] Selected { get; set; } = [];
        internal bool RequiresSelection { get; set; }
        internal bool CanRead { get; set; }
        internal List<Sas7bcatDescription> Catalogs { get; } = [];
        /// <summary>
        /// Per-column SAS catalog evidence objects, left empty when no catalog was read.
        /// </summary>
        internal object[] CatalogResolution { get; set; } = [];
        internal string? OriginEncoding { get; init; }
        internal string? OriginWriter { get; init; }
    }

    private sealed record RAttributeEvidence(int? SourceColumn, string Name,
        long LogicalOffset, byte[] Bytes);

    /// <summary>
    /// A memory stream that throws once a write would take its length past maximumBytes. For
    /// example, with a limit of 1,000 at position 900, a 200-byte write throws and a 100-byte write
    /// succeeds.
    /// </summary>
    private sealed class BoundedProvenanceStream(int maximumBytes) : MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(count);
            base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length);
            base.Write(buffer);
        }
        private void Check(int count)
        {
            // Written as a subtraction from the limit rather than an addition to the position, so
            // a large count cannot overflow the comparison.
            if (count > maximumBytes - Position)
                throw new InvalidDataException("Import provenance exceeds the metadata limit.");
        }
    }

    /// <summary>
    /// Calls the callback directly on the thread that reports. Unlike Progress&lt;T&gt;, no
    /// synchronization context is involved, so diagnostics land in the list before the read
    /// continues.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
