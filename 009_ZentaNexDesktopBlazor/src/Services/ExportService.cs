/*
 * Drives the desktop shell's export commands. Each public method picks a format and hands off to
 * one of three dialog builders (data, data dictionary or metadata) or to the package assistant. A
 * builder reads the open file and its metadata from the data file service. It fills a content
 * object with starting values from user preferences and the catalog's language, and attaches
 * callbacks that the modal dialog calls to prepare, preview, check or write. After an export
 * dialog closes, CompleteAsync either asks navigation to open a metadata field or stores the
 * folder of the first written file as the next starting directory. Slow work runs through Task.Run
 * so the UI thread stays free.
 */
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Progress;
using ZentaNex.Blazor.Components.Export;
using ZentaNex.Blazor.Components.Package;
using ZentaNex.Blazor.Interaction;
using ZentaNex.Blazor.Services;
using ZentaNex.Commands;
using ZentaNex.DesktopBlazor.Controls;
using ZentaNex.Commands.DataDictionary;
using ZentaNex.Commands.Export;
using Renbetra.Data.Export;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Data.Metadata.Model;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Catalog.Reports;
using Microsoft.FluentUI.AspNetCore.Components;
using Serilog;
using System.Linq;

namespace ZentaNex.DesktopBlazor.Services;
/// <summary>
/// Opens file dialogs and wraps export operations.
/// </summary>
public class ExportService
{
    /// <summary>
    /// Read when each dialog opens to get its defaults, and written back after successful exports.
    /// </summary>
    private readonly IPreferencesService preferencesService;
    private readonly IDialogService dialogService;
    private readonly ProgressService progressService;
    private readonly DataFileService data;
    private readonly ViewNavigationService viewNavigation;
    /// <summary>
    /// Read each time Citation is evaluated, so every dialog sees the licence that is current when
    /// it opens.
    /// </summary>
    private readonly IDatasetsLicenseContext license;

    /// <summary>
    /// The citation for the licensed edition, if there is a current licence.
    /// </summary>
    private OutputCitation? Citation =>
        license.Current?.Edition is { } edition
            ? DatasetsEditionFeatures.OutputCitation(edition)!
            : null;
    
    public ExportService(IPreferencesService preferencesService, IDialogService dialogService, ProgressService progressService, DataFileService dataFileService, ViewNavigationService viewNavigation, IDatasetsLicenseContext license)
    {
        this.preferencesService = preferencesService;
        this.dialogService = dialogService;
        this.progressService = progressService;
        // The data file service is kept under the name data; it supplies the open file's path,
        // JSON, context and column statistics to every dialog.
        data = dataFileService;
        this.viewNavigation = viewNavigation;
        this.license = license;
    }


    /// <summary>
    /// The data export entry points differ only in the target the dialog starts on.
    /// </summary>
    public Task ExportDataAsSasAsync() => ShowDataExportAsync(DatasetExportTarget.Sas7bdat);

    public Task ExportDataAsXportAsync() => ShowDataExportAsync(DatasetExportTarget.Xport5);

    public Task ExportDataAsSpssAsync() => ShowDataExportAsync(DatasetExportTarget.Sav);

    public Task ExportDataAsStataAsync() => ShowDataExportAsync(DatasetExportTarget.Stata118);

    public Task ExportDataAsExcelAsync() => ShowDataExportAsync(DatasetExportTarget.Excel);

    public Task ExportDataAsCsvAsync() => ShowDataExportAsync(DatasetExportTarget.Csv);

    public Task ExportDataAsFeatherAsync() => ShowDataExportAsync(DatasetExportTarget.Feather);

    /// <summary>
    /// Opens the export dialog on CSVW, with the layout and valid values document the CSV also writes.
    /// </summary>
    public Task ExportMetadataAsCsvwAsync() =>
        ShowDataExportAsync(DatasetExportTarget.Csv, csvwFirst: true);

