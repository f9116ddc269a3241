/*
 * Reads a DDI file from disk and returns its items as a FragmentInstance. The file format is
 * detected from the namespace and local name of the root element. Each format then takes its own
 * path: DDI 3.1 fragments are streamed directly, while all other formats are first
 * schema-validated, then their identifiers are harmonized, and then they are deserialized. Every
 * gathered item is marked not dirty, and the top-level items are listed separately. Import layers
 * repository registration on top of Read, and the detected format is cached on the instance after
 * its first lookup.
 */
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Utility class to read a DDI file and return the Ddi items
    /// </summary>
    public class DdiReader : IDisposable
    {
        /// <summary>
        /// Cached detected format. The Format getter re-runs detection whenever this still equals
        /// Unknown.
        /// </summary>
        DdiFileFormat format;

        public string FileName { get; private set; }

        /// <summary>
        /// The only way to construct a reader, because the constructor is private. A null or empty
        /// path, or a path to a missing file, throws FileNotFoundException here instead of failing
        /// later in Read.
        /// </summary>
        public static DdiReader Create(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new FileNotFoundException("Can not find the DDI file", fileName);
            }

            return new DdiReader()
            {
                FileName = fileName
            };
        }

        DdiReader()
        {
        }

        /// <summary>
        /// Detection opens and parses the file. Since GetDdiFormat throws InvalidOperationException
        /// instead of returning Unknown, reading this property can throw for non-XML or
        /// unrecognized files.
        /// </summary>
        public DdiFileFormat Format
        {
            get
            {
                if (format == DdiFileFormat.Unknown)
                {
                    format = DdiReader.GetDdiFileFormat(FileName);
                }

                return format;
            }
        }

        public XDocument XmlDocument
        {
            get;
            set;
        }



        /// <summary>
        /// Returns false with error messages for expected failures. Messages from validation and
        /// identifier harmonization are merged in even when those steps succeed. fragmentInstance
        /// stays null on every failure path except those inside ReadFragments, which also leaves it
        /// null on error.
        /// </summary>
        public bool Read(out Ixvoria.Renbetra.Model.Utility.FragmentInstance fragmentInstance, out Collection<ResultMessage> messages)
        {
            fragmentInstance = null;
            messages = new Collection<ResultMessage>();

            if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
            {
                messages.Add(new ResultMessage(MessageType.Error, "File not found"));
                return false;
            }


            if (Format == DdiFileFormat.Unknown)
            {
                messages.Add(new ResultMessage(MessageType.Error, "File is not a known DDI file format."));
                return false;
            }


            // DDI 3.1 fragment files skip the validator entirely and go straight to the streaming
            // reader.
            if (Format == DdiFileFormat.Ddi31Fragment)
            {
                return ReadFragments(out fragmentInstance, messages);

            }

            var validator = new DdiValidator(FileName, Format);
            var valid = validator.Validate();
            messages.Merge(validator.ResultMessages);
            // XmlDocument is set from the validator before the validity check, so it is populated
            // even when Read returns false for an invalid file.
            this.XmlDocument = validator.ValidatedXDocument;
            if (!valid)
            {
                return false;
            }

            if (Format == DdiFileFormat.Ddi32 || Format == DdiFileFormat.Ddi32Fragment || Format == DdiFileFormat.Ddi33 || Format == DdiFileFormat.Ddi33Fragment)
            {
                // Ddi33Deserializer is assignable to this Ddi32Deserializer variable, so the 3.2
                // and 3.3 paths share the harmonize, instance and fragment calls below.
                Ddi32Deserializer deserializer = null;
                if (Format == DdiFileFormat.Ddi32 || Format == DdiFileFormat.Ddi32Fragment)
                {
                    deserializer = new Ddi32Deserializer();
                }
                else
                {
                    deserializer = new Ddi33Deserializer();
                }

                var result = deserializer.HarmonizeIdentifiers(this.XmlDocument, this.Format, null);
                messages.Merge(result.ResultMessages);

                if (!result.Success)
                {
                    return false;
                }


                if (Format == DdiFileFormat.Ddi32 || Format == DdiFileFormat.Ddi33)
                {
                    // For a full instance, the visitor collects every item reachable from the DDI
                    // instance. The instance itself is the single top-level item. IsDirty is
                    // cleared so that freshly read items do not appear modified.
                    var ddiInstance = deserializer.GetDdiInstance(XmlDocument.Root);
                    var itemGatherer = new ItemGathererVisitor() { RequirePopulation = true };
                    ddiInstance.Accept(itemGatherer);
                    fragmentInstance = new Ixvoria.Renbetra.Model.Utility.FragmentInstance();
                    foreach (var item in itemGatherer.FoundItems)
                    {
                        item.IsDirty = false;
                        fragmentInstance.Items.Add(item);
                    }
                    fragmentInstance.TopLevelItems.Add(ddiInstance);
                    return true;
                }
                else
                {
                    fragmentInstance = deserializer.LoadFragments(XmlDocument);
                    return true;
                }


            }

            else if (Format == DdiFileFormat.Ddi31)
            {
                // The 3.1 path works on the validator's XmlDocument (ValidatedXml) rather than the
                // XDocument used for 3.2 and 3.3.
                var document = validator.ValidatedXml;
                var deserializer = new DDIWorkflowDeserializer();
                var result = deserializer.HarmonizeIdentifiers(document.DocumentElement, document);
                messages.Merge(result.ResultMessages);
                if (!result.Success)
                {
                    return false;
                }
                var instance = deserializer.GetDdiInstance(document.DocumentElement);
                var itemGatherer = new ItemGathererVisitor() { RequirePopulation = true };
                instance.Accept(itemGatherer);
                fragmentInstance = new Ixvoria.Renbetra.Model.Utility.FragmentInstance();
                foreach (var item in itemGatherer.FoundItems)
                {
                    item.IsDirty = false;
                    fragmentInstance.Items.Add(item);
                }
                fragmentInstance.TopLevelItems.Add(instance);
                return true;
            }

            else if (Format == DdiFileFormat.Ddi25
                || Format == DdiFileFormat.Ddi26
                || Format == DdiFileFormat.Ddi2)
            {
                ProgressMonitor monitor = new ProgressMonitor();
                // DDI 2 content is imported with the model's default agency id and the current
                // multilingual culture, because the codebook carries no DDI 3 agency identifiers.
                Ddi2Deserializer deserializer = new Ddi2Deserializer(FileName, IdentifiableBase.DefaultAgencyId, MultilingualString.CurrentCulture);

                try
                {
                    var instance = deserializer.Import();
                    if (instance == null)
                    {
                        messages.Add(new ResultMessage() { Type = MessageType.Error, Text = "Could not import the DDI 2" });
                        return false;
                    }
                    // For DDI 2 the validator has already set XmlDocument; it is replaced here by
                    // the deserializer's document once the import succeeds.
                    this.XmlDocument = deserializer.Document;
                    var itemGatherer = new ItemGathererVisitor() { RequirePopulation = true };
                    instance.Accept(itemGatherer);
                    fragmentInstance = new Ixvoria.Renbetra.Model.Utility.FragmentInstance();
                    foreach (var item in itemGatherer.FoundItems)
                    {
                        item.IsDirty = false;
                        fragmentInstance.Items.Add(item);
                    }
                    fragmentInstance.TopLevelItems.Add(instance);
                    return true;
                }
                catch (Exception ex)
                {
                    // Only exceptions from the DDI 2 import block are turned into messages here.
                    // Exceptions raised by the validator or the 3.x deserializers propagate to the
                    // caller.
                    messages.Add(new ResultMessage() { Type = MessageType.Error, Text = ex.Message });
                    return false;
                }

                
            }
            else
            {
                return false;
            }



        }

        /// <summary>
        /// Every read item is registered with the repository in one call with default commit
        /// options. topLevelItems then lists only the top-level items identified by the reader.
        /// </summary>
        public bool Import(RepositoryClientBase client, out Collection<TypedIdTriple> topLevelItems, out Collection<ResultMessage> messages)
        {
            // When Read fails, topLevelItems stays null and messages holds Read's errors.
            Ixvoria.Renbetra.Model.Utility.FragmentInstance fragmentInstance = null;
            topLevelItems = null;
            if (!this.Read(out fragmentInstance, out messages))
            {
                return false;
            }

            // All read items are registered, not only the top-level ones, because the top-level
            // list is just a subset of Items.
            client.RegisterItems(fragmentInstance.Items, new CommitOptions());

            topLevelItems = new Collection<TypedIdTriple>();
            foreach (var item in fragmentInstance.TopLevelItems)
            {
                topLevelItems.Add(new TypedIdTriple(item.CompositeId, item.ItemType));
            }

            return true;
        }

        public static DdiFileFormat GetDdiFileFormat(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                return DdiReader.GetDdiFormatFromStream(stream);
            }
        }


        /// <summary>
        /// A null argument is read as empty content, avoiding the ArgumentNullException that
        /// StringReader would otherwise raise.
        /// </summary>
        public static DdiFileFormat GetDdiFormat(string xmlContent)
        {
            using (var reader = new StringReader(xmlContent ?? ""))
            {
                return GetDdiFormat(reader);
            }
        }

        public static DdiFileFormat GetDdiFormat(StringReader reader)
        {
            try
            {
                var readerSettings = new XmlReaderSettings();
                // Ignore skips DOCTYPE declarations instead of throwing on them, as the default
                // Prohibit setting would.
                readerSettings.DtdProcessing = DtdProcessing.Ignore;
                using (XmlReader xmlReader = XmlReader.Create(reader, readerSettings))
                {
                    return GetDdiFormat(xmlReader);
                }
            }
            catch (Exception ex)
            {
                // Every exception is wrapped here, including the unknown-schema and empty-file
                // errors from the inner method, so those also surface with the "not a valid XML
                // file" prefix.
                throw new InvalidOperationException("The file is not a valid XML file. " + ex.Message);
            }

        }



        public static DdiFileFormat GetDdiFormatFromStream(Stream stream)
        {

            try
            {
                var readerSettings = new XmlReaderSettings();
                readerSettings.DtdProcessing = DtdProcessing.Ignore;
                using (XmlReader xmlReader = XmlReader.Create(stream, readerSettings))
                {
                    return GetDdiFormat(xmlReader);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("The file is not a valid XML file. " + ex.Message);
            }
        }


        /// <summary>
        /// MoveToContent skips the XML declaration, comments and whitespace to reach the root
        /// element. The loop body always returns or throws on its first pass, so only the root is
        /// ever examined. Namespaces and names are compared case-insensitively. For example, a
        /// codeBook root in ddi:codebook:2_5 gives Ddi25, and a codeBook root in any other
        /// namespace, including none, gives Ddi2. A DDIInstance root in ddi:instance:3_2 gives
        /// Ddi32, while a known namespace with any other root name throws.
        /// </summary>
        static DdiFileFormat GetDdiFormat(XmlReader xmlReader)
        {
            while (xmlReader.MoveToContent() == XmlNodeType.Element)
            {
                var xmlnsUrl = xmlReader.NamespaceURI;
                var localName = xmlReader.LocalName;
                if (string.Compare(xmlnsUrl, "ddi:instance:3_1", true) == 0)
                {
                    if (string.Compare(localName, "DDIInstance", true) == 0)
                    {
                        return DdiFileFormat.Ddi31;
                    }
                    else if (string.Compare(localName, "FragmentInstance", true) == 0)
                    {
                        return DdiFileFormat.Ddi31Fragment;
                    }


                }
                else if (string.Compare(xmlnsUrl, "ddi:instance:3_2", true) == 0)
                {
                    if (string.Compare(localName, "DDIInstance", true) == 0)
                    {
                        return DdiFileFormat.Ddi32;
                    }
                    else if (string.Compare(localName, "FragmentInstance", true) == 0)
                    {
                        return DdiFileFormat.Ddi32Fragment;
                    }


                }
                else if (string.Compare(xmlnsUrl, "ddi:instance:3_3", true) == 0)
                {
                    if (string.Compare(localName, "DDIInstance", true) == 0)
                    {
                        return DdiFileFormat.Ddi33;
                    }
                    else if (string.Compare(localName, "FragmentInstance", true) == 0)
                    {
                        return DdiFileFormat.Ddi33Fragment;
                    }


                }
                else if (string.Compare(xmlnsUrl, "ddi:codebook:2_5", true) == 0)
                {
                    if (string.Compare(localName, "codeBook", true) == 0)
                    {
                        return DdiFileFormat.Ddi25;
                    }
                }
                else if (string.Compare(xmlnsUrl, "ddi:codebook:2_6", true) == 0)
                {
                    if (string.Compare(localName, "codeBook", true) == 0)
                    {
                        return DdiFileFormat.Ddi26;
                    }
                }
                else
                {
                    if (string.Compare(localName, "codeBook", true) == 0)
                    {
                        return DdiFileFormat.Ddi2;
                    }
                }
                throw new InvalidOperationException("The xml file does not use a known DDI schema.");

            }

            // Reached when the first content node is not an element, for example at the end of the
            // input.
            throw new InvalidOperationException("The xml file was empty.");
        }

        /// <summary>
        /// Streams all items from the file, then marks as top-level those whose composite id
        /// appears in the reader's top-level references. Any exception becomes an error message
        /// with a null result and false.
        /// </summary>
        bool ReadFragments(out Ixvoria.Renbetra.Model.Utility.FragmentInstance fragmentInstance, Collection<ResultMessage> messages)
        {
            try
            {
                var streamReader = new StreamingFragmentReader(this.FileName);

                fragmentInstance = new Ixvoria.Renbetra.Model.Utility.FragmentInstance();

                foreach (var item in streamReader.GetItemStream())
                {
                    fragmentInstance.Items.Add(item);
                }

                var topLevelRefences = streamReader.TopLevelReferences;

                // Figure out the top level items
                foreach (var item in fragmentInstance.Items)
                {
                    item.IsDirty = false;

                    if (topLevelRefences.Contains(item.CompositeId))
                    {
                        fragmentInstance.TopLevelItems.Add(item);
                    }
                }


                // If no item matched a top-level reference, the first read item stands in as the
                // only top-level item. An empty file yields no top-level items.
                if (fragmentInstance.TopLevelItems.Count == 0 && fragmentInstance.Items.Count > 0)
                {
                    fragmentInstance.TopLevelItems.Add(fragmentInstance.Items[0]);
                }

                return true;
            }
            catch (Exception ex)
            {
                messages.Add(new ResultMessage() { Type = MessageType.Error, Text = "Error processing the fragment file. Please be sure it validates with the bugfix extended DDI schema." + ex.Message });
            }

            fragmentInstance = null;
            return false;
        }



        public event System.ComponentModel.ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Converts a count into a rounded percentage. For example, 3 of 4 gives 75, and 1 of 3
        /// gives 33.33, which rounds to 33. A zero total or zero completed count reports 0
        /// directly, which keeps a zero divisor from producing a non-finite value that
        /// Convert.ToInt32 would reject.
        /// </summary>
        void ReportProgress(int completed, int total, object userState)
        {
            if (total == 0 || completed == 0)
            {
                ReportProgress(0, userState);
                return;
            }

            var percentage = ((completed / (double)total) * 100);
            this.ReportProgress(Convert.ToInt32(percentage), userState);
        }

        void ReportProgress(int percent, object userState)
        {
            ProgressChanged?.Invoke(this, new System.ComponentModel.ProgressChangedEventArgs(percent, userState));
        }

        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The reader holds no disposable resources itself. The flag only makes repeated calls
        /// return early, and the virtual method follows the standard dispose pattern for
        /// subclasses.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            disposed = true;
        }
    }
}
