/*
 * Declares one conversion from a QualityStatement and an audience string to SDMX GenericMetadata.
 */
using Ixvoria.Renbetra.Model.Ddi.Sdmx.Dto;

namespace Ixvoria.Renbetra.Model.Ddi.Sdmx.Converters
{
    public interface IQualityStatementToSdmxConverter
    {
        GenericMetadata Convert(
            QualityStatement qualityStatement,
            string audience
            );
    }
}
