/*
 * Produces the ESMS variant of the SDMX generic metadata message by handing fixed ESMS identifiers
 * and target reference URNs to the shared report converter, then converting the quality statement
 * with it.
 */
using Ixvoria.Renbetra.Model.Ddi.Sdmx.Dto;

namespace Ixvoria.Renbetra.Model.Ddi.Sdmx.Converters
{
    public class QualityStatementToEsmsConverter : IQualityStatementToSdmxConverter
    {
        public GenericMetadata Convert(QualityStatement qualityStatement, string audience)
        {
            // Reference values reach the report target in the order listed, DATAFLOW first, and
            // ESMS-NAME picks the concept user id that replaces the item name as attribute id.
            QualityStatementToSdmxReportConverter converter = new QualityStatementToSdmxReportConverter(
                audience, "ESMS_MSD", "ESTAT", "ESTAT", "ESMS_MSD", "1.0",
                "ESMS_FULL_REPORT", "FULL_ESMS", "ESMS-NAME",
                ("DATAFLOW", "urn:sdmx:org.sdmx.infomodel.metadatastructure.IdentifiableObjectTarget=ESTAT:ESMS_MSD(3.0).FULL_ESMS.DATAFLOW"),
                ("TIME_PERIOD", "urn:sdmx:org.sdmx.infomodel.metadatastructure.IdentifiableObjectTarget=ESTAT:ESMS_MSD(3.0).FULL_ESMS.TIME_PERIOD"),
                ("DATA_PROVIDER", "urn:sdmx:org.sdmx.infomodel.metadatastructure.IdentifiableObjectTarget=ESTAT:ESMS_MSD(3.0).FULL_ESMS.DATA_PROVIDER")
            );
            return converter.Convert(qualityStatement);
        }
    }
}
