using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model {

    /// <summary>
    /// Interface for item providing a Dublin Core description of the item.
    /// Used for the ISO 19115 exported record.
    /// </summary>
    public interface IDublinCoreDescribable
    {
        /// <summary>
        /// This is the source of the Dublin Core description for the ISO 19115 export.
        /// </summary>
        DublinCore DublinCoreMetadata { get; }
    }
}