    /// <summary>
    /// Shows the data export dialog for the open file, preparing and writing the export on a background thread.
    /// </summary>
    private async Task ShowDataExportAsync(DatasetExportTarget target, bool csvwFirst = false)
    {
        // Returns without showing anything when there is no dialog service, no open file or no
        // data frame JSON.
        if (dialogService is null)
        {
            return;
        }

        var sourcePath = data.ParquetFileName;
        if (sourcePath is null)
        {
            return;
        }

        var json = data.GetDataFrameJson();
        if (json is null)
        {
            return;
        }

        // The JSON must hold exactly one data frame; Single throws if it holds none or several.
        var dataset = DatasetEntity.FromJson(json);
        var frame = dataset.DataFrames.Single();
        var sourceName = Path.GetFileNameWithoutExtension(sourcePath);
        // Looks for a string extension property with exactly this URI on the frame; when it is
        // missing, null is passed to SourceEvidence.Read.
        var sourceExtension = frame.ExtensionProperties.OfType<Renbetra.Catalog.Domain.Entities.PropertyString>()
            .FirstOrDefault(p => p.Uri == "https://datadocumentation.org/ns/datadoc#sasquatchProvenanceV1")?.Value;
        var recordedName = SourceEvidence.Read(sourceExtension)?.DatasetName;
        // For example, data/survey.parquet with no recorded dataset name gives featherName survey.
        var featherName = recordedName ?? sourceName;

        var settings = new DatasetExportSettings { Target = target };
        // Feather takes no default compression; it starts uncompressed, as the dialog sets it on switching to Feather.
        if (target == DatasetExportTarget.Feather)
        {
            settings.Compression = DatasetExportCompression.None;
        }
        // Feather keeps featherName unchanged; every other target uses the file stem put through
        // SasNames.Sanitize with that target's maximum length.
        settings.DatasetName = target == DatasetExportTarget.Feather
            ? featherName
            : SasNames.Sanitize(sourceName, SasNames.MaxLength(target));
        settings.Language = DocumentLanguage();

        var preferences = await preferencesService.GetUserPreferences();
        // Starts in the last folder saved to; with no saved folder, the source file's own folder.
        var directory = preferences.LastSaveDirectory ?? Path.GetDirectoryName(sourcePath);

        var columns = ExportColumns(frame);

        // Prepared on demand, and reused while the settings are unchanged.
        SasquatchExportSession? prepared = null;
        // preparedFingerprint records the options that produced prepared; both are only read or
        // replaced while gate is held.
        string? preparedFingerprint = null;
        // The gate makes Prepare, Write and Describe run one at a time, so a write or a
        // description never reads a session that is being replaced.
        var gate = new SemaphoreSlim(1, 1);
        var context = data.DataFrameContext;

        // Declared before it is assigned because the CSVW callback captures the variable and reads
        // the dialog's current target file and language when it runs.
        DataExportContent content = null!;
        // The CSVW option exists only when metadata is loaded.
        var csvw = context is null ? null : new CsvwExportContent
        {
            Enabled = csvwFirst,
            ShowFirst = csvwFirst,
            Describe = async token =>
            {
                // Needs a session whose CSV layout exists; if Prepare has not yet produced one,
                // this throws.
                await gate.WaitAsync(token);
                try
                {
                    var layout = prepared?.CsvLayout
                        ?? throw new InvalidOperationException("The CSV export has not been prepared.");
                    // These are read at call time so that the description names the file and
                    // language the dialog shows now.
                    var target = content.TargetFileName;
                    var language = content.Settings.Language;

                    return await Task.Run(
                        () => DescribeCsv(context, layout, target, language, token).ToPreview(), token);
                }
                finally { gate.Release(); }
            }
        };

        // TargetFileName starts as the file stem plus the settings' extension in the chosen
        // folder; for example, stem survey with extension csv gives survey.csv.
        content = new DataExportContent
        {
            SourceFileName = sourcePath,
            TargetFileName = Path.Combine(directory, $"{sourceName}.{settings.Extension}"),
            Settings = settings,
            FeatherDatasetName = featherName,
            Csvw = csvw,
            Columns = columns,
            RowCount = frame.RecordCount,
            Prepare = async (options, token) =>
            {
                await gate.WaitAsync(token);
                try
                {
                    // An unchanged fingerprint returns the existing session's report without
                    // preparing again.
                    var fingerprint = ExportReadiness.Fingerprint(options);
                    if (prepared is not null && fingerprint == preparedFingerprint)
                    {
                        return prepared.Report;
                    }

                    // Prepares from options.Snapshot() with Overwrite set to true; the user's real
                    // overwrite choice is passed separately to WriteAsync through
                    // content.Overwrite.
                    var effective = options.Snapshot();
                    effective.Overwrite = true;

                    // Preparing runs off the UI thread.
                    var session = await Task.Run(
                        () => SasquatchExportSession.PrepareAsync(sourcePath, frame, effective, null, token), token);
                    // The new session replaces the old one, which is then disposed. If
                    // PrepareAsync throws or is cancelled, neither line runs, so the previous
                    // session and fingerprint stay paired.
                    Interlocked.Exchange(ref prepared, session)?.Dispose();
                    preparedFingerprint = fingerprint;
                    return session.Report;
                }
                finally { gate.Release(); }
            },
            Write = async (path, progress, token) =>
            {
                await gate.WaitAsync(token);
                try
                {
                    // Writes with whatever session the last successful Prepare left; with none, it
                    // throws.
                    var session = prepared ?? throw new InvalidOperationException("The export has not been prepared.");
                    var report = await Task.Run(
                        () => session.WriteAsync(path, content.Overwrite, progress, token), token);

                    // A CSVW descriptor is added only when the dialog asks for one, metadata is
                    // loaded and the session has a CSV layout; its files are appended after the
                    // data files in the returned report.
                    if (content.WritesCsvw && context is not null)
                    {
                        var layout = session.CsvLayout;
                        if (layout is not null)
                        {
                            var document = await Task.Run(
                                () => DescribeCsv(context, layout, path, content.Settings.Language, token), token);

                            // The descriptor's path is derived from the written CSV path, so it
                            // lands next to the data.
                            var files = document.WriteTo(CsvwFileNames.Descriptor(path));
                            return report with { Files = [.. report.Files, .. files] };
                        }
                    }

                    return report;
                }
                finally { gate.Release(); }
            }
        };

        // The finally disposes the last prepared session and the gate, whether the dialog
        // completes, is closed or CompleteAsync throws.
        try
        {
            var dialog = await dialogService.ShowDialogAsync<ExportDialog>(DialogOptionsFor(content));
            await CompleteAsync(dialog);
        }
        finally
        {
            prepared?.Dispose();
            gate.Dispose();
        }
    }

