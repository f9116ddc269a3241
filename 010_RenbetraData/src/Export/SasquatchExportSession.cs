/*
 * Exports a dataset held in a Parquet document to one chosen target (SAS7BDAT, SAS XPORT, SPSS SAV
 * or ZSAV, Stata 118 or 119, Feather, CSV or Excel) in two steps. PrepareAsync reads the document
 * once into an owned writer input, fills unset format hints from the source provenance, separates
 * missing-value companion columns from their primaries, asks the target's writer for a plan, and
 * gathers every finding into Report. WriteAsync uses that input and plan and refuses to run while
 * Report blocks writing. Writer diagnostics count columns among primaries only, so primaryIndexes
 * translates them back to document columns. Dispose releases the prepared input.
 */
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Progress;
using Renbetra.Data.Metadata.Model;
using Renbetra.Sasquatch;
using System.Globalization;
using System.Text;
using System.Text.Json;
using DataType = Renbetra.Catalog.Domain.DataType;
using PropertyString = Renbetra.Catalog.Domain.Entities.PropertyString;
namespace Renbetra.Data.Export;

/// <summary>
/// Owns a translated native-storage handoff and its native writer plan.
/// </summary>
public sealed class SasquatchExportSession : IDisposable
{
    /// <summary>
    /// Full path of the Parquet source, compared without regard to case in WriteAsync so that an
    /// export cannot land on top of it.
    /// </summary>
    private readonly string sourcePath;
    private readonly DatasetExportSettings settings;
    /// <summary>
    /// Writer input built once in PrepareAsync and shared by every write; the session owns it and
    /// Dispose releases it.
    /// </summary>
    private readonly PreparedWriterInput input;
    /// <summary>
    /// Document indexes of the primary columns in document order; position i holds the document
    /// index of the writer's column i. With columns 0, 1 and 2 where 1 is a companion of 0, this
    /// holds [0, 2].
    /// </summary>
    private readonly int[] primaryIndexes;
    /// <summary>
    /// Maps each companion column's document index to the document index of the primary it belongs
    /// to, for example {1: 0}.
    /// </summary>
    private readonly Dictionary<int, int> companionPrimaries;
    /// <summary>
    /// Plan from the SAS7BDAT, SPSS or Stata writer; set only for those targets and passed back to
    /// the same writer in WriteAsync.
    /// </summary>
    private PreparedWriterPlan? native;
    /// <summary>
    /// Plan from the XPORT writer; set only for XPORT 5 and 8 targets.
    /// </summary>
    private SasXportPreparedPlan? xport;
    /// <summary>
    /// Cached CSV layout, built on first read of CsvLayout and only when the target is CSV.
    /// </summary>
    private CsvExportLayout? csvLayout;
    private bool disposed;
    /// <summary>
    /// Gets the exact document-ordered CSV display schema for the current settings.
    /// </summary>
    public CsvExportLayout? CsvLayout =>
        settings.Target == DatasetExportTarget.Csv
        ? csvLayout ??= CsvExportLayout.Create(
            input.Schema,
            companionPrimaries,
            CsvOptions())
        : null;
    /// <summary>
    /// Gets the diagnostics available before writing.
    /// </summary>
    public DatasetExportReport Report { get; private set; } = new(false, [], []);
    /// <summary>
    /// Initializes a session from translated native storage.
    /// </summary>
    private SasquatchExportSession(
        string source,
        DatasetExportSettings settings,
        PreparedWriterInput input,
        int[] primaryIndexes,
        Dictionary<int, int> companionPrimaries)
    {
        // Stored as a full path so the comparison in WriteAsync does not depend on how the caller
        // spelled the source path.
        sourcePath = Path.GetFullPath(source);
        this.settings = settings;
        this.input = input;
        this.primaryIndexes = primaryIndexes;
        this.companionPrimaries = companionPrimaries;
    }
    /// <summary>
    /// Reads the Parquet document once into the writers' native-storage handoff, plans the
    /// target's storage, and reports what would stop or change the export.
    /// </summary>
    public static async Task<SasquatchExportSession> PrepareAsync(
        string parquetPath,
        DataFrameEntity frame,
        DatasetExportSettings settings,
        IProgress<DatasetProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(settings);
        // Provenance is the JSON record of the source file's native metadata, or null when the
        // frame has none or it has an unknown version.
        var evidence = ReadProvenance(frame);
        // Columns are ordered by Index; later code reads columns[index] by document index, which
        // holds only while the indexes run from 0 with no gaps.
        var columns = frame.Columns.OrderBy(column => column.Index).ToArray();
        // Runs before any hint is read, so the completeness check and every definition below see
        // the source formats the caller did not set. It adds entries to settings.Columns.
        ApplyCompatibleFormats(settings, columns, evidence);
        var diagnostics = new List<DatasetExportDiagnostic>();
        var companionPrimaries = new Dictionary<int, int>();
        // TryAdd keeps the first primary that claims a companion; a later primary naming the same
        // companion is ignored for that companion.
        foreach (var column in columns)
            foreach (var companion in column.MissingValuesColumnIndexes ?? [])
                companionPrimaries.TryAdd(companion, column.Index);
        // Companions are left out, so primaryIndexes numbers only the columns the writers store as
        // their own fields.
        var primaryIndexes = columns.Where(column => !companionPrimaries.ContainsKey(column.Index))
            .Select(column => column.Index).ToArray();
        // The same limits go to input preparation and to every writer's plan.
        var resources = new WriterResourceOptions
        {
            MaximumMetadataBytes = settings.MaximumMetadataBytes,
            MaximumWorkingBytes = settings.MaximumWorkingBytes,
            MaximumRowBytes = settings.MaximumRowBytes,
            MaximumTemporaryBytes = settings.MaximumTemporaryBytes
        };
        PreparedWriterInput input;
        // The Parquet stream is consumed inside this block; everything after it works from the
        // prepared input, not the stream.
        using (var stream = new ParquetExportArrowStream(parquetPath, frame, settings, evidence, cancellationToken))
        {
            // The stream's own findings come first in the report.
            diagnostics.AddRange(stream.FeatherDiagnostics);
            var described = new List<DataFrameColumnDescription>(columns.Length);
            foreach (var column in columns)
            {
                var field = stream.Schema.GetFieldByIndex(column.Index);
                settings.Columns.TryGetValue(column.Index, out var hint);
                // An SPSS print or write format with a type but no width, or a width but no type,
                // is recorded as blocking. The check runs for companions too, since it comes
                // before they are skipped.
                if (hint is not null && IsIncompleteFormat(hint.SpssPrintType, hint.SpssPrintWidth) | IsIncompleteFormat(hint.SpssWriteType, hint.SpssWriteWidth))
                    diagnostics.Add(new("SpssFormatIncomplete",
                        $"The SPSS format of '{column.Name}' needs both a type and a width.", true, column.Index));
                // The stream numbers the primaries alone; a companion travels with its primary.
                if (companionPrimaries.ContainsKey(column.Index)) continue;
                // described.Count is the next ordinal among primaries, so descriptions are
                // numbered 0, 1, 2 with no gaps for skipped companions.
                described.Add(DataFrameColumnDescription.Create(described.Count, field.Name, field.DataType,
                    Label(column.Label, settings.Language), hint?.StringWidth, hint?.Format, hint?.FormatWidth,
                    hint?.FormatDecimals, hint?.Informat));
            }
            // Dataset label follows the same language choice as column labels: the chosen language
            // first, else any label.
            var metadata = DataFrameDescription.Create(settings.DatasetName, Label(frame.Label, settings.Language),
                stream.RowCount, described);
            // Builds the writer input with row progress reported through the shared contract.
            input = await WriterInputPreparation.PrepareAsync(metadata, stream, resources,
                    new ProgressAdapter<WriterPreparationProgress>(progress,
                        static value => (value.Phase.ToString(), value.CompletedRows, value.TotalRows)),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // The session is created before the target planning so that an unexpected failure below
        // can release the input it now owns.
        var session = new SasquatchExportSession(parquetPath, settings, input, primaryIndexes, companionPrimaries);
        try
        {
            // Native source metadata with no counterpart in any target blocks writing only when
            // StrictMetadata is set; otherwise it is a warning.
            if (evidence is { } provenance && HasUnmappedMetadata(provenance))
                diagnostics.Add(new("SourceMetadataNotExported",
                    "Some metadata of the source file has no place in the target and is left out.",
                    settings.StrictMetadata));
            // Stays null for Feather, CSV and Excel, which produce no missing-value conversion.
            MissingValueConversionReport? conversion = null;
            var planning = new ProgressAdapter<WriterPreparationProgress>(progress,
                static value => (value.Phase.ToString(), value.CompletedRows, value.TotalRows));
            // CSV and Excel have no case here and get no plan; they are configured only when
            // WriteAsync runs.
            switch (settings.Target)
            {
                case DatasetExportTarget.Sas7bdat:
                    // SAS accepts None, RDC or RLE, and Default means RLE; any other choice throws
                    // ArgumentException, which the catch below turns into a blocking report.
                    session.native = await Sas7bdatWriter.PrepareAsync(input, new SasWriterOptions
                    {
                        Resources = resources,
                        Compression = settings.Compression switch
                        {
                            DatasetExportCompression.None => SasCompressionKind.None,
                            DatasetExportCompression.Rdc => SasCompressionKind.Rdc,
                            DatasetExportCompression.Default or DatasetExportCompression.Rle => SasCompressionKind.Rle,
                            _ => throw new ArgumentException("Choose RLE, RDC or no compression for SAS.")
                        },
                        Encoding = TargetEncoding(settings.EncodingName),
                        Definition = session.SasDefinition(frame, columns, settings),
                        Overwrite = settings.Overwrite
                    }, planning, cancellationToken).ConfigureAwait(false);
                    // The conversion report tells how missing-value codes will be carried into the
                    // target and whether that is possible.
                    conversion = session.native.Conversion;
                    break;
                case DatasetExportTarget.Sav:
                case DatasetExportTarget.Zsav:
                    // ZSAV always uses zlib; SAV uses no compression only when None is chosen and
                    // bytecode compression for every other choice.
                    session.native = await SpssWriter.PrepareAsync(input, new SpssWriterOptions
                    {
                        Resources = resources,
                        Format = settings.Target == DatasetExportTarget.Zsav ? SpssFileFormat.Zsav : SpssFileFormat.Sav,
                        Compression = settings.Target == DatasetExportTarget.Zsav ? SpssCompression.Zlib
                            : settings.Compression == DatasetExportCompression.None ? SpssCompression.None
                            : SpssCompression.Bytecode,
                        TextEncoding = TargetEncoding(settings.EncodingName),
                        Definition = session.SpssDefinition(frame, columns, settings, evidence)
                    }, planning, cancellationToken).ConfigureAwait(false);
                    conversion = session.native.Conversion;
                    break;
                case DatasetExportTarget.Stata118:
                case DatasetExportTarget.Stata119:
                    // The Stata definition may add blocking diagnostics for storage types it
                    // cannot parse.
                    session.native = await StataWriter.PrepareAsync(input, new StataWriterOptions
                    {
                        Resources = resources,
                        Release = settings.Target == DatasetExportTarget.Stata119
                            ? StataWriteRelease.Release119
                            : StataWriteRelease.Release118,
                        Definition = session.StataDefinition(frame, columns, settings, evidence, diagnostics)
                    }, planning, cancellationToken).ConfigureAwait(false);
                    conversion = session.native.Conversion;
                    break;
                case DatasetExportTarget.Xport5:
                case DatasetExportTarget.Xport8:
                    // XPORT plans carry their own diagnostics and a validation error alongside the
                    // conversion report.
                    session.xport = await SasXportWriter.PrepareAsync(input, new SasXportWriterOptions
                    {
                        Resources = resources,
                        Version = settings.Target == DatasetExportTarget.Xport5
                            ? SasXportVersion.Version5
                            : SasXportVersion.Version8
                    }, planning, cancellationToken).ConfigureAwait(false);
                    // XPORT diagnostics name a column by ordinal among primaries; Map turns that
                    // back into a document index.
                    diagnostics.AddRange(session.xport.Diagnostics.Select(session.Map));
                    if (session.xport.ValidationError is { } error)
                        diagnostics.Add(new("XportValidationFailed", error, true));
                    conversion = session.xport.Conversion;
                    break;
                case DatasetExportTarget.Feather:
                    // Built only to check the compression choice now: a choice Feather cannot use
                    // throws ArgumentException here and is reported instead of failing at write
                    // time.
                    session.FeatherOptions();
                    break;
            }
            // Each assignment records one missing-value code mapping as text, for display in the
            // report.
            var assignments = new List<DatasetMissingCodeAssignment>();
            if (conversion is not null)
            {
                // Every conversion issue is blocking when the conversion cannot be written and a
                // warning otherwise; a negative field index means the issue has no column.
                foreach (var issue in conversion.Issues)
                    diagnostics.Add(new(issue.Code, issue.Message, !conversion.CanWrite,
                        issue.PrimaryFieldIndex >= 0 ? issue.PrimaryFieldIndex : null));
                // One assignment per mapping of each converted primary column, keeping source and
                // destination kind and value as strings.
                foreach (var column in conversion.Columns)
                    foreach (var mapping in column.Mappings)
                        assignments.Add(new(column.PrimaryFieldIndex,
                            mapping.Source.Kind.ToString(), mapping.Source.ToString(),
                            mapping.Destination.Kind.ToString(), mapping.Destination.ToString()));
            }
            // Writing is allowed only when no diagnostic is blocking; duplicates, as judged by the
            // diagnostic type's equality, are dropped from the list.
            session.Report = new DatasetExportReport(diagnostics.All(item => !item.Blocking),
                diagnostics.Distinct().ToArray(), assignments);
            return session;
        }
        catch (Exception error) when (error is InvalidDataException or NotSupportedException or ArgumentException
                                          or MissingValueConversionException)
        {
            // A target that cannot hold this document is reported, not thrown: the session stays
            // open so the caller can show why.
            diagnostics.Add(new("TargetCannotWrite", error.Message, true));
            // CanWrite is false here, so WriteAsync refuses this session and plans left unset are
            // never read.
            session.Report = new DatasetExportReport(false, diagnostics.Distinct().ToArray(), []);
            return session;
        }
        catch
        {
            // Any other failure releases the prepared input before the exception leaves, since the
            // caller never receives the session.
            session.Dispose();
            throw;
        }
    }
    /// <summary>The target's text encoding: strict UTF-8 unless the settings name another.</summary>
    private static Encoding TargetEncoding(string? name) =>
        name is null ? new UTF8Encoding(false, true) : CsvEncoding(name);
    /// <summary>The labels and value labels of the primary columns, keyed by their number among the primaries.</summary>
    private SasWriteDefinition SasDefinition(DataFrameEntity frame, DataColumn[] columns, DatasetExportSettings settings)
    {
        // Definitions are keyed by ordinal among primaries, matching how the writer input numbers
        // its fields.
        var definitions = new Dictionary<int, SasWriteColumnDefinition>();
        // Inverts the companion map to primary to companion; ToDictionary throws ArgumentException
        // if one primary owns two companions, which PrepareAsync reports as a blocking diagnostic.
        var byPrimary = companionPrimaries.ToDictionary(item => item.Value, item => item.Key);
        for (var ordinal = 0; ordinal < primaryIndexes.Length; ordinal++)
        {
            // primaryIndexes holds document indexes, used here as positions in the Index-ordered
            // array.
            var column = columns[primaryIndexes[ordinal]];
            settings.Columns.TryGetValue(column.Index, out var hint);
            // ExportLabels is given no mapping, so labels that carry a missing-value code are left
            // out of the catalog.
            var labels = ExportLabels(ExportedLabelSet(frame, column, byPrimary), null).ToArray();
            var text = column.DataType == DataType.String;
            // A catalog format is written only when the column has labels and IncludeSasCatalog is
            // set. Its name is the sanitized column name plus F; a character column gets a leading
            // $ and one fewer character of room, 30 instead of 31. Character labels use the
            // notation text; numeric ones use Number, which converts temporal notations to the SAS
            // scale for the column's format.
            definitions[ordinal] = new SasWriteColumnDefinition
            {
                Label = Label(column.Label, settings.Language),
                StringWidth = hint?.StringWidth,
                Format = hint?.Format,
                FormatWidth = hint?.FormatWidth,
                FormatDecimals = hint?.FormatDecimals,
                Informat = hint?.Informat,
                ValueLabels = labels.Length == 0 || !settings.IncludeSasCatalog ? null : new SasCatalogWriteFormat
                {
                    Name = (text ? "$" : "") + SasNames.Sanitize(column.Name, 31 - (text ? 1 : 0)) + "F",
                    IsCharacter = text,
                    Labels = [.. labels.Select(value => new SasCatalogWriteLabel(
                        text ? SasCatalogWriteValue.Character(value.Notation ?? "")
                             : SasCatalogWriteValue.Numeric(Number(value, settings.Target, hint?.Format)),
                        Label(value.Label, settings.Language) ?? ""))]
                }
            };
        }
        // Dataset name and label come from the settings and the frame.
        return new SasWriteDefinition
        {
            Name = settings.DatasetName,
            Label = Label(frame.Label, settings.Language),
            Columns = definitions
        };
    }
    /// <summary>
    /// Builds SPSS column definitions in primary order, so list position equals the writer's field
    /// ordinal.
    /// </summary>
    private SpssWriteDefinition SpssDefinition(DataFrameEntity frame, DataColumn[] columns,
        DatasetExportSettings settings, JsonElement? evidence)
    {
        var byPrimary = companionPrimaries.ToDictionary(item => item.Value, item => item.Key);
        var definitions = new List<SpssWriteColumn>(primaryIndexes.Length);
        foreach (var index in primaryIndexes)
        {
            var column = columns[index];
            settings.Columns.TryGetValue(column.Index, out var hint);
            var text = column.DataType == DataType.String;
            // Print and write formats throw when only part is given; missing values come from the
            // source provenance by original column index. Measure maps Nominal to 1, Ordinal to 2,
            // any other level to 3, and leaves it null when unknown.
            definitions.Add(new SpssWriteColumn
            {
                StringWidth = hint?.StringWidth,
                PrintFormat = SpssFormat(hint?.SpssPrintType, hint?.SpssPrintWidth, hint?.SpssPrintDecimals),
                WriteFormat = SpssFormat(hint?.SpssWriteType, hint?.SpssWriteWidth, hint?.SpssWriteDecimals),
                MissingValues = ReadSpssMissing(evidence, column.OriginalIndex),
                ValueLabels = [.. ExportLabels(ExportedLabelSet(frame, column, byPrimary), null)
                    .Select(value => new SpssValueLabel(
                        text ? SpssValue.FromString(value.Notation ?? "")
                             : SpssValue.FromNumber(Number(value, settings.Target, hint?.Format)),
                        Label(value.Label, settings.Language) ?? "",
                        ReadOnlyMemory<byte>.Empty))],
                Measure = column.LevelOfMeasurement switch
                {
                    Renbetra.Catalog.Domain.LevelOfMeasurement.Nominal => 1,
                    Renbetra.Catalog.Domain.LevelOfMeasurement.Ordinal => 2,
                    null => null,
                    _ => 3
                }
            });
        }
        return new SpssWriteDefinition { Columns = definitions };
    }
    /// <summary>
    /// Builds Stata columns and value-label tables in primary order; storage-type problems are
    /// added to the shared diagnostics list.
    /// </summary>
    private StataWriteDefinition StataDefinition(DataFrameEntity frame, DataColumn[] columns,
        DatasetExportSettings settings, JsonElement? evidence, List<DatasetExportDiagnostic> diagnostics)
    {
        var byPrimary = companionPrimaries.ToDictionary(item => item.Value, item => item.Key);
        var definitions = new List<StataWriteColumn>(primaryIndexes.Length);
        var tables = new List<StataValueLabelTable>();
        foreach (var index in primaryIndexes)
        {
            var column = columns[index];
            settings.Columns.TryGetValue(column.Index, out var hint);
            string? tableName = null;
            // String columns never get a label table here; numeric labels drop those with
            // missing-value codes as in the other definitions.
            var labels = column.DataType == DataType.String ? []
                : ExportLabels(ExportedLabelSet(frame, column, byPrimary), null).ToArray();
            if (labels.Length > 0)
            {
                // The table takes the column's name. Each code is cast with checked, so a label
                // value beyond the int range throws OverflowException, which PrepareAsync does not
                // turn into a report: it releases the session and rethrows.
                tableName = column.Name;
                tables.Add(StataValueLabelTable.Create(tableName, labels.Select(value => new StataValueLabel(
                    checked((int)Number(value, settings.Target, hint?.Format)),
                    Label(value.Label, settings.Language) ?? ""))));
            }
            // An absent storage hint is passed as an empty string, which ParseStataStorage turns
            // into null so the writer chooses the type.
            definitions.Add(new StataWriteColumn
            {
                StorageType = ParseStataStorage(hint?.StataStorageType ?? "", column, diagnostics, true),
                StringWidth = hint?.StringWidth,
                Format = hint?.Format,
                ValueLabelName = tableName
            });
        }
        // The file timestamp is kept from a Stata source when the provenance holds one.
        return new StataWriteDefinition
        {
            Columns = definitions,
            ValueLabels = tables,
            Timestamp = ReadStataTimestamp(evidence)
        };
    }
    /// <summary>
    /// Writes the selected representation using the configured overwrite setting.
    /// </summary>
    public Task<DatasetExportResult> WriteAsync(
        string path,
        IProgress<DatasetProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Uses the overwrite choice from the settings for staged targets.
        return WriteAsync(path, settings.Overwrite, progress, cancellationToken);
    }
    /// <summary>
    /// Atomically publishes a complete target representation.
    /// </summary>
    public async Task<DatasetExportResult> WriteAsync(
        string path,
        bool overwriteSingleFile,
        IProgress<DatasetProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Every write needs the prepared input, so a disposed session cannot write.
        ObjectDisposedException.ThrowIf(disposed, this);
        // Sessions whose preparation found a blocking problem, including one reported from an
        // exception, stop here.
        if (!Report.CanWrite)
            throw new InvalidOperationException(
                "Resolve the export validation errors before writing.");
        var fullPath = Path.GetFullPath(path);
        // Refuses a target equal to the source, and for SAS7BDAT also a target whose .sas7bcat
        // catalog path would be the source. && binds tighter than ||, so the catalog test applies
        // only to SAS7BDAT.
        if (string.Equals(fullPath, sourcePath, StringComparison.OrdinalIgnoreCase)
            || settings.Target == DatasetExportTarget.Sas7bdat
            && string.Equals(
                Path.GetFullPath(Path.ChangeExtension(path, ".sas7bcat")),
                sourcePath,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Export cannot replace the open Parquet document.");
        // The requested path is always listed; a SAS catalog is added when the writer produces
        // one.
        var files = new List<string> { path };
        // Starts from the preparation findings so the result carries both those and any found
        // while writing.
        var diagnostics = new List<DatasetExportDiagnostic>(Report.Diagnostics);
        // SAS7BDAT is written directly by its writer, which got its overwrite choice from the
        // settings during preparation, so overwriteSingleFile applies only to the staged targets
        // below.
        if (settings.Target == DatasetExportTarget.Sas7bdat)
        {
            // native is set here because a preparation that failed to build it leaves CanWrite
            // false and stops the method above.
            var result = await Sas7bdatWriter.WriteAsync(
                    path,
                    input,
                    native!,
                    new ProgressAdapter<SasWriterProgress>(
                        progress,
                        value => (value.Phase.ToString(),
                            value.RowsCompleted,
                            input.RowCount)),
                    cancellationToken)
                .ConfigureAwait(false);
            diagnostics.AddRange(result.Diagnostics.Select(Map));
            // The catalog path comes from the writer, not from this session.
            if (result.CatalogPath is not null) files.Add(result.CatalogPath);
        }
        else
        {
            // Every other target writes to the staged working file, which becomes the requested
            // path only on Commit.
            using var staged = new StagedOutputFile(path, overwriteSingleFile);
            switch (settings.Target)
            {
                case DatasetExportTarget.Sav:
                case DatasetExportTarget.Zsav:
                    var spss = await SpssWriter.WriteAsync(
                            staged.WorkingFileName,
                            input,
                            native!,
                            new ProgressAdapter<SpssProgress>(
                                progress,
                                value => (value.Phase.ToString(),
                                    value.RowsProcessed,
                                    input.RowCount)),
                            cancellationToken)
                        .ConfigureAwait(false);
                    diagnostics.AddRange(spss.Diagnostics.Select(Map));
                    break;
                case DatasetExportTarget.Stata118:
                case DatasetExportTarget.Stata119:
                    var stata = await StataWriter.WriteAsync(
                            staged.WorkingFileName,
                            input,
                            native!,
                            new ProgressAdapter<StataProgress>(
                                progress,
                                static value => (value.Phase.ToString(),
                                    value.Completed,
                                    value.Total)),
                            cancellationToken)
                        .ConfigureAwait(false);
                    diagnostics.AddRange(stata.Diagnostics.Select(Map));
                    break;
                case DatasetExportTarget.Xport5:
                case DatasetExportTarget.Xport8:
                    await SasXportWriter.WriteAsync(
                            staged.WorkingFileName,
                            input,
                            xport!,
                            new ProgressAdapter<SasXportProgress>(
                                progress,
                                value => (value.Phase.ToString(),
                                    value.RowsProcessed,
                                    input.RowCount)),
                            cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case DatasetExportTarget.Feather:
                    await FeatherWriter.WriteAsync(
                            staged.WorkingFileName,
                            input,
                            FeatherOptions(),
                            new ProgressAdapter<InterchangeProgress>(
                                progress,
                                static value => ("Writing Feather",
                                    value.CompletedRows,
                                    value.TotalRows)),
                            cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case DatasetExportTarget.Csv:
                    await CsvWriter.WriteAsync(
                            staged.WorkingFileName,
                            input,
                            CsvOptions(),
                            new ProgressAdapter<InterchangeProgress>(
                                progress,
                                static value => ("Writing CSV",
                                    value.CompletedRows,
                                    value.TotalRows)),
                            cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case DatasetExportTarget.Excel:
                    await ExcelWriter.WriteAsync(
                            staged.WorkingFileName,
                            input,
                            ExcelOptions(),
                            new ProgressAdapter<InterchangeProgress>(
                                progress,
                                static value => ("Writing workbook",
                                    value.CompletedRows,
                                    value.TotalRows)),
                            cancellationToken)
                        .ConfigureAwait(false);
                    break;
            }
            // A cancellation that arrives after the writer returns still stops the method before
            // the file is published.
            cancellationToken.ThrowIfCancellationRequested();
            // Commit is the last step, so a writer failure never replaces the file at the
            // requested path.
            staged.Commit();
        }
        // Sizes are read after publishing, from the final paths.
        var fileInfos = files.Select(file => new DatasetExportFile(file, new FileInfo(file).Length)).ToArray();
        return new DatasetExportResult(
            input.RowCount,
            fileInfos,
            Report with { Diagnostics = diagnostics.Distinct().ToArray() });
    }
    /// <summary>
    /// Write-only stream that discards everything written to it.
    /// </summary>
    private sealed class ValidationSink : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override void Flush()
        {
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// Adapts native writer progress to the shared export contract.
    /// </summary>
    private sealed class ProgressAdapter<T>(
        IProgress<DatasetProgress>? progress,
        Func<T, (string Label,
            long Completed,
            long Total)> convert)
        : IProgress<T>
    {
        /// <summary>
        /// Every report is mapped to the Writing phase, including those sent during preparation;
        /// the converter supplies the label and the counts.
        /// </summary>
        public void Report(T value)
        {
            if (progress is null)
                return;
            var (label, completed, total) = convert(value);
            progress.Report(new DatasetProgress
            {
                Phase = DatasetProgressPhase.Writing,
                Label = label,
                Completed = completed,
                Total = total
            });
        }
    }
    /// <summary>
    /// Maps the export compression to Feather's; Default and any other choice throw
    /// ArgumentException.
    /// </summary>
    private FeatherWriterOptions FeatherOptions()
    {
        return new FeatherWriterOptions
        {
            Compression = settings.Compression switch
            {
                DatasetExportCompression.Lz4Frame => FeatherCompression.Lz4Frame,
                DatasetExportCompression.Zstandard => FeatherCompression.Zstandard,
                DatasetExportCompression.None => FeatherCompression.Uncompressed,
                _ => throw new ArgumentException(
                    "Choose LZ4 Frame, Zstandard or Uncompressed for Feather.")
            }
        };
    }
    private CsvWriterOptions CsvOptions()
    {
        // MaximumOutputBytes is the temporary budget minus what the prepared input already uses: a
        // budget of 1000 with 300 used leaves 700. checked throws OverflowException when the
        // subtraction overflows.
        return new CsvWriterOptions
        {
            Encoding = CsvEncoding(settings.EncodingName),
            EmitByteOrderMark = settings.CsvBom,
            Delimiter = settings.CsvDelimiter,
            IncludeHeader = settings.IncludeHeaders,
            NewLine = settings.CsvNewLine,
            NullRepresentation = settings.CsvNull,
            IncludeMissingCompanions = settings.IncludeCompanions,
            MaximumOutputBytes = checked(settings.MaximumTemporaryBytes - input.TemporaryBytes)
        };
    }
    /// <summary>
    /// Overflowing rows either split into further named worksheets or fail; precision loss is
    /// either rejected or rounded. The output limit is worked out as for CSV.
    /// </summary>
    private ExcelWriterOptions ExcelOptions()
    {
        return new ExcelWriterOptions
        {
            WorksheetName = settings.WorksheetName,
            IncludeHeader = settings.IncludeHeaders,
            RowOverflow = settings.SplitWorksheets
                ? ExcelRowOverflowPolicy.SplitNamedSheets
                : ExcelRowOverflowPolicy.Error,
            Precision = settings.RejectExcelPrecisionLoss
                ? ExcelPrecisionPolicy.Reject
                : ExcelPrecisionPolicy.Round,
            ShadeMissingCells = settings.ShadeMissingCells,
            IncludeMissingCompanions = settings.IncludeCompanions,
            MaximumOutputBytes = checked(settings.MaximumTemporaryBytes - input.TemporaryBytes)
        };
    }
    /// <summary>
    /// SAS and SPSS diagnostics keep their occurrence count and name no column.
    /// </summary>
    private DatasetExportDiagnostic Map(SasWriteDiagnostic diagnostic)
    {
        return new DatasetExportDiagnostic(diagnostic.Code, diagnostic.Message, Count: diagnostic.Occurrences);
    }
    private DatasetExportDiagnostic Map(SpssDiagnostic diagnostic)
    {
        return new DatasetExportDiagnostic(diagnostic.Code, diagnostic.Message, Count: diagnostic.Occurrences);
    }
    /// <summary>
    /// Stata diagnostics name a column by ordinal among primaries, which DocumentColumn maps to a
    /// document index.
    /// </summary>
    private DatasetExportDiagnostic Map(StataDiagnostic diagnostic)
    {
        return new DatasetExportDiagnostic(
            diagnostic.Code,
            diagnostic.Message,
            Column: DocumentColumn(diagnostic.Column));
    }
    private DatasetExportDiagnostic Map(SasXportDiagnostic diagnostic)
    {
        return new DatasetExportDiagnostic(
            diagnostic.Code,
            diagnostic.Message,
            Column: DocumentColumn(diagnostic.ColumnIndex));
    }
    private static DatasetExportDiagnostic Map(InterchangeDiagnostic diagnostic)
    {
        return new DatasetExportDiagnostic(
            diagnostic.Code,
            diagnostic.Message,
            Column: diagnostic.ColumnIndex,
            Count: diagnostic.Count);
    }
    private int? DocumentColumn(int? ordinal)
    {
        // Turns a writer ordinal into a document index: with primaryIndexes [0, 2], ordinal 1
        // gives 2, while null, negative or out-of-range ordinals such as 5 give null.
        return ordinal is >= 0 and < int.MaxValue && ordinal.Value < primaryIndexes.Length
            ? primaryIndexes[ordinal.Value]
            : null;
    }
    private static int? ExcelColumn(string message)
    {
        if (!message.StartsWith("Column ", StringComparison.Ordinal))
            return null;
        var end = message.IndexOf(' ', "Column ".Length);
        return end > "Column ".Length
               && int.TryParse(
                   message.AsSpan("Column ".Length, end - "Column ".Length),
                   out var value)
            ? value
            : null;
    }
    /// <summary>
    /// True when exactly one of type and width is set: type 5 with no width is incomplete; neither
    /// set, or both, is not.
    /// </summary>
    private static bool IsIncompleteFormat(int? type, int? width) => type.HasValue != width.HasValue;
    private static StataStorageType? ParseStataStorage(
        string value,
        DataColumn column,
        List<DatasetExportDiagnostic> diagnostics,
        bool report)
    {
        // Empty or blank input means no override.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Parsing ignores case, so "double" and "Double" both match.
        if (Enum.TryParse<StataStorageType>(value, true, out var type))
            return type;
        // An unknown name is reported as blocking for this column and treated as no override.
        if (report)
            diagnostics.Add(new(
                "StataStorageTypeUnknown",
                $"'{value}' is not a Stata storage type; use Byte, Int, Long, Float, Double, String or StrL.",
                true,
                column.Index));
        return null;
    }
    private static Encoding CsvEncoding(string name)
    {
        try
        {
            // A null name means UTF-8.
            return Encoding.GetEncoding(name ?? "utf-8");
        }
        catch (ArgumentException)
        {
            // A name .NET does not recognise falls back to UTF-8 rather than failing.
            return Encoding.UTF8;
        }
    }
    internal static string? Label(
        Dictionary<string, string>? labels,
        string? language)
    {
        // Picks the label for the language, using the empty key when no language is given, else
        // the first value the dictionary yields; null when there is no dictionary or it is empty.
        return labels?.GetValueOrDefault(language ?? "")
               ?? labels?.Values.FirstOrDefault();
    }
    private static ValueLabels? ExportedLabelSet(
        DataFrameEntity metadata,
        DataColumn column,
        IReadOnlyDictionary<int, int> companions)
    {
        // Finds the column's own label set by identifier; null when it has none.
        var own = metadata.ValueLabels.FirstOrDefault(item => item.Uuid == column.ValueLabelsIdentifier);
        // For a primary with a companion, takes the companion's label-set identifier.
        var companionSet = companions.TryGetValue(column.Index, out var companionIndex)
            ? metadata.Columns.FirstOrDefault(item => item.Index == companionIndex)?.ValueLabelsIdentifier
            : null;
        // From the companion's set, keeps only labels that carry a missing-value code and whose
        // notation the primary's own set does not already label.
        var labels = companionSet is null
            ? []
            : metadata.ValueLabels.FirstOrDefault(item => item.Uuid == companionSet)?.Values
                  .Where(value => MissingLabelCode(value) is not null
                                  && own?.Values.Any(label => label.Notation == value.Notation) != true)
                  .ToList()
              ?? [];
        // With nothing to add, the primary's own set is returned as is, possibly null.
        if (labels.Count == 0)
            return own;
        // Otherwise a new set holds the own labels followed by the companion's, taking its type
        // and name from the own set or, lacking one, from the column.
        var result = new ValueLabels(own?.NotationType ?? column.DataType)
        {
            Name = own?.Name ?? column.Name
        };
        result.Values.AddRange(own?.Values ?? []);
        result.Values.AddRange(labels);
        return result;
    }
    private static IEnumerable<ValueLabel> ExportLabels(
        ValueLabels? labels,
        MissingValueConversionReport? mapping)
    {
        // With no mapping, labels that carry a missing-value code are dropped; a null set gives no
        // labels.
        return labels?.Values.Where(value => mapping is not null || MissingLabelCode(value) is null)
               ?? [];
    }
    private static MissingValueCode? MissingLabelCode(ValueLabel label)
    {
        // The code is stored as JSON text in an extension property of the label; without it the
        // label has no missing-value code.
        var text = label.ExtensionProperties.OfType<PropertyString>()
            .FirstOrDefault(item => item.Uri == "https://datadocumentation.org/ns/datadoc#sasquatchMissingLabelCodeV1")
            ?.Value;
        if (text is null)
            return null;
        // The document is only read inside this method, so it can be disposed at the end.
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // A notation that differs from the recorded one means the stored code no longer describes
        // this label, so it is ignored.
        if (root.GetProperty("OriginalNotation").GetString() != label.Notation)
            return null;
        // Bits is read as hexadecimal for every kind, including String and Binary, so the property
        // must be present in each case.
        var bits = ulong.Parse(
            root.GetProperty("Bits").GetString()!,
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture);
        // Integer and float kinds keep only the low bits of their width: Bits FF as Int8 gives -1.
        // An unknown kind throws InvalidDataException.
        return root.GetProperty("Kind").GetString() switch
        {
            "Int8" => MissingValueCode.FromInt8(unchecked((sbyte)bits)),
            "Int16" => MissingValueCode.FromInt16(unchecked((short)bits)),
            "Int32" => MissingValueCode.FromInt32(unchecked((int)bits)),
            "Float32" => MissingValueCode.FromFloat32Bits(unchecked((uint)bits)),
            "Float64" => MissingValueCode.FromFloat64Bits(bits),
            "String" => MissingValueCode.FromString(root.GetProperty("Text").GetString()!),
            "Binary" => MissingValueCode.FromBytes(Convert.FromBase64String(
                root.GetProperty("Raw").GetString()!)),
            _ => throw new InvalidDataException("Unsupported missing-label code in source provenance.")
        };
    }
    private static MissingValueCode MappedLabel(
        MissingValueConversionReport report,
        int column,
        MissingValueCode source)
    {
        var mapping = report.Columns.Single(item => item.PrimaryFieldIndex == column);
        if (mapping.KeepSeparate)
            throw new NotSupportedException(
                "Missing value labels on a retained companion require an explicit target label definition.");
        return mapping.Mappings.Single(item => item.Source.Equals(source)).Destination;
    }
    private static SpssValue SpssLabelValue(MissingValueCode code)
    {
        return code.Kind switch
        {
            MissingValueCodeKind.String => SpssValue.FromString(code.Text!),
            MissingValueCodeKind.Binary => SpssValue.FromBytes(code.Bytes.Span),
            MissingValueCodeKind.Float64 => SpssValue.FromNumber(
                BitConverter.UInt64BitsToDouble(code.Bits)),
            _ => throw new InvalidDataException(
                "SPSS labels require native text or Float64 codes.")
        };
    }
    private static int StataLabelCode(MissingValueCode code)
    {
        var type = code.Kind switch
        {
            MissingValueCodeKind.Int8 => StataStorageType.Byte,
            MissingValueCodeKind.Int16 => StataStorageType.Int,
            MissingValueCodeKind.Int32 => StataStorageType.Long,
            MissingValueCodeKind.Float32 => StataStorageType.Float,
            MissingValueCodeKind.Float64 => StataStorageType.Double,
            _ => throw new InvalidDataException(
                "Stata labels require native numeric codes.")
        };
        var missing = StataMissingValue.Classify(118, type, code.Bits);
        return missing.Kind is not StataMissingKind.System and not StataMissingKind.Generic
            ? throw new NotSupportedException(
                "The target cannot label a noncanonical missing value.")
            : checked((int)StataMissingValue.SystemBits(118, StataStorageType.Long)
              + (missing.Tag is { } tag ? tag - 'a' + 1 : 0));
    }
    private static double Number(
        ValueLabel value,
        DatasetExportTarget target,
        string? format)
    {
        // A label without a notation cannot be converted and throws.
        var notation = value.Notation ??
                       throw new InvalidDataException("A value label has no code.");
        // Temporal notations become microseconds from the Unix epoch. A DateTime of
        // 1970-01-02T00:00:00 is 864000000000 ticks, so 86400000000; a DateOnly of 1970-01-03 is 2
        // days times 86400000000; a TimeSpan of 01:00:00 is 3600000000.
        var temporal = value.NotationType switch
        {
            DataType.DateTime => new TemporalMetadataValue(
                Microseconds(DateTime.Parse(
                        notation,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind).Ticks
                    - DateTime.UnixEpoch.Ticks),
                false,
                false,
                false),
            DataType.DateOnly => new TemporalMetadataValue(
                (DateOnly.Parse(notation, CultureInfo.InvariantCulture).DayNumber
                 - DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber) * 86400000000L,
                false,
                true,
                false),
            DataType.TimeSpan => new TemporalMetadataValue(
                Microseconds(TimeSpan.Parse(notation, CultureInfo.InvariantCulture).Ticks),
                true,
                false,
                false),
            _ => (TemporalMetadataValue?)null
        };
        // Temporal values are rescaled for SAS, SPSS or Stata, using the column format where the
        // target needs it; other targets throw. Anything else is parsed as an invariant-culture
        // number, so "2.5" gives 2.5.
        return temporal is { } parsed
            ? target switch
            {
                DatasetExportTarget.Sas7bdat => parsed.ToSas(format),
                DatasetExportTarget.Sav or DatasetExportTarget.Zsav =>
                    parsed.ToSpss(),
                DatasetExportTarget.Stata118 or DatasetExportTarget.Stata119 =>
                    parsed.ToStata(format),
                _ => throw new NotSupportedException(
                    "The target does not store temporal label tables.")
            }
            : double.Parse(notation, CultureInfo.InvariantCulture);
    }
    private static long Microseconds(long ticks)
    {
        // One tick is 100 nanoseconds, so ten ticks make a microsecond: 20 ticks give 2, while 15
        // ticks throw.
        if (ticks % 10 != 0)
            throw new InvalidDataException(
                "A temporal value label has finer than microsecond precision.");
        return ticks / 10;
    }
    private static JsonElement? ReadProvenance(DataFrameEntity frame)
    {
        var text = frame.ExtensionProperties.OfType<PropertyString>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#sasquatchProvenanceV1")
            ?.Value;
        if (text is null)
            return null;
        // Clone keeps the root usable after the document is disposed.
        using var document = JsonDocument.Parse(text);
        // Only version 1 provenance is used; any other version is treated as absent.
        return document.RootElement.GetProperty("Version").GetInt32() == 1
            ? document.RootElement.Clone()
            : null;
    }
    private static DateTime? ReadStataTimestamp(JsonElement? evidence)
    {
        // Returns the timestamp only when the provenance has a Stata object holding a parseable
        // date string.
        if (evidence is { } value
            && value.TryGetProperty("Stata", out var native)
            && native.ValueKind == JsonValueKind.Object
            && native.TryGetProperty("Timestamp", out var timestamp)
            && timestamp.ValueKind == JsonValueKind.String
            && timestamp.TryGetDateTime(out var date))
            return date;
        return null;
    }
    private static SpssFormat? SpssFormat(int? type, int? width, int? decimals)
    {
        // All three parts unset means no override.
        if (type is null && width is null && decimals is null)
            return null;
        // Decimals default to 0: type 5 and width 8 give (5, 8, 0); a type or width alone throws
        // ArgumentException.
        return type is null || width is null
            ? throw new ArgumentException(
                "SPSS format overrides require both type and width.")
            : new SpssFormat(type.Value, width.Value, decimals ?? 0);
    }
    private static void ApplyCompatibleFormats(
        DatasetExportSettings settings,
        DataColumn[] columns,
        JsonElement? evidence)
    {
        // Without provenance there are no source formats to reuse.
        if (evidence is not { } value)
            return;
        string? format = value.GetProperty("Format").GetString();
        // Source formats are copied only into a target of the same family; Feather accepts any
        // source, and CSV and Excel none.
        var expected = settings.Target switch
        {
            DatasetExportTarget.Sas7bdat or DatasetExportTarget.Xport5 or DatasetExportTarget.Xport8 =>
                format is "Sas7bdat" or "SasXport",
            DatasetExportTarget.Sav or DatasetExportTarget.Zsav =>
                format is "SpssSav" or "SpssZsav" or "SpssPor",
            DatasetExportTarget.Stata118 or DatasetExportTarget.Stata119 => format == "StataDta",
            DatasetExportTarget.Feather => true,
            _ => false
        };
        if (!expected ||
            !value.TryGetProperty("Columns", out var columnEvidence) ||
            columnEvidence.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // Provenance columns are keyed by SourceIndex; two entries with the same index make
        // ToDictionary throw.
        var byIndex = columnEvidence.EnumerateArray().ToDictionary(
            item => item.GetProperty("SourceIndex").GetInt32());
        foreach (var column in columns)
        {
            // Columns are matched by their index in the source file, not their place in the
            // document.
            if (!byIndex.TryGetValue(column.OriginalIndex, out var item))
                continue;
            // A column with no settings entry gets one, so the hints below have somewhere to go.
            if (!settings.Columns.TryGetValue(column.Index, out var hint))
                settings.Columns.Add(
                    column.Index,
                    hint = new DatasetExportColumn());
            // ??= copies a source value only where the caller left the hint unset, so explicit
            // settings always win.
            hint.Format ??= item.GetProperty("Format").GetString();
            hint.FormatWidth ??= OptionalInt(item, "FormatWidth");
            hint.FormatDecimals ??= OptionalInt(item, "FormatDecimals");
            // Informats are copied only for Feather.
            if (settings.Target == DatasetExportTarget.Feather)
                hint.Informat ??= item.TryGetProperty("Informat", out var informat)
                    ? informat.GetString()
                    : null;
            // SPSS print and write formats are copied part by part; both Print and Write must be
            // present when SpssFormats is an object.
            if (item.TryGetProperty("SpssFormats", out var spss)
                && spss.ValueKind == JsonValueKind.Object)
            {
                var print = spss.GetProperty("Print");
                var write = spss.GetProperty("Write");
                hint.SpssPrintType ??= OptionalInt(print, "Type");
                hint.SpssPrintWidth ??= OptionalInt(print, "Width");
                hint.SpssPrintDecimals ??= OptionalInt(print, "Decimals");
                hint.SpssWriteType ??= OptionalInt(write, "Type");
                hint.SpssWriteWidth ??= OptionalInt(write, "Width");
                hint.SpssWriteDecimals ??= OptionalInt(write, "Decimals");
            }
        }
    }
    private static int? OptionalInt(JsonElement value, string name)
    {
        // A missing property or one that is not a number, such as null, gives null.
        return value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number
            ? item.GetInt32()
            : null;
    }
    private static bool HasUnmappedMetadata(JsonElement root)
    {
        static bool HasItems(JsonElement value, string name)
        {
            return value.TryGetProperty(name, out var item)
                   && item.ValueKind == JsonValueKind.Array
                   && item.GetArrayLength() > 0;
        }
        // Any non-empty array among these source metadata groups counts as metadata with no place
        // in the target.
        if (HasItems(root, "Catalogs") || HasItems(root, "RawRAttributes"))
            return true;
        if (root.TryGetProperty("Lotus", out var lotus)
            && lotus.ValueKind == JsonValueKind.Object
            && HasItems(lotus, "Items"))
            return true;
        if (root.TryGetProperty("Spss", out var spss)
            && spss.ValueKind == JsonValueKind.Object
            && (HasItems(spss, "Documents") || HasItems(spss, "Attributes")))
            return true;
        return root.TryGetProperty("Stata", out var stata)
               && stata.ValueKind == JsonValueKind.Object
               && (HasItems(stata, "Characteristics") || HasItems(stata, "Expansions"));
    }
    private static SpssMissingValues? ReadSpssMissing(
        JsonElement? evidence,
        int sourceIndex)
    {
        // Without provenance or a Columns property there are no SPSS missing values.
        if (evidence is not { } value
            || !value.TryGetProperty("Columns", out var columns))
            return null;
        // The first column with the matching source index and a non-null SpssMissing entry decides
        // the result.
        foreach (var column in columns.EnumerateArray())
            if (column.GetProperty("SourceIndex").GetInt32() == sourceIndex
                && column.TryGetProperty("SpssMissing", out var missing)
                && missing.ValueKind != JsonValueKind.Null)
            {
                var values = missing.GetProperty("Values")
                    .EnumerateArray()
                    .Select(ReadMissingValue)
                    .ToArray();
                // A non-negative raw code means a list of discrete values.
                if (missing.GetProperty("RawCode").GetInt32() >= 0)
                    return SpssMissingValues.Discrete(values);
                // Otherwise it is a range: each bound is read when present and not null.
                var lower = missing.TryGetProperty("Lower", out var low)
                    && low.ValueKind != JsonValueKind.Null
                    ? ReadMissingValue(low).Number
                    : null;
                var upper = missing.TryGetProperty("Upper", out var high)
                    && high.ValueKind != JsonValueKind.Null
                    ? ReadMissingValue(high).Number
                    : null;
                // An unbounded flag clears its bound even when a value was given.
                if (missing.TryGetProperty("LowerUnbounded", out var lowUnbounded)
                    && lowUnbounded.GetBoolean())
                    lower = null;
                if (missing.TryGetProperty("UpperUnbounded", out var highUnbounded)
                    && highUnbounded.GetBoolean())
                    upper = null;
                // The range may carry one extra discrete value, the first listed one, or none.
                return SpssMissingValues.Range(
                    lower,
                    upper,
                    values.FirstOrDefault()?.Number);
            }
        return null;
    }
    private static SpssValue ReadMissingValue(JsonElement value)
    {
        // NumberBits holds the hexadecimal bit pattern of a double: 3FF0000000000000 gives 1.0.
        if (value.TryGetProperty("NumberBits", out var bits)
            && bits.ValueKind == JsonValueKind.String)
            return SpssValue.FromNumber(
                BitConverter.UInt64BitsToDouble(ulong.Parse(
                    bits.GetString()!,
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture)));
        // Text is used when there are no number bits.
        if (value.TryGetProperty("Text", out var text)
            && text.ValueKind == JsonValueKind.String)
            return SpssValue.FromString(text.GetString()!);
        // Otherwise the value is raw bytes in Base64, and the Raw property must exist.
        return SpssValue.FromBytes(Convert.FromBase64String(value.GetProperty("Raw").GetString()!));
    }
    /// <summary>
    /// Releases the owned native translation.
    /// </summary>
    public void Dispose()
    {
        // A second call returns at once, so the input is released only once.
        if (disposed) return;
        disposed = true;
        // Only the prepared writer input is released here.
        input.Dispose();
    }
}
