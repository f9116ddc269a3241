using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Export;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Commands.Export.Premis;

/// <summary>
/// Writes a document as a PREMIS preservation record, as PREMIS XML, PREMIS in
/// METS, or PREMIS in RDF.
/// </summary>
/// <remarks>
/// <para>
/// Only what <paramref name="context"/> holds is recorded. Sizes, checksums,
/// the time the checksums were computed, and file names are taken from
/// <paramref name="fileFacts"/>, which has inspected the files on disc; the
/// reading completeness is judged from <see cref="SourceEvidence"/>
/// carried in the provenance.
/// </para>
/// </remarks>
/// <param name="options">The export destination and the target format.</param>
/// <param name="context">The resolved dataset.</param>
/// <param name="fileFacts">
/// The facts inspected from each data file on disc; a file that cannot be
/// opened is named in the record, without the facts that could not be read.
/// When omitted, the files are inspected afresh.
/// </param>
public sealed class PremisExporter( PremisExportOptions options,
    DataFrameContext context,
    ExportFileFactsCache? fileFacts = null ) : IMetadataExporter
{
    private readonly PremisExportOptions options = options;

    private readonly DataFrameContext context = context;

    /// <summary>A caching facts context is reused across exporters.</summary>
    private readonly ExportFileFactsCache facts = fileFacts ?? new();

    public ExportResult Export()
        => Build().Export( this.options.TargetFileName );

    /// <summary>
    /// Builds the record over the project's own model and serialises it to the
    /// chosen serialisation.
    /// </summary>
    /// <param name="cancellationToken">
    /// Cancels between stages, while the model is built and while it is
    /// serialised.
    /// </param>
    /// <returns>The serialised record, with anything it leaves out reported.</returns>
    public ExportDocument Build( CancellationToken cancellationToken = default )
    {
        // Cancellation is checked before the model is built and again before serialisation, not
        // during either stage.
        cancellationToken.ThrowIfCancellationRequested();

        ExportRecord record = ExportRecordBuilder.Build( this.context, this.options.Language );
        ExportIssueCollector issues = new();
        PremisModel model = this.BuildModel( record, issues );

        cancellationToken.ThrowIfCancellationRequested();

        // Any value other than METS or RDF falls through to plain PREMIS XML.
        return this.options.Serialization switch
        {
            PremisSerialization.Mets => new ExportDocument( ExportXml.Text( PremisMetsWriter.Build( model ) ), "xml", issues.Items ),
            PremisSerialization.Turtle => new ExportDocument( PremisRdfWriter.Build( model ), "turtle", issues.Items ),
            _ => new ExportDocument( ExportXml.Text( PremisXmlWriter.Build( model ) ), "xml", issues.Items )
        };
    }

    /// <summary>Reads the model the three serialisations share.</summary>
    /// <param name="record">The dataset, already read.</param>
    /// <param name="issues">Where anything the model leaves out is noted.</param>
    /// <returns>The model ready to serialise.</returns>
    public PremisModel BuildModel( ExportRecord record, ExportIssueCollector issues )
    {
        // With a single data file, the source file named in the options
        // stands for it.
        List<StructuralRecord> realFiles = record.AllDataFiles.ToList();
        // Only with exactly one data file does the source path in the options stand for it; with
        // several, each file is described from its own record.
        bool gapTo = realFiles.Count == 1;
        List<PremisFile> files = [];
        DateTimeOffset? digestsComputed = null;
        PremisBuildContext? buildContext = null;

        foreach ( StructuralRecord file in realFiles )
        {
            // Passing the options' path only in the single-file case keeps one source path from
            // being read for every file.
            DataFileFacts describedFile = this.facts.Describe(
                gapTo ? this.options.DataFilePath : null,
                file );

            string? written = gapTo
                && !string.IsNullOrWhiteSpace( this.options.DataFilePath )
                    ? Path.GetFileName( this.options.DataFilePath )
                    : describedFile.FileName;
            // With no name from either source, a fixed name stands in, and the loop below still
            // keeps it unique.
            string relativePath = written ?? "data.parquet";

            // A name already taken gets a numbered suffix before its extension.
            string original = relativePath;
            // The suffix counts up from 2 and is checked against every name already taken, so
            // "a.csv", "a.csv", "a.csv" become "a.csv", "a-2.csv", "a-3.csv".
            for ( int id = 2; files.Any( other => other.RelativePath == relativePath ); id++ )
            {
                relativePath = Path.GetFileNameWithoutExtension( original )
                    + '-' + id + Path.GetExtension( original );
            }

            // A missing checksum is taken to mean the file could not be read; the file is still
            // recorded, without its fixity.
            if ( describedFile.Sha256 is null )
            {
                issues.Note(
                    (gapTo
                        ? "The data file is not available, so its fixity is not written."
                        : "The data file " + relativePath + " is not available, so its fixity is not written.") );
            }

            files.Add( new PremisFile
            {
                RelativePath = relativePath,
                Role = PremisFileRole.Data,
                Part = PackagePart.ParquetData,
                Format = PremisFormats.Describe(
                    fileName: original,
                    part: PackagePart.ParquetData,
                    localPath: null ),
                Size = describedFile.Size,
                Sha256 = describedFile.Sha256,
                RowCount = file.RecordCount > 0 ? file.RecordCount : null
            } );
            // Only the first hashing time found is kept and stands for all the digests.
            digestsComputed ??= describedFile.HashedAt;
        }

        // With no data files the loop adds nothing, and this note is the only sign of that.
        if ( realFiles.Count == 0 )
        {
            issues.Note( "There is no data file, so the preservation record describes the dataset alone." );
        }

        // Source evidence and the read time apply only to the single-file case, where the record's
        // one file is the source that was read.
        buildContext = new PremisBuildContext
        {
            Doi = this.options.Doi,
            DatasetUrl = this.options.DatasetUrl,
            DigestsComputed = digestsComputed,
            SourceEvidence = gapTo
                ? SourceEvidence.Read( this.context.Frame.GetString(
                    this.context.MetadataContext, "https://datadocumentation.org/ns/datadoc#sasquatchProvenanceV1" ) )
                : null,
            SourceRead = gapTo ? this.context.Frame.GetTimestamp( this.context.MetadataContext ) : null
        };

        return PremisModelBuilder.Build( record, files, buildContext, issues );
    }
}
