using Ixvoria.Renbetra.Model.Ddi.Sdmx.Dto;

namespace Ixvoria.Renbetra.Model.Ddi.Sdmx.Converters
{
    public class QualityStatementToSimsConverter : IQualityStatementToSdmxConverter
    {
        /// <summary>
        /// The SIMS report differs from the other two in using IE1 as the sender and the SIMS-NAME
        /// user-id scheme.
        /// </summary>
        public GenericMetadata Convert(QualityStatement qualityStatement, string audience)
        {
            QualityStatementToSdmxReportConverter converter = new QualityStatementToSdmxReportConverter(
                audience, "SIMS_MSD", "IE1", "ESTAT", "SIMS_MSD", "1.0", 
                "SIMS_FULL_REPORT", "FULL_SIMS", "SIMS-NAME",
                ("DATA_PROVIDER", "urn:sdmx:org.sdmx.infomodel.metadatastructure.IdentifiableObjectTarget=ESTAT:SIMS_MSD(3.0).FULL_SIMS.DATA_PROVIDER"),
                ("DATAFLOW", "urn:sdmx:org.sdmx.infomodel.metadatastructure.IdentifiableObjectTarget=ESTAT:SIMS_MSD(3.0).FULL_SIMS.DATAFLOW"),
                ("TIME_PERIOD", "urn:sdmx:org.sdmx.infomodel.metadatastructure.IdentifiableObjectTarget=ESTAT:SIMS_MSD(3.0).FULL_SIMS.TIME_PERIOD")
            );
            return converter.Convert(qualityStatement);
        }
    }
}
