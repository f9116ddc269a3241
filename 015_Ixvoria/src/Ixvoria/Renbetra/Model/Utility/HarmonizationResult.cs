/*
 * Collects findings about an XML document in three lists, errors, warnings and informational
 * messages, each entry a HarmonizationError with a message, an optional line number and an XPath.
 * Each severity has overloads for an XmlNode, an XElement or raw values. The node overloads work
 * out the XPath with the FindXPath extensions and, for XElement, the line from IXmlLineInfo, then
 * forward to the raw-value overload. ResultMessages merges all three lists into ResultMessage
 * objects.
 */
using System;
using Serilog;
using Serilog.Context;
using Serilog.Events;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;

namespace Ixvoria.Renbetra.Model.Utility
{
    public class HarmonizationResult
    {
        public HarmonizationResult()
        {
            Errors = new Collection<HarmonizationError>();
            Warnings = new Collection<HarmonizationError>();
            Messages = new Collection<HarmonizationError>();
        }

        /// <summary>
        /// Critical errors as defined by the schema  or meta-schema.  The document
        /// will not validate and therefore must be fixed to conform.
        /// </summary>
        public Collection<HarmonizationError> Errors { get; private set; }

        /// <summary>
        /// Warnings such as: A required property is missing from a document
        /// that cannot be "defaulted" in by the loader code. Or: Some
        /// other likely problem.
        /// </summary>
        public Collection<HarmonizationError> Warnings { get; private set; }

        /// <summary>
        /// Informational messages on how the content has been handled.
        /// </summary>
        public Collection<HarmonizationError> Messages { get; private set; }

        /// <summary>
        /// A plain settable flag. Nothing here computes it from Errors, so callers must set it
        /// themselves.
        /// </summary>
        public bool Success { get; set; }

        public long ItemsRenamed { get; set; }

        public void AddError(string message, XmlNode node)
        {

            // DOM nodes give no line information here, so the line stays null. The XPath is null
            // when FindXPath cannot build a path for that node type.
            AddError(message, null, node.FindXPath());
        }

        public void AddError(string message, System.Xml.Linq.XElement element)
        {
            int? line = null;
            // Line information exists only if the XML was loaded with line info enabled, such as
            // LoadOptions.SetLineInfo. Otherwise the line stays null.
            if (((IXmlLineInfo)element).HasLineInfo())
            {
                line = ((IXmlLineInfo)element).LineNumber;
            }
            AddError(message, line, element.FindXPath());
        }

        public void AddError(string message, int? lineNumber = null, string xpath = null)
        {
            var item = new HarmonizationError()
            {
                Type       = MessageType.Error,
                Message    = message,
                LineNumber = lineNumber,
                XPath      = xpath
            };
            Errors.Add(item);
        }

        public void AddWarning(string message, XmlNode node)
        {
            // Like AddError: no line number, and the XPath may be null.
            AddWarning(message, null, node.FindXPath());
        }

        public void AddWarning(string message, System.Xml.Linq.XElement element)
        {
            int? line = null;
            if (((IXmlLineInfo)element).HasLineInfo())
            {
                line = ((IXmlLineInfo)element).LineNumber;
            }
            // FindXPath on an XElement throws ArgumentNullException for a null element, but a
            // detached element just gets a path without indexes.
            AddWarning(message, line, element.FindXPath());
        }

        public void AddWarning(string message, int? lineNumber = null, string xpath = null)
        {
            var item = new HarmonizationError()
            {
                Type       = MessageType.Warning,
                Message    = message,
                LineNumber = lineNumber,
                XPath      = xpath
            };
            Warnings.Add(item);
        }

        public void AddMessage(string message, XmlNode node)
        {
            AddMessage(message, null, node.FindXPath());
        }

        public void AddMessage(string message, System.Xml.Linq.XElement element)
        {
            int? line = null;
            if (((IXmlLineInfo)element).HasLineInfo())
            {
                line = ((IXmlLineInfo)element).LineNumber;
            }
            AddMessage(message, line, element.FindXPath());
        }

        /// <summary>
        /// Every overload for informational messages ends here, so the entry is always typed as
        /// Message.
        /// </summary>
        public void AddMessage(string message, int? lineNumber = null, string xpath = null)
        {
            var item = new HarmonizationError()
            {
                Type       = MessageType.Message,
                Message    = message,
                LineNumber = lineNumber,
                XPath      = xpath
            };
            Messages.Add(item);
        }

        public System.Collections.ObjectModel.Collection<ResultMessage> ResultMessages
        {
            get
            {
                // A new collection is built on every read, with errors first, then warnings, then
                // messages. Adding to or removing from the returned collection does not change
                // this result.
                var messages = new Collection<ResultMessage>();
                foreach (HarmonizationError error in this.Errors)
                {
                    messages.Add(new ResultMessage() { Type = MessageType.Error, Text = error.ToString() });
                }
                foreach (HarmonizationError warning in this.Warnings)
                {
                    messages.Add(new ResultMessage() { Type = MessageType.Warning, Text = warning.ToString() });
                }
                foreach (HarmonizationError message in this.Messages)
                {
                    messages.Add(new ResultMessage() { Type = MessageType.Message, Text = message.ToString() });
                }
                return messages;
            }
        }
    }

    /// <summary>
    /// One recorded finding. Type is set to match the list the entry is stored in.
    /// </summary>
    public class HarmonizationError
    {
        /// <summary>
        /// The text of the error, warning or message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The XPath of the node to which this error relates.
        /// </summary>
        public string XPath { get; set; }

        public int? LineNumber { get; set; }

        public MessageType Type { get; set; }

        public override string ToString()
        {
            // The enum name becomes the prefix. Type Error with message "x" and XPath "/a[1]"
            // gives "Error validating file: x /a[1]"; a null XPath leaves a trailing space.
            return string.Format(Enum.GetName(typeof(MessageType), Type) + " validating file: {0} {1}", Message, XPath);
        }
    }
}