    /// <summary>
    /// Describes the CSV as it will be written, as a CSVW document.
    /// </summary>
    private static ExportDocument DescribeCsv(
        DataFrameContext context,
        Renbetra.Data.Export.CsvExportLayout layout,
        string csvPath,
        string language,
        CancellationToken token)
    {
        // The request carries only the CSV's file name, not its folder.
        var request = new CsvwExportRequest(Path.GetFileName(csvPath), layout, language);
        var exporter = new CsvwExporter(request, context);

        return exporter.Build(token);
    }

    /// <summary>
    /// What the export dialogs share: the shell's style, a fixed size, and a modal presentation.
    /// </summary>
    private static DialogOptions DialogOptionsFor(ExportContent content) => new()
    {
        Class = "shell-dialog",
        Width = "1100px",
        Height = "750px",
        Modal = true,
        Parameters = { ["Content"] = content }
    };

    /// <summary>
    /// Finishes for what the dialog chose: an exported document takes the target folder as the next
    /// time's starting point; "show in dataset" asks the catalog to open that field.
    /// </summary>
    private async Task CompleteAsync(DialogResult dialog)
    {
        // Any value that is not an ExportDialogOutcome, including null, ends here without touching
        // preferences.
        if (dialog.Value is not ExportDialogOutcome outcome)
        {
            return;
        }

        // Opening a field takes precedence, so the folder is not remembered even if files were
        // written.
        if (outcome.OpenFieldUri is { } uri)
        {
            viewNavigation.RequestMetadataField(uri);
            return;
        }

        // Only the first written file's folder is stored; for example, writing C:\out\survey.csv
        // and its descriptor stores C:\out.
        if (outcome.Files.Count > 0)
        {
            var preferences = await preferencesService.GetUserPreferences();

            preferences.LastSaveDirectory = Path.GetDirectoryName(outcome.Files[0].FileName);
            await preferencesService.SaveUserPreferences(preferences);
        }
    }

