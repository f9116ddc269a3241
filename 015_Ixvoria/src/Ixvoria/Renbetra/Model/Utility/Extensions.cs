/*
 * Helper extension methods shared across the model. They convert between identifier and item
 * collections, build XPath strings for LINQ to XML and DOM nodes, and choose a culture for
 * MultilingualString values. They also round-trip text through JSON and Base64, split and combine
 * sequences, log exception chains, and replace null collections on search and commit option
 * objects with empty ones. The methods keep no state and can be called in any order. GetBestString
 * builds on GetBestCulture, the two FindXPath overloads rely on IndexPosition and
 * FindElementIndex, and GetAggregateMessage logs each flattened exception through LogException.
 */
namespace Ixvoria.Renbetra.Model.Utility
{
    using System;
    using Serilog;
    using Serilog.Context;
    using Serilog.Events;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;
    using Ixvoria.Renbetra.Model.Repository;
    using Newtonsoft.Json;

    public static class Extensions
    {
        /// <summary>
        /// Wraps a single value in a lazily produced one-element sequence, so it can be passed
        /// wherever an IEnumerable&lt;T&gt; is expected.
        /// </summary>
        public static IEnumerable<T> Yield<T>(this T item)
        {
            yield return item;
        }

        public static XElement ElementOrDefault(this XElement element, XName name)
        {
            // A null element gives null rather than throwing, so lookups can be chained through
            // parents that may be missing.
            if (element == null) return null;
            return element.Element(name);
        }

        public static IEnumerable<IEnumerable<T>> ToChunks<T>(this IEnumerable<T> enumerable, int chunkSize)
        {
            int itemsReturned = 0;
            // The source is materialized once, and each chunk is a GetRange slice of that list.
            // For example, 7 items with chunkSize 3 yield chunks of 3, 3 and 1 items, and an empty
            // source yields no chunks.
            var list = enumerable.ToList();
            int count = list.Count();

            while (itemsReturned < count)
            {
                // Only the last chunk can come out shorter than chunkSize, because it takes
                // whatever remains.
                int currentChunkSize = Math.Min(chunkSize, count - itemsReturned);
                yield return list.GetRange(itemsReturned, currentChunkSize);
                itemsReturned += currentChunkSize;
            }
        }

        /// <summary>
        /// Returns the JSON object representation of this MultilingualString.
        /// </summary>
        public static string ToJson(this MultilingualString item)
        {
            var dict = new Dictionary<string, string>();
            // Only keys that have values are written, so the JSON object maps each culture key to
            // its non-empty text.
            foreach (var key in item.KeysWithValues)
            {
                dict[key] = item[key];
            }
            return JsonConvert.SerializeObject(dict);
        }

        /// <summary>
        /// Populate this MultilingualString with the values in JSON dict.
        /// </summary>
        public static void FromJson(this MultilingualString item, string json)
        {
            try
            {
                // Keys in the JSON overwrite entries with the same key, and existing entries not
                // named in the JSON are left as they are. Any exception, including malformed JSON,
                // is caught and logged as a warning, so this method does not throw. Keys assigned
                // before the failure stay set.
                var jsonDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                foreach (string key in jsonDict.Keys)
                {
                    item[key] = jsonDict[key];
                }
            }
            catch (Exception)
            {
                Logger.Instance.Log.Warn("The provided JSON string is not in the correct dictionary format for a MultilingualString: \"" + json + "\"");
            }
        }

