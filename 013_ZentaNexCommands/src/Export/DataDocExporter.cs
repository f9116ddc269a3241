using System;
using System.Text.Json.Nodes;
using Renbetra.Data.CommandContracts.Options;
namespace ZentaNex.Commands.Export; public sealed class DataDocExporter:IMetadataExporter { private DataDocExportOptions Options; private string DataDocJson; public DataDocExporter(DataDocExportOptions options,string dataDocJson){Options=options;DataDocJson=dataDocJson;} public ExportResult Export()=>Build().Export(Options.TargetFileName); public ExportDocument Build(System.Threading.CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested(); var document=JsonNode.Parse(DataDocJson)??throw new InvalidOperationException("The metadata document is empty."); return new ExportDocument(ExportJson.Text(document),"json",System.Array.Empty<ExportIssue>());}}
