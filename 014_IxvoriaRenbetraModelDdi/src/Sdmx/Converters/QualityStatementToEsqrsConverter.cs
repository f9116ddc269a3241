/*
 * Produces the ESQRS variant of the SDMX generic metadata message: fixed ESQRS identifiers and
 * target URNs go to a fresh shared report converter, which then converts the quality statement.
 */
using Ixvoria.Renbetra.Model.Ddi.Sdmx.Dto;

namespace Ixvoria.Renbetra.Model.Ddi.Sdmx.Converters
{
    public class QualityStatementToEsqrsConverter : IQualityStatementToSdmxConverter
    {
        public GenericMetadata Convert(QualityStatement qualityStatement, string audience)
        {
            // DATA_PROVIDER is listed first here, so it precedes DATAFLOW and TIME_PERIOD among
            // the target's reference values, and ESQRS-NAME picks the concept user id used as
            // attribute id.
            QualityStatementToSdmxReportConverter converter = new QualityStatementToSdmxReportConverter(
                audience, "ESQRS_MSD", "ESTAT", "ESTAT", "ESQRS_MSD", "1.0",
                "ESQRS_FULL_REPORT", "FULL_ESQRS", "ESQRS-NAME",
                ("DATA_PROVIDER", "urn:sdmx:org.sdmx.infomodel.metadatastructure.IdentifiableObjectTarget=ESTAT:ESQRS_MSD(3.0).FULL_ESQRS.DATA_PROVIDER"),
                ("DATAFLOW", "urn:sdmx:org.sdmx.infomodel.metadatastructure.IdentifiableObjectTarget=ESTAT:ESQRS_MSD(3.0).FULL_ESQRS.DATAFLOW"),
                ("TIME_PERIOD", "urn:sdmx:org.sdmx.infomodel.metadatastructure.IdentifiableObjectTarget=ESTAT:ESQRS_MSD(3.0).FULL_ESQRS.TIME_PERIOD")
            );
            return converter.Convert(qualityStatement);
        }
    }
}