        /// <summary>
        /// Gets the string representation of the name of the culture in which the MultilingualString should be rendered.
        /// If there is an asynchronous local current culture or a current culture with a value, it is used. Otherwise,
        /// the first language in the ordered sortOrder set to an entry in the item dictionary for the item is used,
        /// falling back to the first key with a value.
        /// </summary>
        /// <param name="languageSortOrder">A filter and sort order for list of language codes that limits the possible returned culture.</param>
        /// <returns>The name of a culture, or null if none has a value.</returns>
        public static string GetBestCulture(this MultilingualString mls, List<string> languageSortOrder)
        {
            // Candidates are tried in this order: the async-local culture, then CurrentCulture,
            // then languageSortOrder, then the first key with a value. A culture wins only if its
            // entry is non-empty. Example: async-local "fr" with empty text and CurrentCulture
            // "en" holding "Hello" returns "en".
            if (MultilingualString.AsyncLocalCurrentCulture != null && mls.ContainsKey(MultilingualString.AsyncLocalCurrentCulture) && !string.IsNullOrEmpty(mls[MultilingualString.AsyncLocalCurrentCulture]))
            {
                return MultilingualString.AsyncLocalCurrentCulture;
            }
            else if (mls.ContainsKey(MultilingualString.CurrentCulture) && !string.IsNullOrEmpty(mls[MultilingualString.CurrentCulture]))
            {
                return MultilingualString.CurrentCulture;
            }

            if (languageSortOrder != null)
            {
                // Languages are tried in list order, so the earliest language with non-empty text
                // wins even if later ones also have text.
                foreach (string language in languageSortOrder)
                {
                    if (mls.ContainsKey(language) && !string.IsNullOrEmpty(mls[language]))
                    {
                        return language;
                    }
                }
            }

            if (mls.HasValue)
            {
                // This is the last resort when no preferred culture has text: the first key that
                // has a value in any audience.
                return mls.KeysWithValuesInAnyAudience[0];
            }
            // fell through. nothing found
            return null;
        }

        public static string GetBestString(this MultilingualString mls, List<string> languageSortOrder, string defaultText)
        {
            string text = defaultText;
            string culture = mls.GetBestCulture(languageSortOrder);
            // The entry is checked again so that defaultText is returned whenever GetBestCulture
            // finds nothing and returns null.
            if (culture != null && mls.ContainsKey(culture) && !string.IsNullOrEmpty(mls[culture]))
            {
                text = mls[culture];
            }
            return text;
        }

        /// <summary>
        /// Generate an absolute XPath for the supplied XML element based on the XML element's index positions in its ancestor axis.
        /// </summary>
        /// <param name="element">An XML element.</param>
        /// <returns>An absolute XPath of the form "/child[index]/child[index]"</returns>
        public static string FindXPath(this XElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // Builds one step of the path. An element without a parent gets no index, and every
            // other element gets its one-based position among same-named siblings.
            Func<XElement, string> relativeXPath = e =>
            {
                int index = e.IndexPosition();
                string name = e.Name.LocalName;

                // If the element is the root, no index is required
                return (index == -1) ? "/" + name : string.Format("/{0}[{1}]", name, index.ToString());
            };

            // Ancestors are listed nearest first, so Reverse puts the root first. For c in
            // <a><b/><b><c/></b></a> the result is "/a/b[2]/c[1]".
            return string.Concat(
                element
                    .Ancestors()
                    .Select(e => relativeXPath(e))
                    .Reverse()
                    .ToArray()) + relativeXPath(element);
        }

        /// <summary>
        /// Get the index of the XML element among its same-named siblings.
        /// </summary>
        /// <param name="element">An XML element.</param>
        /// <returns>An integer indicating the one-based element position, or -1 for the root.</returns>
        public static int IndexPosition(this XElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // Parent is null both for a document's root element and for an element that is not
            // attached to any parent, and both cases return -1.
            if (element.Parent == null)
            {
                return -1;
            }
            else
            {
                int i = 1;
                // Only siblings with the same name are counted. For the second <b> under
                // <a><b/><c/><b/></a> this returns 2, not 3.
                foreach (XElement sibling in element.Parent.Elements(element.Name))
                {
                    if (sibling == element)
                    {
                        return i;
                    }

                    i++;
                }
                // Reached only if the element is not among its parent's same-named child elements.
                throw new InvalidOperationException("element has been removed from its parent.");
            }
        }

