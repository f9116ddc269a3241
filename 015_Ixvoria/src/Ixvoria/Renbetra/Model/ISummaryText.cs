/*
 * Exposes an item's summary, name, label, description and version rationale, each as a
 * multilingual string.
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model
{
    public interface ISummaryText
    {
        MultilingualString Summary { get; }

        MultilingualString ItemName { get; }

        MultilingualString Label { get; }

        MultilingualString Description { get; }

        MultilingualString VersionRationale { get; }
    }
}
