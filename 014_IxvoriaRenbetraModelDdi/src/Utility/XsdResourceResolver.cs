/*
 * An XmlUrlResolver that serves schema files from the embedded resources of a given assembly. The
 * constructor picks a resource-name prefix from the DDI format and throws NotSupportedException
 * for DDI 3.1 fragments and for unrecognized formats. GetEntity maps each file URI to that prefix
 * plus the bare file name, inserting "XHTML." when the URI contains that text, and returns the
 * matching manifest stream. Non-file URIs yield null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Resolves local references to XSD resources.
    /// </summary>
    public class XsdResourceResolver : XmlUrlResolver
    {
        private readonly Assembly _resourceAssembly;
        private readonly string prefix;


        public XsdResourceResolver(Assembly resourceAssembly, DdiFileFormat format)
        {


            _resourceAssembly = resourceAssembly;

            // The DDI 3.3 and 3.2 fragment formats share the prefix of their full format.
            if (format == DdiFileFormat.Ddi33 || format == DdiFileFormat.Ddi33Fragment)
            {
                prefix = "Ixvoria.Renbetra.Model.Ddi.Schema.Ddi33.";
            }
            else if (format == DdiFileFormat.Ddi32 || format == DdiFileFormat.Ddi32Fragment)
            {
                prefix = "Ixvoria.Renbetra.Model.Ddi.Schema.Ddi32.";
            }
            else if (format == DdiFileFormat.Ddi31)
            {
                prefix = "Ixvoria.Renbetra.Model.Ddi.Schema.Ddi31.";
            }
            else if (format == DdiFileFormat.Ddi25)
            {
                prefix = "Ixvoria.Renbetra.Model.Ddi.Schema.Ddi25.";
            }
            else if (format == DdiFileFormat.Ddi26)
            {
                prefix = "Ixvoria.Renbetra.Model.Ddi.Schema.Ddi26.";
            }
            else if (format == DdiFileFormat.Ddi31Fragment)
            {
                throw new NotSupportedException("No schema exists for DDI 3.1 Fragments");
            }
            else
            {
                throw new NotSupportedException("Unknown DDI file type. Can not find FileFormat.");
            }
        }

        /// <summary>
        /// Exposes the prefix chosen in the constructor, so callers see the resource namespace
        /// schema lookups will use.
        /// </summary>
        public string Prefix
        {
            get
            {
                return prefix;
            }
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            if (absoluteUri.IsFile)
            {
                // This is an XSD file.

                // Extract the file name from the URI.
                var name = System.IO.Path.GetFileName(absoluteUri.AbsolutePath);

                if (absoluteUri.ToString().Contains("XHTML"))
                {
                    name = prefix + "XHTML." + name;
                }
                else {
                    name = prefix + name;
                }

                // GetManifestResourceStream returns null when no resource has that name, so a
                // missing schema surfaces as a null entity.
                return _resourceAssembly.GetManifestResourceStream(name);
            }
            else
            {
                return null;
            }
        }
    }
}
