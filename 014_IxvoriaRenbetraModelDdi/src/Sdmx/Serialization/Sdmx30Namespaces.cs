/*
 * Holds the four SDMX 3.0 XML namespaces used by Sdmx30Serializer: message, common, metadata and
 * generic.
 */
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Sdmx.Serialization
{
    public static class Sdmx30Namespaces
    {
        /// <summary>
        /// Static fields, so every serializer instance shares the same XNamespace objects.
        /// </summary>
        public static XNamespace Message = XNamespace.Get("http://www.sdmx.org/resources/sdmxml/schemas/v3_0/message");
        public static XNamespace Common = XNamespace.Get("http://www.sdmx.org/resources/sdmxml/schemas/v3_0/common");
        public static XNamespace Metadata = XNamespace.Get("http://www.sdmx.org/resources/sdmxml/schemas/v3_0/metadata");
        public static XNamespace Generic = XNamespace.Get("http://www.sdmx.org/resources/sdmxml/schemas/v3_0/metadata/generic");
    }
}
