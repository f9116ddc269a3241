/*
 * Picks the exporter for a metadata export by matching the runtime type of the options object in a
 * switch. Every exporter receives the options subtype and the shared context. The optional file
 * facts cache goes only to the constructors that accept it.
 */
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Commands.DataDictionary;
using ZentaNex.Commands.Export.Premis;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Selects the metadata exporter for a metadata export command.
/// </summary>
public static class MetadataExporters
{
    /// <summary>
    /// An options subtype that no arm matches throws ArgumentException naming that type, so each
    /// new options type needs its own arm here.
    /// </summary>
    public static IMetadataExporter Create(
        MetadataExportOptions options,
        DataFrameContext context,
        ExportFileFactsCache? fileFacts = null)
        => options switch
        {
            DdiExportOptions ddi => new ExportDataDictionaryAsDdi(ddi, context, fileFacts),
            JsonLdExportOptions jsonLd => new JsonLdMetadataExporter(jsonLd, context, fileFacts),
            DataCiteExportOptions dataCite => new DataCiteExporter(dataCite, context),
            DcatExportOptions dcat => new DcatExporter(dcat, context, fileFacts),
            FrictionlessExportOptions frictionless => new FrictionlessDataPackageExporter(frictionless, context, fileFacts),
            OaiDcExportOptions oaiDc => new OaiDcExporter(oaiDc, context),
            PremisExportOptions premis => new PremisExporter(premis, context, fileFacts),
            _ => throw new ArgumentException($"{options.GetType().Name} does not select a metadata exporter.", nameof(options))
        };
}
