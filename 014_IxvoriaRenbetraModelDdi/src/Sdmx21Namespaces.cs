/*
 * Holds the XML namespaces for naming SDMX 2.1 message elements and attributes with LINQ to XML,
 * one static XNamespace per schema.
 */
using System.Xml.Linq;

public static class Sdmx21Namespaces
{
    public static XNamespace Message = XNamespace.Get("http://www.SDMX.org/resources/SDMXML/schemas/v2_1/message");
    public static XNamespace Common = XNamespace.Get("http://www.SDMX.org/resources/SDMXML/schemas/v2_1/common");
    public static XNamespace Cross = XNamespace.Get("http://www.SDMX.org/resources/SDMXML/schemas/v2_1/cross");
    public static XNamespace Generic = XNamespace.Get("http://www.SDMX.org/resources/SDMXML/schemas/v2_1/generic");
    public static XNamespace Metadata = XNamespace.Get("http://www.SDMX.org/resources/SDMXML/schemas/v2_1/metadata");
    public static XNamespace GenericMetadata = XNamespace.Get("http://www.SDMX.org/resources/SDMXML/schemas/v2_1/genericmetadata");
    /// <summary>
    /// This is not a single namespace but the space-separated pairs of namespace and schema file,
    /// in the form of an xsi:schemaLocation attribute value, wrapped in an XNamespace.
    /// </summary>
    public static XNamespace SchemaLocation = XNamespace.Get("http://www.SDMX.org/resources/SDMXML/schemas/v2_1/genericmetadata SDMXGenericMetadata.xsd http://www.SDMX.org/resources/SDMXML/schemas/v2_1/message SDMXMessage.xsd");
    public static XNamespace Structure = XNamespace.Get("http://www.SDMX.org/resources/SDMXML/schemas/v2_1/structure");
    /// <summary>
    /// The W3C XML Schema instance namespace, which prefixes attributes such as schemaLocation.
    /// </summary>
    public static XNamespace Xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");
    public static XNamespace Compact = XNamespace.Get("http://www.SDMX.org/resources/SDMXML/schemas/v2_1/compact");
}
