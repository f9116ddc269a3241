using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using NotNullAttribute = Ixvoria.Renbetra.Model.Utility.NotNullAttribute;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// A concept is a general idea that can be expressed by a term.
    /// </summary>
    public class Concept : DescribableBase, IVisitable
    {
        /// <inheritdoc />
        public override Guid ItemType
        {
            get
            {
                return DdiItemType.Concept;
            }
        }

        /// <summary>
        /// Lazy match removes each tag separately; greedy matching would delete the text between
        /// tags as well.
        /// </summary>
        private const string HTML_TAG_PATTERN = "<.*?>";

        /// <summary>
        /// The prefix of references to OpenCyc concepts.
        /// </summary>
        public static string OpenCycPrefix
        {
            get { return "http://sw.opencyc.org/concept/"; }
        }

        /// <summary>
        /// The prefix of references to UMBEL concepts.
        /// </summary>
        public static string UmblePrefix
        {
            get { return "http://umbel.org/umbel/"; }
        }

        /// <summary>
        /// The prefix of references to DBpedia concepts.
        /// </summary>
        public static string DBpediaPrefix
        {
            get { return "http://dbpedia.org/"; }
        }

        /// <summary>
        /// The prefix of references to WordNet 2.0 concepts.
        /// </summary>
        public static string WordNet20Prefix
        {
            get { return "http://www.w3.org/2006/03/wn/wn20/"; }
        }

        /// <summary>
        /// The prefix of references to Wikipedia concepts.
        /// </summary>
        public static string WikipediaPrefix
        {
            get { return "http://en.wikipedia.org/wiki/"; }
        }

        /// <summary>
        /// Returns <see cref="DescribableBase.Description"/> with all HTML tags removed.
        /// </summary>
        public string StrippedDefinition
        {
            get
            {
                // Uses the current language's description; null or empty gives an empty string,
                // never null.
                return StripHTML(this.Description.Current);
            }
        }

        private static string StripHTML(string inputString)
        {
            if (string.IsNullOrEmpty(inputString))
            {
                return string.Empty;
            }

            return Regex.Replace(inputString, HTML_TAG_PATTERN, string.Empty);
        }

        /// <summary>
        /// Gets or sets the OpenCyc identifier for this concept.
        /// </summary>
        public string OpenCycId
        {
            get
            {
                // Each knowledge-base identifier is a user id whose type is the prefix string, so
                // the prefix acts as the key.
                var userId = this.UserIds.GetUserId(Concept.OpenCycPrefix);
                if (userId != null)
                {
                    return userId.Identifier;
                }
                return null;
            }
            set
            {
                // Ordinal comparison: a change only in case still counts as a new value.
                if (string.Equals(this.OpenCycId, value, StringComparison.Ordinal))
                {
                    return;
                }

                // AddUserId is called with the prefix as type; a null value is passed on as the
                // identifier too.
                this.UserIds.AddUserId(new UserId()
                {
                    Type = Concept.OpenCycPrefix,
                    Identifier = value,
                });
                this.RaisePropertyChanged("OpenCycId");
            }
        }

        /// <summary>
        /// Gets or sets the UMBEL identifier for this concept.
        /// </summary>
        public string UmbleId
        {
            get
            {
                var userId = this.UserIds.GetUserId(Concept.UmblePrefix);
                if (userId != null)
                {
                    return userId.Identifier;
                }
                return null;
            }
            set
            {
                if (string.Equals(this.UmbleId, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.UserIds.AddUserId(new UserId()
                {
                    Type = Concept.UmblePrefix,
                    Identifier = value,
                });
                this.RaisePropertyChanged("UmbleId");
            }
        }

        /// <summary>
        /// Gets or sets the DBPedia identifier for this concept.
        /// </summary>
        public string DBpediaId
        {
            get
            {
                var userId = this.UserIds.GetUserId(Concept.DBpediaPrefix);
                if (userId != null)
                {
                    return userId.Identifier;
                }
                return null;
            }
            set
            {
                if (string.Equals(this.DBpediaId, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.UserIds.AddUserId(new UserId()
                {
                    Type = Concept.DBpediaPrefix,
                    Identifier = value,
                });
                this.RaisePropertyChanged("DBpediaId");
            }
        }

        /// <summary>
        /// Gets or sets the WordNet 2.0 identifier for this concept.
        /// </summary>
        public string WordNet20Id
        {
            get
            {
                var userId = this.UserIds.GetUserId(Concept.WordNet20Prefix);
                if (userId != null)
                {
                    return userId.Identifier;
                }
                return null;
            }
            set
            {
                if (string.Equals(this.WordNet20Id, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.UserIds.AddUserId(new UserId()
                {
                    Type = Concept.WordNet20Prefix,
                    Identifier = value,
                });
                this.RaisePropertyChanged("WordNet20Id");
            }
        }

        /// <summary>
        /// Gets or sets the Wikipedia identifier for this concept.
        /// </summary>
        public string WikipediaId
        {
            get
            {
                var userId = this.UserIds.GetUserId(Concept.WikipediaPrefix);
                if (userId != null)
                {
                    return userId.Identifier;
                }
                return null;
            }
            set
            {
                if (string.Equals(this.WikipediaId, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.UserIds.AddUserId(new UserId()
                {
                    Type = Concept.WikipediaPrefix,
                    Identifier = value,
                });
                this.RaisePropertyChanged("WikipediaId");
            }
        }

        /// <summary>
        /// Gets the list of concepts this concept is a subclass of.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Concept> SubclassOf
        {
            get
            {
                return this.subclassOf;
            }
        }

        /// <summary>
        /// Gets the list of concepts this concept is a type of.
        /// </summary>
        public ObservableCollection<Concept> TypeOf
        {
            get
            {
                return this.typeOf;
            }
        }

        /// <summary>
        /// Synonyms of this concept.
        /// </summary>
        public ObservableCollection<MultilingualString> Synonyms
        {
            get
            {
                return this.synonyms;
            }
        }

        private bool isCharacteristic;

        /// <summary>
        /// Gets or sets a boolean value indicating if this Concept represents a characteristic of the construct it represents.
        /// </summary>
        public bool IsCharacteristic
        {
            get
            {
                return this.isCharacteristic;
            }
            set
            {
                if (this.isCharacteristic == value)
                {
                    return;
                }

                this.isCharacteristic = value;
                this.RaisePropertyChanged("IsCharacteristic");
            }
        }

        /// <inheritdoc />
        public override ChildItemCollection GetChildren()
        {
            var result = base.GetChildren();
            // Both parent lists are returned as children, so a concept in both appears twice.
            foreach (var child in this.SubclassOf)
            {
                result.Add(child);
            }
            foreach (var child in this.TypeOf)
            {
                result.Add(child);
            }

            return result;
        }

        /// <inheritdoc />
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if(child == null)
                throw new ArgumentNullException("child");
            int count = base.ReplaceChild(toReplace, child);
            // Only a concept can replace entries in the two parent lists.
            if (child.ItemType == DdiItemType.Concept)
            {
                count += this.SubclassOf.ReplaceChild(toReplace, child);
                count += this.TypeOf.ReplaceChild(toReplace, child);
            }
            return count;
        }

        /// <inheritdoc />
        public override int RemoveChild(IdentifierTriple child)
        {
            if(child == null)
                throw new ArgumentNullException("child");
            // Synonyms are not searched: they hold strings, not versionable items.
            return base.RemoveChild(child)
                + RemoveChildHelper(child, subclassOf, typeOf);
        }

        private
ObservableCollection<Concept> subclassOf = new ObservableCollection<Concept>();
        private
ObservableCollection<Concept> typeOf = new ObservableCollection<Concept>();

        private
ObservableCollection<MultilingualString> synonyms = new ObservableCollection<MultilingualString>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Concept"/> class.
        /// </summary>
        public Concept()
        {
            // Each new concept is stamped with the UTC time of creation.
            this.VersionDate = System.DateTime.UtcNow;
            // Unlike the other watches, this one is attached in the constructor and ignores
            // DisableChangeTracking.
            this.Synonyms.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged("Synonyms");
            };
        }

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;
            this.WatchCollection(SubclassOf, "SubclassOf");
            this.WatchCollection(TypeOf, "TypeOf");
            // Synonym strings forward their own edits; additions and removals are reported by the
            // constructor handler.
            PropagateChildChanges(Synonyms, "Synonyms");
            base.WatchProperties();
        }
    }
}
