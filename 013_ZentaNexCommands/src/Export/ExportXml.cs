using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZentaNex.Commands.Export;

/// <summary>Writes the XML documents of the exports: indented UTF-8, with the XML declaration.</summary>
public static class ExportXml
{
    public static string Text(XDocument document)
    {
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            OmitXmlDeclaration = false,
        };
        using var stream = new MemoryStream();
        using (XmlWriter writer = XmlWriter.Create(stream, settings))
        {
            document.Save(writer);
        }

        return settings.Encoding.GetString(stream.ToArray());
    }
}