        public static string FindXPath(this XmlNode node)
        {
            // Walks from the node up to the document, adding each step at the front. An attribute
            // id on the second <b> under root <a> gives "/a[1]/b[2]/@id". Unlike the XElement
            // version, the root element gets the index [1]. The result is null if the walk meets
            // any other node type, runs out of parents before reaching the document, or throws.
            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                while (node != null)
                {
                    switch (node.NodeType)
                    {
                        case XmlNodeType.Attribute:
                            stringBuilder.Insert(0, "/@" + node.Name);
                            node = ((XmlAttribute)node).OwnerElement;
                            break;
                        case XmlNodeType.Element:
                            int index = FindElementIndex((XmlElement)node);
                            stringBuilder.Insert(0, "/" + node.Name + "[" + index.ToString() + "]");
                            node = node.ParentNode;
                            break;
                        case XmlNodeType.Document:
                            return stringBuilder.ToString();
                        default:
                            // Unknown or structurally unpredictable.
                            return null;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static int FindElementIndex(XmlElement element)
        {
            XmlNode parentNode = element.ParentNode;
            // A document has one root element, so its index is always 1.
            if (parentNode is XmlDocument)
                return 1;
            // Casts the parent to an element. A parent of another kind throws here, and the
            // exception reaches FindXPath's catch, which returns null.
            XmlElement parent = (XmlElement)parentNode;
            int index = 1;
            foreach (XmlNode candidate in parent.ChildNodes)
            {
                if (candidate is XmlElement && candidate.Name == element.Name)
                {
                    if (candidate == element)
                        return index;
                    index++;
                }
            }
            throw new ArgumentException("Couldn't find element within parent");
        }

        /// <summary>
        /// Default RepositoryItemMetadata sort is by item type, agency, identifier and version.
        /// </summary>
        public static IEnumerable<RepositoryItemMetadata> Sort(this IEnumerable<RepositoryItemMetadata> value)
        {
            // Version is sorted descending, so the newest version of each item comes first within
            // its type, agency and identifier group.
            return value.OrderBy(x => x.ItemType)
                        .ThenBy(x => x.AgencyId).ThenBy(x => x.Identifier)
                        .ThenByDescending(x => x.Version);
        }

        /// <summary>
        /// Convenience method translating a string into an enum
        /// </summary>
        public static T ToEnum<T>(this string value)
        {
            Type type = typeof(T);
            if (!type.IsEnum) throw new InvalidOperationException(type.Name + " is not an Enum type");
            // Enum.Parse ignores case here. It throws ArgumentException for a name that is not
            // defined and also accepts numeric strings.
            return (T)Enum.Parse(type, value, true);
        }

        /// <summary>
        /// Each ToIdentifierCollection and ToTypedIdentifierCollection overload copies into a new
        /// Collection in source order and keeps duplicates and nulls. Only ToIdentifierHashSet over
        /// IdentifierTriple and ToCollection skip null entries.
        /// </summary>
        public static Collection<IdentifierTriple> ToIdentifierCollection(this IEnumerable<TypedIdTriple> typedIdentifiers)
        {
            var identifiers = new Collection<IdentifierTriple>();
            foreach (TypedIdTriple typed in typedIdentifiers)
            {
                identifiers.Add(typed.CompositeId);
            }
            return identifiers;
        }

        public static Collection<IdentifierTriple> ToIdentifierCollection(this IEnumerable<IdentifierTriple> identifiers)
        {
            var collection = new Collection<IdentifierTriple>();
            foreach (IdentifierTriple id in identifiers)
            {
                collection.Add(id);
            }
            return collection;
        }

        public static Collection<IdentifierTriple> ToIdentifierCollection(this IEnumerable<IVersionable> items)
        {
            var identifiers = new Collection<IdentifierTriple>();
            foreach (IVersionable item in items)
            {
                identifiers.Add(item.CompositeId);
            }
            return identifiers;
        }

        public static Collection<TypedIdTriple> ToTypedIdentifierCollection(this IEnumerable<TypedIdTriple> typedIdentifiers)
        {
            var identifiers = new Collection<TypedIdTriple>();
            foreach (TypedIdTriple typed in typedIdentifiers)
            {
                identifiers.Add(typed);
            }
            return identifiers;
        }

        public static Collection<TypedIdTriple> ToTypedIdentifierCollection(this IEnumerable<IVersionable> versionables)
        {
            var identifiers = new Collection<TypedIdTriple>();
            foreach (IVersionable v in versionables)
            {
                // The composite id is paired with the item's type so the typed triple carries
                // both.
                identifiers.Add(new TypedIdTriple(v.CompositeId, v.ItemType));
            }
            return identifiers;
        }

        public static HashSet<IdentifierTriple> ToIdentifierHashSet(this Collection<TypedIdTriple> typedIdentifiers)
        {
            // Triples that are equal by value collapse to one entry, because IdentifierTriple uses
            // Tuple value equality and hashing.
            var hash = new HashSet<IdentifierTriple>();
            foreach (TypedIdTriple tuple in typedIdentifiers)
            {
                hash.Add(tuple.CompositeId);
            }
            return hash;
        }

        public static HashSet<IdentifierTriple> ToIdentifierHashSet(this Collection<IdentifierTriple> identifiers)
        {
            var hash = new HashSet<IdentifierTriple>();
            foreach (IdentifierTriple id in identifiers)
            {
                if (id != null) hash.Add(id);
            }
            return hash;
        }

        public static Collection<IVersionable> ToCollection(this IEnumerable<IVersionable> items)
        {
            var collection = new Collection<IVersionable>();
            foreach (IVersionable version in items)
            {
                if (version != null) collection.Add(version);
            }
            return collection;
        }

        public static void Merge<T>(this ICollection<T> first, IEnumerable<T> second)
        {
            // A null second sequence leaves first unchanged; first itself must be non-null and
            // must accept Add.
            if (second == null) return;
            foreach (T item in second)
            {
                first.Add(item);
            }
        }

        public static int ReplaceChild<T>(this IList<T> items, IdentifierTriple toReplace, IVersionable child)
            where T : class, IVersionable
        {
            int count = 0;
            for (int i = 0; i < items.Count; i++)
            {
                // Matches by IdentifierTriple ==, which compares values, so every entry with the
                // same agency, identifier and version is replaced. If child is not a T, nothing is
                // replaced and the method returns 0.
                if (items[i] != null && items[i].CompositeId == toReplace)
                {
                    var t = child as T;
                    if (t != null)
                    {
                        items[i] = t;
                        count++;
                    }
                }
            }
            return count;
        }

        public static bool IsStringLikelyXml(this string str)
        {
            if (string.IsNullOrEmpty(str)) return false;
            string trimedStr = str.Trim();
            // This is only a shape check on the trimmed text; the content is never parsed.
            if (trimedStr.StartsWith("<") && trimedStr.EndsWith(">"))
                return true;
            return false;
        }

        public static XElement GetXhtmlElement(this string str)
        {
            // Leading whitespace is not trimmed, so " <a/>" returns null. Text that does not parse
            // also returns null instead of throwing.
            if (!str.StartsWith("<"))
                return null;
            try
            {
                var doc = XDocument.Parse(str);
                return doc.Document.Root;
            }
            catch
            {
                return null;
            }
        }

        public static string OuterXml(this XElement el)
        {
            var reader = el.CreateReader();
            // MoveToContent places the reader on the element itself, so ReadOuterXml returns the
            // element's own markup including its tags.
            reader.MoveToContent();
            return reader.ReadOuterXml();
        }

        /// <summary>
        /// Represent a string as Base64. Useful for some XML documents that can't handle extended Unicode characters
        /// </summary>
        public static string ToBase64(this string str)
        {
            // The text is encoded as UTF-16 little-endian, so FromBase64 must use the same
            // encoding. For example, "A" becomes the bytes 41 00 and then "QQA=".
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(str));
        }

        /// <summary>
        /// Recreate a clear text string from its Base64 representation.
        /// </summary>
        public static string FromBase64(this string str)
        {
            // Input that is not valid Base64 throws FormatException here.
            var bytes = Convert.FromBase64String(str);
            return Encoding.Unicode.GetString(bytes);
        }

        public static IEnumerable<IEnumerable<T>> CartesianProduct<T>(this IEnumerable<IEnumerable<T>> sequences)
        {
            // Starts from one empty tuple and extends every partial tuple with each item of the
            // next sequence. {1,2} × {a,b} gives (1,a), (1,b), (2,a), (2,b). No input sequences
            // gives one empty tuple, and any empty input sequence gives no tuples.
            IEnumerable<IEnumerable<T>> emptyProduct = new[] { Enumerable.Empty<T>() };
            return sequences.Aggregate(
                emptyProduct,
                (accumulator, sequence) =>
                    from accseq in accumulator
                    from item in sequence
                    select accseq.Concat(new[] { item }));
        }

        public static string GetAggregateMessage(this AggregateException ex)
        {
            var sb = new StringBuilder();
            // Flatten unwraps nested AggregateExceptions, so each leaf exception adds one line and
            // is logged separately.
            var flatException = ex.Flatten();
            foreach (Exception e in flatException.InnerExceptions)
            {
                sb.AppendLine(e.Message);
                LogException(e);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Logs all exceptions / inner exceptions for an exception.
        /// </summary>
        public static void LogException(Exception ex)
        {
            // A null exception still produces a fatal log entry, so the call is never silently
            // dropped.
            if (ex == null)
            {
                Logger.Instance.Log.Fatal("C0005 No exception information");
                return;
            }

            // The entry begins with the version string, followed by the message and stack trace of
            // the exception and of each exception in its inner chain, separated by a dashed line.
            string text = RevisionInfo.FullVersionString + "\r\n";
            text += ex.Message;
            text += "\r\n";
            text += ex.StackTrace;

            Exception innerException = ex.InnerException;
            while (innerException != null)
            {
                text += "\r\n\r\n-------------------------------------------------------\r\n\r\r\n";
                text += innerException.Message;
                text += "\r\n";
                text += innerException.StackTrace;
                innerException = innerException.InnerException;
            }
            Logger.Instance.Log.Fatal("C0006 " + text);
        }

        public static void EnsureCollectionInstantiation(this SearchFacet facet)
        {
            // A null facet is ignored. Otherwise every null collection becomes an empty one and
            // negative paging values are clamped to 0, so callers can enumerate without null
            // checks.
            if (facet == null) return;
            if (facet.ItemTypes == null) facet.ItemTypes = new Collection<Guid>();
            if (facet.ItemFormats == null) facet.ItemFormats = new Collection<Guid>();
            if (facet.AgencyIds == null) facet.AgencyIds = new Collection<string>();
            if (facet.SearchSets == null) facet.SearchSets = new Collection<IdentifierTriple>();
            if (facet.SearchTerms == null) facet.SearchTerms = new Collection<string>();
            if (facet.LanguageSortOrder == null) facet.LanguageSortOrder = new Collection<string>();
            if (facet.SearchTargets == null) facet.SearchTargets = new Collection<DdiStringType>();
            if (facet.Cultures == null) facet.Cultures = new Collection<string>();
            if (facet.Tags == null) facet.Tags = new Collection<string>();

            if (facet.ResultOffset < 0) facet.ResultOffset = 0;
            if (facet.MaxResults < 0) facet.MaxResults = 0;
        }

        public static void EnsureCollectionInstantiation(this CommitOptions options)
        {
            if (options == null) return;
            // A missing rationale becomes an empty MultilingualString rather than null.
            if (options.VersionRationale == null) options.VersionRationale = new MultilingualString();
            if (options.NamedOptions == null) options.NamedOptions = new Collection<string>();
        }

        public static void EnsureCollectionInstantiation(this GraphSearchFacet item)
        {
            if (item == null) return;
            // Graph facets only need ItemTypes to exist before they are used.
            if (item.ItemTypes == null) item.ItemTypes = new Collection<Guid>();
        }

        public static void EnsureCollectionInstantiation(this SetSearchFacet item)
        {
            if (item == null) return;
            // Both type filters are created if missing, so either one can be read safely.
            if (item.ItemTypes == null) item.ItemTypes = new Collection<Guid>();
            if (item.LeafItemTypes == null) item.LeafItemTypes = new Collection<Guid>();
        }
    }
}
