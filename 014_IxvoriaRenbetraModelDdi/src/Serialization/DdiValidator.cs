/*
 * Validates a DDI file on disk against XML schemas loaded from embedded resources, choosing the
 * schema and the loader by the file's DDI format. Validate detects the format when it is Unknown,
 * then loads DDI 3.1, 2.5 and 2.6 into an XmlDocument and DDI 3.2 and 3.3 (including fragments)
 * into an XDocument with line info, skips DDI 2 and DDI 3.1 fragments with an info message, and
 * throws for any other format. Schema errors and warnings reach xml_ValidationEventHandler and
 * collect in lists, while schema-loading, detection and parsing failures go to the general errors.
 * ResultMessages flattens all of these into one collection. The lists are never cleared, so
 * calling Validate again on the same instance adds to the earlier results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public class DdiValidator
{
    private string fileName;
    public DdiFileFormat FileFormat { get; set; }
    private readonly List<XmlSchemaException> errorsField = [];
    private readonly List<Exception> generalErrorsField = [];
    private readonly List<XmlSchemaException> warningsField = [];

    /// <summary>
    /// Only filled when Validate skips schema validation for a format that has no schema.
    /// </summary>
    private Collection<ResultMessage> infoMessages = [];

    /// <summary>
    /// Leaving fileFormat as Unknown makes Validate detect the format from the file before choosing
    /// a schema.
    /// </summary>
    public DdiValidator(string fileName, DdiFileFormat fileFormat = DdiFileFormat.Unknown)
    {
        this.fileName = fileName;
        FileFormat = fileFormat;
    }

    public string FileName
    {
        get { return fileName; }
    }

    public ReadOnlyCollection<XmlSchemaException> Errors
    {
        get { return errorsField.AsReadOnly(); }
    }

    public ReadOnlyCollection<XmlSchemaException> Warnings
    {
        get { return warningsField.AsReadOnly(); }
    }

    public ReadOnlyCollection<Exception> GeneralErrors
    {
        get { return generalErrorsField.AsReadOnly(); }
    }

    public XmlDocument? ValidatedXml { get; set; }
    public XDocument ValidatedXDocument { get; set; }

    private bool ValidateXmlDocument()
    {
        XmlSchemaSet schemaSet;

        // A missing or empty path returns false without adding anything to any list, so
        // ResultMessages is empty even though validation failed.
        if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
        {
            return false;
        }

        try
        {
            // Any failure while building the schema set is recorded as a general error instead of
            // being thrown to the caller.
            schemaSet = GetSchema(FileFormat);
        }
        catch (Exception ex)
        {
            Logger.Instance.Log.Warn("Could not load the DDI schemas for validation. " +
                                     Enum.GetName(typeof(DdiFileFormat), FileFormat));
            generalErrorsField.Add(ex);
            return false;
        }

        XmlReaderSettings settings = new()
        {
            ValidationType = ValidationType.Schema,
            Schemas = schemaSet,
            ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings
        };
        // With a handler attached, schema violations are passed to it and collected instead of
        // stopping the load; malformed XML still throws and is caught below.
        settings.ValidationEventHandler += xml_ValidationEventHandler;
        settings.IgnoreWhitespace = true;
        settings.ConformanceLevel = ConformanceLevel.Document;

        try
        {
            var xmlDoc = new XmlDocument { PreserveWhitespace = false };

            using (var reader = XmlReader.Create(FileName, settings))
            {
                xmlDoc.Load(reader);
            }

            // The document is kept even when schema errors were found; it stays unset only when
            // loading throws.
            ValidatedXml = xmlDoc;
        }
        catch (Exception ex)
        {
            Logger.Instance.Log.Warn("Could not load the file or XML instance for DDI validation.");
            generalErrorsField.Add(ex);
            return false;
        }

        // For example, one error and three warnings give "DDI Validation of file.xml found 1 error
        // and 3 warnings."
        string message = string.Format(CultureInfo.CurrentUICulture,
            "DDI Validation of {0} found {1} {2} and {3} {4}.",
            Path.GetFileName(FileName),
            Errors.Count,
            (Errors.Count == 1) ? "error" : "errors",
            Warnings.Count,
            (Warnings.Count == 1) ? "warning" : "warnings");

        Logger.Instance.Log.Info(message);

        // Warnings do not make validation fail; only schema errors do.
        return errorsField.Count == 0;
    }

    /// <summary>
    /// Works like ValidateXmlDocument but keeps whitespace, records line info on the XDocument, and
    /// logs no warning when loading fails.
    /// </summary>
    private bool ValidateXDocument()
    {
        XmlSchemaSet schemaSet;

        if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
        {
            return false;
        }

        try
        {
            schemaSet = GetSchema(FileFormat);
        }
        catch (Exception ex)
        {
            Logger.Instance.Log.Warn("Could not load the DDI schemas for validation: " +
                                     Enum.GetName(typeof(DdiFileFormat), FileFormat));
            generalErrorsField.Add(ex);
            return false;
        }

        XmlReaderSettings settings = new()
        {
            ValidationType = ValidationType.Schema,
            Schemas = schemaSet,
            ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings
        };
        settings.ValidationEventHandler += xml_ValidationEventHandler;

        try
        {
            using (var reader = XmlReader.Create(fileName, settings))
            {
                var doc = XDocument.Load(reader, LoadOptions.SetLineInfo);
                ValidatedXDocument = doc;
            }
        }
        catch (Exception ex)
        {
            generalErrorsField.Add(ex);
            return false;
        }

        string message = string.Format(CultureInfo.CurrentUICulture,
            "DDI Validation of {0} found {1} {2} and {3} {4}.",
            Path.GetFileName(FileName),
            Errors.Count,
            (Errors.Count == 1) ? "error" : "errors",
            Warnings.Count,
            (Warnings.Count == 1) ? "warning" : "warnings");

        Logger.Instance.Log.Info(message);

        return errorsField.Count == 0;
    }

    /// <summary>
    /// Sorts each validation event by severity into the error or warning list, which later drive
    /// the return value and ResultMessages.
    /// </summary>
    private void xml_ValidationEventHandler(object sender, ValidationEventArgs e)
    {
        var levelStr = string.Empty;

        if (e.Severity == XmlSeverityType.Error)
        {
            errorsField.Add(e.Exception);
            levelStr = "error";
        }
        else if (e.Severity == XmlSeverityType.Warning)
        {
            warningsField.Add(e.Exception);
            levelStr = "warning";
        }

        Logger.Instance.Log.Debug(
            $"Validation {levelStr} at {e.Exception.LineNumber}:{e.Exception.LinePosition}: {e.Message}");
    }

    private void xmlSchemaSet_ValidationEventHandler(object sender, ValidationEventArgs e)
    {
    }

    /// <summary>
    /// The resolver is tied to this assembly and the requested version, so schema includes and
    /// imports are read from embedded resources under the same Prefix as the root file. DDI 2.5 and
    /// 2.6 use codebook.xsd as the root and all other versions use instance.xsd. Compile resolves
    /// the whole set, and any exception is left to the caller.
    /// </summary>
    public static XmlSchemaSet GetSchema(DdiFileFormat version)
    {
        var xmlSchemaSet = new XmlSchemaSet();
        var xsdResourceResolver = new XsdResourceResolver(Assembly.GetExecutingAssembly(), version);
        xmlSchemaSet.XmlResolver = xsdResourceResolver;

        string schemaFile = "instance.xsd";

        if (version == DdiFileFormat.Ddi25 || version == DdiFileFormat.Ddi26)
        {
            schemaFile = "codebook.xsd";
        }

        using (var schemaStream = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream(xsdResourceResolver.Prefix + schemaFile))
        {
            var schema = XmlSchema.Read(schemaStream, null);
            xmlSchemaSet.Add(schema);
        }

        xmlSchemaSet.Compile();

        return xmlSchemaSet;
    }

    public bool Validate()
    {
        if (FileFormat == DdiFileFormat.Unknown)
        {
            try
            {
                // If detection fails, the exception is recorded, FileFormat stays Unknown and no
                // schema is tried.
                FileFormat = DdiReader.GetDdiFileFormat(fileName);
            }
            catch (Exception ex)
            {
                generalErrorsField.Add(ex);
                return false;
            }
        }

        if (FileFormat == DdiFileFormat.Ddi31)
        {
            // This uses the .XML version.
            return ValidateXmlDocument();
        }

        if (FileFormat == DdiFileFormat.Ddi32 ||
            FileFormat == DdiFileFormat.Ddi32Fragment ||
            FileFormat == DdiFileFormat.Ddi33 ||
            FileFormat == DdiFileFormat.Ddi33Fragment)
        {
            return ValidateXDocument();
        }

        if (FileFormat == DdiFileFormat.Ddi25 || FileFormat == DdiFileFormat.Ddi26)
        {
            return ValidateXmlDocument();
        }

        // Returns true because no schema check ran, not because the file was checked.
        if (FileFormat == DdiFileFormat.Ddi2)
        {
            infoMessages.Add(new ResultMessage(MessageType.Info,
                "No schema exists for the DDI 1.x or 2.x format before 2.5, schema validation skipped."));
            return true;
        }

        if (FileFormat == DdiFileFormat.Ddi31Fragment)
        {
            // No schema to validate against.
            infoMessages.Add(new ResultMessage(MessageType.Info,
                "No schema exists for the DDI 3.1 Fragment format, schema validation skipped."));
            return true;
        }

        // Any format value not matched above ends here and throws instead of returning false.
        throw new InvalidOperationException("No schema exists for this format.");
    }
    /// <summary>
        /// Gets a list of all result messages.
        /// </summary>
        public Collection<ResultMessage> ResultMessages
        {
            get
            {
                Collection<ResultMessage> messages = new Collection<ResultMessage>();

                foreach (XmlSchemaException ex in Errors)
                {
                    string msg = $"{"Error"}: at {ex.LineNumber.ToString()}:{ex.LinePosition.ToString()}: {ex.Message}";
                    messages.Add(new ResultMessage { Type = MessageType.Error, Text = msg });
                }

                foreach (XmlSchemaException ex in Warnings)
                {
                    string msg = $"{"Warning"}: at {ex.LineNumber.ToString()}:{ex.LinePosition.ToString()}: {ex.Message}";
                    messages.Add(new ResultMessage { Type = MessageType.Warning, Text = msg });
                }

                foreach (Exception ex in GeneralErrors)
                {
                    // General errors carry no position, so the text names the file instead, for
                    // example "Error validating file data.xml: " plus the exception message.
                    string msg = string.Format("{0} {1}: {2}", "Error validating file", fileName, ex.Message);
                    messages.Add(new ResultMessage { Type = MessageType.Error, Text = msg });
                }

                messages.Merge(infoMessages);

                return messages;
            }
        }
}