    /// <summary>
    /// The language the exported document is written in: the first of the catalog's recorded languages,
    /// otherwise English.
    /// </summary>
    private string DocumentLanguage()
    {
        // Blank entries are skipped; a missing record, a missing list or a list of only blanks
        // falls back to en.
        var language = data.CatalogRecord?.Languages?.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));

        return language ?? "en";
    }

    public Task ExportDataDictionaryAsPdfAsync() => ShowDictionaryExportAsync(DataDictionaryFormat.Pdf);

    public Task ExportDataDictionaryAsHtmlAsync() => ShowDictionaryExportAsync(DataDictionaryFormat.Html);

    public Task ExportDataDictionaryAsExcelAsync() => ShowDictionaryExportAsync(DataDictionaryFormat.Excel);

    public Task ExportDataDictionaryAsCsvAsync() => ShowDictionaryExportAsync(DataDictionaryFormat.Csv);

    /// <summary>
    /// Opens the data dictionary dialog for the open file. PDF and HTML share one options object,
    /// and the style, paper size and citation choice are saved from it after a successful export.
    /// </summary>
    private async Task ShowDictionaryExportAsync(DataDictionaryFormat format)
    {
        // Returns without showing a dialog when no file or metadata context is available.
        if (dialogService is null || !TryGetExportContext(out var datasetInfo))
        {
            return;
        }

        var preferences = await preferencesService.GetUserPreferences();

        // The licence's wording, if the edition has it switched on; otherwise what was last exported.
        var citation = Citation;
        // The target starts empty; Write sets TargetFileName just before PDF or HTML is rendered.
        var document = new PdfExportOptions(string.Empty, preferences.DefaultPaperSize)
        {
            Style = preferences.DefaultDocumentStyle,
            OrganizationName = preferences.OrganizationName,
            LogoPath = preferences.LogoPath,
            Language = DocumentLanguage(),
            Citation = citation is not null && citation.AppliesWhen(preferences.DocumentCitation) ? citation.Line : null
        };

        // The null-forgiving reads are backed by TryGetExportContext, which returned true only for
        // a non-blank file name.
        var directory = preferences.LastSaveDirectory ?? Path.GetDirectoryName(data.ParquetFileName!);
        var stem = Path.GetFileNameWithoutExtension(data.ParquetFileName!);

        // Declared first so that the Summarize and Write callbacks can read the format and target
        // the dialog currently holds.
        DictionaryExportContent content = null!;
        content = new DictionaryExportContent
        {
            SourceFileName = data.ParquetFileName!,
            TargetFileName = Path.Combine(directory, $"{stem}.{MetadataExportFormats.Extension(format)}"),
            Format = format,
            Formats = ExportDisplay.DictionaryFormats,
            FormatKey = ExportDisplay.DictionaryKey(format),
            Document = document,
            Citation = citation,
            Summarize = () =>
            {
                // Only PDF and HTML use the document options, so the summary receives them only
                // for those formats. It is also told whether column statistics exist and whether a
                // background job is running.
                var writtenFormat = content.Format is DataDictionaryFormat.Pdf or DataDictionaryFormat.Html;

                return DataDictionarySummary.Describe(datasetInfo, content.Format, content.TargetFileName,
                    writtenFormat ? document : null, !data.ColumnStatistics.IsEmpty, progressService.IsWorkingBackgroundJob);
            },
            Write = async (target, progress, token) =>
            {
                // A citation that cannot be turned off is written, whatever the dialog left in
                // document.Citation.
                if (citation is not null && !citation.Optional)
                {
                    document.Citation = citation.Line;
                }

                // Excel and CSV go through the tabular exporter, which returns its own file list;
                // any format other than PDF, HTML and Excel is written as CSV.
                switch (content.Format)
                {
                    case DataDictionaryFormat.Pdf:
                        document.TargetFileName = target;
                        await CatalogDocumentRenderer.GeneratePdfAsync(datasetInfo, document, token, data.ColumnStatistics);
                        // The file size is read back from disk after rendering.
                        return [new DatasetExportFile(target, new FileInfo(target).Length)];

                    case DataDictionaryFormat.Html:
                        document.TargetFileName = target;
                        await CatalogDocumentRenderer.GenerateHtmlAsync(datasetInfo, document, token, data.ColumnStatistics);
                        return [new DatasetExportFile(target, new FileInfo(target).Length)];

                    case DataDictionaryFormat.Excel:
                        return await new ExportDataDictionaryAsTabular().ExportDataDictionaryAsync(
                            datasetInfo, new MetadataExportOptions(target), TabularFormat.Excel, token);

                    default:
                        return await new ExportDataDictionaryAsTabular().ExportDataDictionaryAsync(
                            datasetInfo, new MetadataExportOptions(target), TabularFormat.Csv, token);
                }
            }
        };

        var dialog = await dialogService.ShowDialogAsync<ExportDialog>(DialogOptionsFor(content));

        await CompleteAsync(dialog);

        // What was written as PDF or HTML is what the next export opens with.
        if (dialog.Value is ExportDialogOutcome { Files.Count: > 0 } complete
            && content.Format is DataDictionaryFormat.Pdf or DataDictionaryFormat.Html)
        {
            try
            {
                var next = await preferencesService.GetUserPreferences();

                next.DefaultDocumentStyle = document.Style;
                next.DefaultPaperSize = document.PaperSize;

                // The citation choice is remembered only when the licence lets the user turn it
                // off; a user who removed an optional citation has false saved.
                if (citation is not null && citation.Optional)
                {
                    next.DocumentCitation = document.Citation is not null;
                }

                await preferencesService.SaveUserPreferences(next);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "The document was exported, but the export preferences could not be saved");
            }
        }
    }

    /// <summary>
    /// Each metadata entry point gives a factory for its options, which receives the source path,
    /// and a factory for its exporter. The options start with an empty path, and the Write callback
    /// writes to the dialog's target.
    /// </summary>
    public Task ExportMetadataAsDdiLifecycleAsync() =>
        ShowMetadataExportAsync(_ => new DdiExportOptions(string.Empty, DdiVersion.Ddi33, "int.example"),
            (options, facts, context) => MetadataExporters.Create(options, context, facts));
    
    public Task ExportMetadataAsDdiCodebookAsync() =>
        ShowMetadataExportAsync(_ => new DdiExportOptions(string.Empty, DdiVersion.Ddi25, "int.example"),
            (options, facts, context) => MetadataExporters.Create(options, context, facts));

    public Task ExportMetadataAsSchemaOrgAsync() => ExportJsonLdAsync(JsonLdFlavor.SchemaOrg);

    public Task ExportMetadataAsCroissantAsync() => ExportJsonLdAsync(JsonLdFlavor.Croissant);

    public Task ExportMetadataAsCdifAsync() => ExportJsonLdAsync(JsonLdFlavor.Cdif);

    private Task ExportJsonLdAsync(JsonLdFlavor flavor) =>
        ShowMetadataExportAsync(_ => new JsonLdExportOptions(string.Empty, flavor),
            (options, facts, context) => MetadataExporters.Create(options, context, facts));

    public Task ExportMetadataAsDataCiteAsync() =>
        ShowMetadataExportAsync(_ => new DataCiteExportOptions(string.Empty, DataCiteFormat.Xml),
            (options, facts, context) => MetadataExporters.Create(options, context, facts));

    public Task ExportMetadataAsDcatAsync() =>
        ShowMetadataExportAsync(_ => new DcatExportOptions(string.Empty, DcatProfile.DcatAp, RdfFormat.Turtle),
            (options, facts, context) => MetadataExporters.Create(options, context, facts));

    /// <summary>
    /// DataPath holds only the source's file name, without its folder.
    /// </summary>
    public Task ExportMetadataAsFrictionlessAsync() =>
        ShowMetadataExportAsync(source => new FrictionlessExportOptions(string.Empty) { DataPath = Path.GetFileName(source) },
            (options, facts, context) => MetadataExporters.Create(options, context, facts));

    public Task ExportMetadataAsOaiDcAsync() =>
        ShowMetadataExportAsync(_ => new OaiDcExportOptions(string.Empty),
            (options, facts, context) => MetadataExporters.Create(options, context, facts));

    public Task ExportMetadataAsPremisAsync() =>
        ShowMetadataExportAsync(_ => new PremisExportOptions(string.Empty, PremisSerialization.Xml),
            (options, facts, context) => MetadataExporters.Create(options, context, facts));

    /// <summary>
    /// Reads the data frame JSON up front and returns a completed task without a dialog when there
    /// is none; this exporter ignores the facts cache and the context.
    /// </summary>
    public Task ExportMetadataAsDataDocAsync()
    {
        var dataDocJson = data.GetDataFrameJson();
        if (dataDocJson is null)
        {
            return Task.CompletedTask;
        }

        return ShowMetadataExportAsync(_ => new DataDocExportOptions(string.Empty),
            (options, _, _) => new DataDocExporter(options, dataDocJson));
    }
    
    /// <summary>
    /// Shows the export dialog for a metadata export, naming the document from the open file.
    /// </summary>
    private async Task ShowMetadataExportAsync<TOptions>(
        Func<string, TOptions> createOptions,
        Func<TOptions, ExportFileFactsCache, DataFrameContext, IMetadataExporter> createExporter)
        where TOptions : MetadataExportOptions
    {
        // Returns without a dialog when there is no open file or no metadata context.
        if (dialogService is null || !TryGetExportContext(out var datasetInfo))
        {
            return;
        }

        var sourcePath = data.ParquetFileName!;

        var options = createOptions(sourcePath);
        // The document language overrides whatever the options factory set.
        options.Language = DocumentLanguage();

        // An exporter reads the values of the file it describes, where one is needed.
        if (options is StandardMetadataExportOptions standard)
        {
            standard.DataFilePath = sourcePath;
        }

        var preferences = await preferencesService.GetUserPreferences();
        var directory = preferences.LastSaveDirectory ?? Path.GetDirectoryName(sourcePath);
        var stem = Path.GetFileNameWithoutExtension(sourcePath);

        // One cache for the whole dialog, so a preview's look-ups are reused for the document.
        var facts = new ExportFileFactsCache();

        // TargetFileName combines the starting folder, the file stem and the extension for these
        // options.
        var content = new MetadataExportContent
        {
            SourceFileName = sourcePath,
            TargetFileName = Path.Combine(directory, $"{stem}.{MetadataExportFormats.Extension(options)}"),
            Options = options,
            Formats = ExportDisplay.MetadataFormats(options),
            FormatKey = ExportDisplay.FormatKey(options),
            Preview = async token => await Task.Run(() =>
                createExporter(options, facts, datasetInfo).Build(token).ToPreview(), token),
            Write = (preview, target, token) => Task.Run(
                () => new ExportDocument(preview.Text ?? throw new InvalidOperationException(
                        "The document has not been rendered."),
                    preview.Syntax, preview.Issues).WriteTo(target), token)
        };

        var dialog = await dialogService.ShowDialogAsync<ExportDialog>(DialogOptionsFor(content));

        await CompleteAsync(dialog);
    }
    
    
    /// <summary>
    /// Obtains the information needed to export a dataset: the file open in the viewer and its full metadata.
    /// </summary>
    private bool TryGetExportContext(out DataFrameContext datasetInfo)
    {
        // The out value is null whenever false is returned, so callers use it only after true.
        datasetInfo = null!;

        // Needs a non-blank file name, a loaded metadata context and a dialog service.
        if (string.IsNullOrWhiteSpace(data.ParquetFileName) || data.DataFrameContext is not { } context ||
            dialogService is null)
        {
            return false;
        }

        datasetInfo = context;

        return true;
    }

    /// <summary>
    /// Describes the dataset's variables for the data export dialog, in the file's order, omitting the
    /// missing values companion columns and the columns flagged as missing values.
    /// </summary>
    private static IReadOnlyList<ExportColumnInfo> ExportColumns(DataFrameEntity frame)
    {
        // Collects companion columns: a column that lists exactly one missing values column marks
        // that one as a companion. For example, a column listing [7] hides column 7, while one
        // listing [7, 8] hides neither.
        var companions = frame.Columns
            .Where(column => column.MissingValuesColumnIndexes is { Count: 1 })
            .Select(column => column.MissingValuesColumnIndexes![0])
            .ToHashSet();

        return frame.Columns
            .Where(column => !companions.Contains(column.Index) && !column.IsFlaggedMissingValues)
            .Select(column =>
            {
                var index = column.Index;
                var name = column.Name;
                var label = column.Label;
                var type = column.DataType;
                // Counts the labels in the set whose Uuid matches the column's identifier; a
                // column with no identifier, or no matching set, gets 0.
                var valueLabels = frame.ValueLabels.FirstOrDefault(set =>
                    column.ValueLabelsIdentifier is { } identifier && set.Uuid == identifier)?.Values.Count ?? 0;
                // True for any number of linked missing values columns, including those that were
                // not hidden above.
                var hasMissingValues = column.MissingValuesColumnIndexes is { Count: > 0 };

                return new ExportColumnInfo(index, name, label, type, valueLabels, hasMissingValues);
            })
            .ToList();
    }
    
    /// <summary>
    /// Start the package assistant.
    /// </summary>
    public async Task ShowPackageAsync()
    {
        // Returns without a dialog when there is no open file or context, or when the data frame
        // JSON is missing.
        if (dialogService is null || !TryGetExportContext(out var datasetInfo))
        {
            return;
        }

        var sourcePath = data.ParquetFileName!;

        var json = data.GetDataFrameJson();
        if (json is null)
        {
            return;
        }

        var dataset = DatasetEntity.FromJson(json);
        // As in the data export, Single throws unless the JSON holds exactly one data frame.
        var frame = dataset.DataFrames.Single();

        var preferences = await preferencesService.GetUserPreferences();

        // The licence's wording for this edition; a citation that is not optional is always written.
        var citation = Citation!;
        var document = new PdfExportOptions(string.Empty, preferences.DefaultPaperSize)
        {
            Style = preferences.DefaultDocumentStyle,
            OrganizationName = preferences.OrganizationName,
            LogoPath = preferences.LogoPath,
            Language = DocumentLanguage()
        };
        // Starts from the saved package options; the citation switch is forced on when there is no
        // licence citation or it cannot be turned off.
        var saved = preferences.Package.Snapshot();

        if (citation is null || !citation.Optional)
        {
            saved.DocumentCitation = true;
        }

        // One session serves every Check, Build and Release call from the dialog. The
        // background-job flag is passed as a delegate, so it is read when needed rather than once
        // here.
        var session = new PackageSession(datasetInfo, frame, sourcePath, document, data.ColumnStatistics,
            new ExportFileFactsCache(), () => progressService.IsWorkingBackgroundJob, citation);

        try
        {
            PackageContent content = null!;
            content = new PackageContent
            {
                SourceFileName = sourcePath,
                Stem = Path.GetFileNameWithoutExtension(sourcePath),
                OutputFolder = Path.Combine(preferences.LastSaveDirectory ?? Path.GetDirectoryName(sourcePath)!,
                    Path.GetFileNameWithoutExtension(sourcePath)),
                Options = saved,
                Language = DocumentLanguage(),
                Columns = ExportColumns(frame),
                RowCount = frame.RecordCount,
                ParquetLength = new FileInfo(sourcePath).Length,
                HasValueLabels = frame.ValueLabels.Count > 0,
                Citation = citation,

                Check = (part, options, settings, token) =>
                    Task.Run(() => session.CheckAsync(part, options, settings, content.Language, token), token),

                Build = (plan, options, root, progress, token) => Task.Run(
                    () => session.BuildAsync(plan, options, content.DataSettings!, content.Language, root, progress,
                        token), token),

                Release = session.Release
            };

            // Matches DialogOptionsFor except for the 800px height.
            var dialogOptions = new DialogOptions
            {
                Class = "shell-dialog",
                Width = "1100px",
                Height = "800px",
                Modal = true,
                Parameters = { ["Content"] = content }
            };

            var dialog = await dialogService.ShowDialogAsync<PackageDialog>(dialogOptions);

            // Unlike CompleteAsync, opening a field here does not stop the options from being
            // saved when a result also exists.
            if (dialog.Value is PackageDialogOutcome result)
            {
                if (result.OpenFieldUri is { } uri)
                {
                    viewNavigation.RequestMetadataField(uri);
                }

                if (result.Result is not null)
                {
                    try
                    {
                        // Saves the options as the dialog left them, and the parent folder of the
                        // package root as the next starting folder; a failure is only logged.
                        var next = await preferencesService.GetUserPreferences();

                        next.Package = content.Options.Snapshot();
                        next.LastSaveDirectory = Path.GetDirectoryName(result.Result.RootPath);
                        await preferencesService.SaveUserPreferences(next);
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception, "The package options could not be saved");
                    }
                }
            }
        }
        finally
        {
            // Disposed whether the dialog completes, is closed or throws, after any saving above.
            session.Dispose();
        }
    }
}
