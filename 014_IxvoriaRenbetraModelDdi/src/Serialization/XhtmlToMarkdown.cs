using System.Text;
using System.Xml;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Turns XHTML content (paragraphs, line breaks, emphasis, links, lists, headings and code)
    /// into Markdown text. Unknown elements keep only their text.
    /// </summary>
    public class XhtmlToMarkdown
    {
        public string Transform(XmlNode node)
        {
            var builder = new StringBuilder();
            for (XmlNode current = node; current != null; current = current.NextSibling)
            {
                this.Append(current, builder, string.Empty);
            }

            return builder.ToString().Trim();
        }

        private void AppendChildren(XmlNode node, StringBuilder builder, string listPrefix)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                this.Append(child, builder, listPrefix);
            }
        }

        private void Append(XmlNode node, StringBuilder builder, string listPrefix)
        {
            if (node is XmlText || node is XmlCDataSection || node is XmlWhitespace || node is XmlSignificantWhitespace)
            {
                builder.Append(node.Value);
                return;
            }

            if (node is not XmlElement element)
            {
                return;
            }

            switch (element.LocalName)
            {
                case "p":
                case "div":
                    this.AppendChildren(element, builder, listPrefix);
                    builder.Append("\n\n");
                    break;
                case "br":
                    builder.Append("  \n");
                    break;
                case "strong":
                case "b":
                    builder.Append("**");
                    this.AppendChildren(element, builder, listPrefix);
                    builder.Append("**");
                    break;
                case "em":
                case "i":
                    builder.Append('*');
                    this.AppendChildren(element, builder, listPrefix);
                    builder.Append('*');
                    break;
                case "code":
                    builder.Append('`');
                    this.AppendChildren(element, builder, listPrefix);
                    builder.Append('`');
                    break;
                case "pre":
                    builder.Append("```\n").Append(element.InnerText).Append("\n```\n\n");
                    break;
                case "a":
                    builder.Append('[');
                    this.AppendChildren(element, builder, listPrefix);
                    builder.Append("](").Append(element.GetAttribute("href")).Append(')');
                    break;
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                case "h6":
                    builder.Append('#', element.LocalName[1] - '0').Append(' ');
                    this.AppendChildren(element, builder, listPrefix);
                    builder.Append("\n\n");
                    break;
                case "ul":
                case "ol":
                    int number = 1;
                    foreach (XmlNode child in element.ChildNodes)
                    {
                        if (child is XmlElement item && item.LocalName == "li")
                        {
                            builder.Append(listPrefix).Append(element.LocalName == "ol" ? number++ + ". " : "- ");
                            this.AppendChildren(item, builder, listPrefix + "   ");
                            builder.Append('\n');
                        }
                    }

                    builder.Append('\n');
                    break;
                default:
                    this.AppendChildren(element, builder, listPrefix);
                    break;
            }
        }
    }
}
