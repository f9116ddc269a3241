/*
 * Streams DDI fragment documents one fragment element at a time instead of loading the whole file.
 * The constructor opens a single forward-only XmlReader and chooses one of three deserializers
 * from the root element's namespace, and every reading method branches on that choice. Each stream
 * method advances the same reader from the root, turning Fragment elements into items and
 * TopLevelReference elements into references collected in a shared list. GetItemStreamAsync splits
 * this into a parsing task and a parallel conversion task joined by bounded channels. The reader
 * is consumed by whichever stream method is enumerated first.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Xml;
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Ddi.Compat;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Owns the XmlReader opened in the constructor and releases it in Dispose.
    /// </summary>
    public class StreamingFragmentReader : IDisposable
    {
        /// <summary>
        /// Left positioned on the root element by the constructor; every stream method continues
        /// from wherever this reader currently is.
        /// </summary>
        private XmlReader xmlReader = null;
        /// <summary>
        /// Assigned only in the constructor; every deserializer and formatter branch below keys on
        /// it.
        /// </summary>
        public DdiFileFormat FormatDetected { get; private set; }
        /// <summary>
        /// Becomes true as soon as the first Fragment element is met, not when the stream ends.
        /// </summary>
        private bool TopLevelItemsProcessed { get; set; }
        /// <summary>
        /// Filled as a side effect of enumerating a stream; in the async path it is added to from
        /// the background parsing task.
        /// </summary>
        List<IdentifierTriple> topLevelReferences = new();

        /// <summary>
        /// Throws InvalidOperationException when the root is not a FragmentInstance element in one
        /// of the three recognised namespaces.
        /// </summary>
        public StreamingFragmentReader(string inputUri)
        {
            xmlReader = XmlReader.Create(inputUri);

            // MoveToContent skips the declaration, comments and whitespace, so the check looks at
            // the real root element.
            if (xmlReader.MoveToContent() == XmlNodeType.Element)
            {
                var nameSpace = xmlReader.NamespaceURI;
                var name = xmlReader.LocalName;
                FormatDetected = DdiFileFormat.Unknown;
                // Both the local name and the namespace are compared case-insensitively, so
                // "fragmentinstance" in "DDI:INSTANCE:3_2" still counts as a 3.2 fragment.
                if (string.Compare(name, "FragmentInstance", true) == 0)
                {
                    if (string.Compare(nameSpace, "ddi:instance:3_1", true) == 0)
                    {
                        FormatDetected = DdiFileFormat.Ddi31Fragment;
                    }
                    else if (string.Compare(nameSpace, "ddi:instance:3_2", true) == 0)
                    {
                        FormatDetected = DdiFileFormat.Ddi32Fragment;
                    }
                    else if (string.Compare(nameSpace, "ddi:instance:3_3", true) == 0)
                    {
                        FormatDetected = DdiFileFormat.Ddi33Fragment;
                    }
                }
            }

            // A FragmentInstance element in any other namespace also lands here, because the
            // namespace checks leave Unknown in place.
            if (FormatDetected == DdiFileFormat.Unknown)
            {
                Logger.Instance.Log.Warn($"Unknown XML DDI Fragment file.");
                throw new InvalidOperationException("Unknown XML DDI Fragment file.");
            }
        }

        /// <summary>
        /// Only available once a stream has been enumerated at least as far as the first Fragment
        /// element.
        /// </summary>
        public ReadOnlyCollection<IdentifierTriple> TopLevelReferences
        {
            get
            {
                if (!TopLevelItemsProcessed)
                {
                    throw new InvalidOperationException("Item Stream must be processed before top level items list");
                }
                // The wrapper reads the live list, so references met later in the stream appear in
                // a collection obtained earlier.
                return new ReadOnlyCollection<IdentifierTriple>(topLevelReferences);
            }
        }

        /// <summary>
        /// Uses the deserializer's own cache for the whole stream.
        /// </summary>
        public IEnumerable<IVersionable> GetItemStream() => GetItemStream(true);

        /// <summary>
        /// Lazy iterator: nothing is read until enumeration starts, and each yielded item is built
        /// from the element just read.
        /// </summary>
        public IEnumerable<IVersionable> GetItemStream(bool useItemCache)
        {
            DdiItemFormatter formatter = new DdiItemFormatter();
            DDIWorkflowDeserializer deserializer31 = null;
            Ddi32Deserializer deserializer32 = null;
            Ddi33Deserializer deserializer33 = null;
            // Only the deserializer matching the detected format is created; the other two stay
            // null and are never used on this path.
            if (FormatDetected == DdiFileFormat.Ddi31Fragment)
            {
                deserializer31 = new DDIWorkflowDeserializer();
            }
            else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
            {
                deserializer32 = new Ddi32Deserializer();
            }
            else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
            {
                deserializer33 = new Ddi33Deserializer();
            }

            // Steps from the root FragmentInstance into its content, so the root itself is never
            // treated as an item.
            xmlReader.Read();
            while (!xmlReader.EOF)
            {
                // With caching off, a fresh ItemCache is given to the deserializer on every loop
                // pass, so nothing resolved for one fragment is reused for the next.
                if (!useItemCache)
                {
                    if (FormatDetected == DdiFileFormat.Ddi31Fragment)
                    {
                        deserializer31.ItemCache = new ItemCache();
                    }
                    else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
                    {
                        deserializer32.ItemCache = new ItemCache();
                    }
                    else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
                    {
                        deserializer33.ItemCache = new ItemCache();
                    }
                }

                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    // Element names are compared exactly and without a namespace, unlike the
                    // case-insensitive root check.
                    if (xmlReader.LocalName == "Fragment")
                    {
                        TopLevelItemsProcessed = true;
                        // ReadFrom consumes the whole element subtree and leaves the reader on the
                        // node after its end tag, so no extra Read is needed in this branch.
                        if (XNode.ReadFrom(xmlReader) is XElement item)
                        {
                            IVersionable version = null;
                            if (FormatDetected == DdiFileFormat.Ddi31Fragment)
                            {
                                // The 3.1 formatter takes an XmlNode, so the element is written
                                // out as text and parsed again; its output has no declaration, so
                                // FirstChild is the fragment element itself.
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(item.ToString());
                                var node = doc.FirstChild;
                                version = formatter.GetItem(node, deserializer31);
                                // The reader is already past this element, so continuing drops the
                                // item without yielding it.
                                if (version is Ddi31LogicalRecord || version is Ddi31RecordRelationship)
                                {
                                    // skip logical records
                                    continue;
                                }
                            }
                            else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
                            {
                                version = formatter.GetItem(item, deserializer32);
                            }
                            else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
                            {
                                version = formatter.GetItem(item, deserializer33);
                            }
                            yield return version;
                        }
                    }
                    else if (xmlReader.LocalName == "TopLevelReference")
                    {
                        // References are parsed with the same deserializer as items and stored
                        // rather than yielded.
                        var el = XNode.ReadFrom(xmlReader) as XElement;
                        if (FormatDetected == DdiFileFormat.Ddi31Fragment)
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(el.ToString());
                            var node = doc.FirstChild;
                            var r = deserializer31.GetReferenceType(node);
                            topLevelReferences.Add(r);
                        }
                        else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
                        {
                            var r = deserializer32.GetReference(el);
                            topLevelReferences.Add(r);
                        }
                        else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
                        {
                            var r = deserializer33.GetReference(el);
                            topLevelReferences.Add(r);
                        }
                    }
                }
                else
                {
                    // Whitespace, text and end tags are stepped over one node at a time; element
                    // branches advance through ReadFrom instead.
                    xmlReader.Read();
                    continue;
                }
            }
        }

        /// <summary>
        /// Output order can differ from document order, because conversion runs on several workers
        /// at once. The cancellation token also receives any token passed through WithCancellation.
        /// </summary>
        public async IAsyncEnumerable<RepositoryItem> GetItemStreamAsync(
            bool useItemCache,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Bounded capacity makes the parser wait once 10000 parsed elements are waiting for
            // conversion, which caps memory on large files.
            var elementsChannel = Channel.CreateBounded<XElement>(
                new BoundedChannelOptions(10000)
                {
                    SingleWriter = true,
                });
            // The same bound applies between the converters and this method's consumer.
            var versionableChannel = Channel.CreateBounded<RepositoryItem>(
                new BoundedChannelOptions(10000)
                {                    
                    SingleReader = true,
                });

            // As long as channel writes finish at once, this call keeps parsing on the caller's
            // thread until a write must wait on a full channel or the file ends, and only then
            // returns.
            var writerTask = WriteElementsToChannel(elementsChannel, useItemCache, cancellationToken);
            // Reads until the element channel is completed by the parser, then completes the item
            // channel so the loop below can finish.
            var processingTask = ConvertElementsToItems(elementsChannel, versionableChannel, useItemCache, cancellationToken);

            // If either background task fails, its exception is passed along through channel
            // completion and rethrown here.
            await foreach (var p in versionableChannel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return p;
            }

            // Ensure all background work is finished
            await Task.WhenAll(processingTask, writerTask);
        }

        /// <summary>
        /// Each element taken from the channel becomes a RepositoryItem that keeps both the raw XML
        /// text and the deserialized object.
        /// </summary>
        async Task ConvertElementsToItems(
            Channel<XElement> elementsChannel,
            Channel<RepositoryItem> versionableChannel,
            bool useItemCache,
            CancellationToken cancellationToken)
        {
            // Producer: Process elements in parallel and write to versionableChannel
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount,
            };

            // One collection instance is handed to every item created here, so all items share the
            // same Notes object.
            var emptyNotes = new Collection<Note>();

            // These deserializers are separate from the ones the parser uses for references, and a
            // single instance of each is shared by all workers.
            DdiItemFormatter formatter = new DdiItemFormatter();
            DDIWorkflowDeserializer deserializer31 = null;
            Ddi32Deserializer deserializer32 = null;
            Ddi33Deserializer deserializer33 = null;
            if (FormatDetected == DdiFileFormat.Ddi31Fragment)
            {
                deserializer31 = new DDIWorkflowDeserializer();
                // With caching off, a NullItemCache is set once for the whole run rather than per
                // element.
                if (!useItemCache)
                {
                    deserializer31.ItemCache = new NullItemCache();
                }
            }
            else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
            {
                deserializer32 = new Ddi32Deserializer();
                if (!useItemCache)
                {
                    deserializer32.ItemCache = new NullItemCache();
                }
            }
            else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
            {
                deserializer33 = new Ddi33Deserializer();
                if (!useItemCache)
                {
                    deserializer33.ItemCache = new NullItemCache();
                }
            }

            try
            {
            // Runs until the parser completes the element channel; a failure completing that
            // channel surfaces here as an exception.
            await Parallel.ForEachAsync(
                elementsChannel.Reader.ReadAllAsync(cancellationToken),
                parallelOptions,
                async (element, token) =>
            {
                    if (element != null)
                    {
                        IVersionable version = null;
                        // Ddi33 is only a starting value; each format branch overwrites it with
                        // its own format id.
                        Guid itemFormat = RepositoryFormats.Ddi33;
                        if (FormatDetected == DdiFileFormat.Ddi31Fragment)
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(element.ToString());
                            var node = doc.FirstChild;
                            version = formatter.GetItem(node, deserializer31);
                            itemFormat = RepositoryFormats.Ddi31;
                            // Returning from the lambda drops this element; the remaining elements
                            // still go through the other workers.
                            if (version is Ddi31LogicalRecord || version is Ddi31RecordRelationship)
                            {
                                // skip logical records
                                return;
                            }
                        }
                        else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
                        {
                            version = formatter.GetItem(element, deserializer32);
                            itemFormat = RepositoryFormats.Ddi32;
                        }
                        else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
                        {
                            version = formatter.GetItem(element, deserializer33);
                            itemFormat = RepositoryFormats.Ddi33;
                        }
                        // Item holds the fragment's XML text as read, and the deserialized object
                        // is kept in Tag.
                        var p = new RepositoryItem()
                        {
                            CompositeId = version.CompositeId,
                            Item = element.ToString(),
                            ItemType = version.ItemType,
                            ItemFormat = itemFormat,
                            IsPublished = version.IsPublished,
                            Notes = emptyNotes,
                            VersionDate = version.VersionDate,
                            VersionRationale = version.VersionRationale,
                            VersionResponsibility = version.VersionResponsibility,
                            Tag = version
                        };

                        // Waits while the item channel is full, so a slow consumer holds back
                        // every worker.
                        await versionableChannel.Writer.WriteAsync(p, token);
                    }
            });
            }
            catch (Exception ex)
            {
                // Completing with the exception makes the consumer's ReadAllAsync throw it instead
                // of waiting forever.
                versionableChannel.Writer.Complete(ex);
                throw;
            }

            // Normal completion ends the consumer's await foreach.
            versionableChannel.Writer.Complete();
        }


        /// <summary>
        /// The only code in the async path that moves the reader; it produces elements for the
        /// converters and stores top-level references itself.
        /// </summary>
        async Task WriteElementsToChannel(
            Channel<XElement> elementsChannel,
            bool useItemCache,
            CancellationToken cancellationToken = default)
        {
            // These deserializers are used here only to parse TopLevelReference elements.
            DDIWorkflowDeserializer deserializer31 = null;
            Ddi32Deserializer deserializer32 = null;
            Ddi33Deserializer deserializer33 = null;
            if (FormatDetected == DdiFileFormat.Ddi31Fragment)
            {
                deserializer31 = new DDIWorkflowDeserializer();
                if (!useItemCache)
                {
                    deserializer31.ItemCache = new NullItemCache();
                }
            }
            else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
            {
                deserializer32 = new Ddi32Deserializer();
                if (!useItemCache)
                {
                    deserializer32.ItemCache = new NullItemCache();
                }
            }
            else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
            {
                deserializer33 = new Ddi33Deserializer();
                if (!useItemCache)
                {
                    deserializer33.ItemCache = new NullItemCache();
                }
            }

            try
            {
            // Steps from the root into its content, as the synchronous streams do.
            xmlReader.Read();
            while (!xmlReader.EOF)
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    if (xmlReader.LocalName == "Fragment")
                    {
                        // Set from this task, which may still be running while the consumer
                        // receives items.
                        TopLevelItemsProcessed = true;
                        if (XNode.ReadFrom(xmlReader) is XElement item)
                        {
                            // Waits whenever 10000 elements are already queued.
                            await elementsChannel.Writer.WriteAsync(item, cancellationToken);
                        }
                    }
                    else if (xmlReader.LocalName == "TopLevelReference")
                    {
                        // Reference parsing happens on this task, one at a time, so the list is
                        // only added to from here.
                        var el = XNode.ReadFrom(xmlReader) as XElement;
                        if (FormatDetected == DdiFileFormat.Ddi31Fragment)
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(el.ToString());
                            var node = doc.FirstChild;
                            var r = deserializer31.GetReferenceType(node);
                            topLevelReferences.Add(r);
                        }
                        else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
                        {
                            var r = deserializer32.GetReference(el);
                            topLevelReferences.Add(r);
                        }
                        else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
                        {
                            var r = deserializer33.GetReference(el);
                            topLevelReferences.Add(r);
                        }
                    }
                }
                else
                {
                    // Non-element nodes are stepped over; elements are consumed whole by ReadFrom.
                    xmlReader.Read();
                    continue;
                }
            }
            }
            catch (Exception ex)
            {
                // Completing with the exception ends the converters' channel read with that error,
                // which then reaches the item channel as well.
                elementsChannel.Writer.Complete(ex);
                throw;
            }

            // Signals that no more elements will come, which lets Parallel.ForEachAsync return.
            elementsChannel.Writer.Complete();
        }

        /// <summary>
        /// Despite its name this is a synchronous lazy iterator doing the same job as the async
        /// path on one thread, so items come out in document order.
        /// </summary>
        public IEnumerable<RepositoryItem> GetItemStreamAsync2(bool useItemCache)
        {
            DdiItemFormatter formatter = new DdiItemFormatter();
            DDIWorkflowDeserializer deserializer31 = null;
            Ddi32Deserializer deserializer32 = null;
            Ddi33Deserializer deserializer33 = null;
            // Caching is switched off once for the whole run by setting a NullItemCache, unlike
            // GetItemStream, which replaces the cache per node.
            if (FormatDetected == DdiFileFormat.Ddi31Fragment)
            {
                deserializer31 = new DDIWorkflowDeserializer();
                if (!useItemCache)
                {
                    deserializer31.ItemCache = new NullItemCache();
                }

            }
            else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
            {
                deserializer32 = new Ddi32Deserializer();
                if (!useItemCache)
                {
                    deserializer32.ItemCache = new NullItemCache();
                }
            }
            else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
            {
                deserializer33 = new Ddi33Deserializer();
                if (!useItemCache)
                {
                    deserializer33.ItemCache = new NullItemCache();
                }
            }
            // Shared by every item this method yields.
            var emptyNotes = new Collection<Note>();

            xmlReader.Read();
            while (!xmlReader.EOF)
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    if (xmlReader.LocalName == "Fragment")
                    {
                        TopLevelItemsProcessed = true;
                        // ReadFrom leaves the reader after the element, so the loop continues
                        // straight to the next sibling node.
                        if (XNode.ReadFrom(xmlReader) is XElement item)
                        {
                            IVersionable version = null;
                            // Overwritten by whichever format branch runs.
                            Guid itemFormat = RepositoryFormats.Ddi33;
                            if (FormatDetected == DdiFileFormat.Ddi31Fragment)
                            {
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(item.ToString());
                                var node = doc.FirstChild;
                                version = formatter.GetItem(node, deserializer31);
                                itemFormat = RepositoryFormats.Ddi31;
                                // The reader has already moved past this element, so skipping it
                                // only drops the yield.
                                if (version is Ddi31LogicalRecord || version is Ddi31RecordRelationship)
                                {
                                    // skip logical records
                                    continue;
                                }
                            }
                            else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
                            {
                                version = formatter.GetItem(item, deserializer32);
                                itemFormat = RepositoryFormats.Ddi32;
                            }
                            else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
                            {
                                version = formatter.GetItem(item, deserializer33);
                                itemFormat = RepositoryFormats.Ddi33;
                            }
                            // Same shape as the items built in ConvertElementsToItems: raw XML
                            // text in Item, deserialized object in Tag.
                            var p = new RepositoryItem()
                            {
                                CompositeId = version.CompositeId,
                                Item = item.ToString(),
                                ItemType = version.ItemType,
                                ItemFormat = itemFormat,
                                IsPublished = version.IsPublished,
                                Notes = emptyNotes,
                                VersionDate = version.VersionDate,
                                VersionRationale = version.VersionRationale,
                                VersionResponsibility = version.VersionResponsibility,
                                Tag = version
                            };
                            // Execution pauses here until the caller asks for the next item, so
                            // parsing proceeds only as fast as the caller consumes.
                            yield return p;
                        }
                    }
                    else if (xmlReader.LocalName == "TopLevelReference")
                    {
                        // Stored in topLevelReferences rather than yielded, for reading through
                        // TopLevelReferences.
                        var el = XNode.ReadFrom(xmlReader) as XElement;
                        if (FormatDetected == DdiFileFormat.Ddi31Fragment)
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(el.ToString());
                            var node = doc.FirstChild;
                            var r = deserializer31.GetReferenceType(node);
                            topLevelReferences.Add(r);
                        }
                        else if (FormatDetected == DdiFileFormat.Ddi32Fragment)
                        {
                            var r = deserializer32.GetReference(el);
                            topLevelReferences.Add(r);
                        }
                        else if (FormatDetected == DdiFileFormat.Ddi33Fragment)
                        {
                            var r = deserializer33.GetReference(el);
                            topLevelReferences.Add(r);
                        }
                    }
                }
                else
                {
                    xmlReader.Read();
                    continue;
                }
            }
        }

        /// <summary>
        /// Only the reader is released; any enumeration still using it afterwards reads from a
        /// disposed reader.
        /// </summary>
        public void Dispose()
        {
            if (xmlReader != null)
            {
                try
                {
                    ((IDisposable)xmlReader).Dispose();
                }
                catch (Exception ex)
                {
                    // A failure while disposing is logged as a warning and not rethrown.
                    Logger.Instance.Log.Warn("Can't dispose StreamingFragmentReader xmlReader: ", ex);
                }
            }
        }
    }
}
