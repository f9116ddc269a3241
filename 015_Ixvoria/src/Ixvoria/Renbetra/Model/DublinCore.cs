using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Metadata about an item, based largely on the Dublin Core (http://en.wikipedia.org/wiki/Dublin_Core), but drawn from various sources.
    /// </summary>
    [DataContract(Namespace = "http://ns.metadata.example/2009/07/")]
    public class DublinCore : NotificationObject
    {
        private MultilingualString accessRights = new MultilingualString();
        private MultilingualString coverage = new MultilingualString();
        private System.Nullable<System.DateTime> date;
        private MultilingualString description = new MultilingualString();
        private MultilingualString format = new MultilingualString();
        private MultilingualString relation = new MultilingualString();
        private MultilingualString rights = new MultilingualString();
        private MultilingualString source = new MultilingualString();
        private MultilingualString subject = new MultilingualString();
        private MultilingualString subTitle = new MultilingualString();
        private MultilingualString title = new MultilingualString();
        private MultilingualString type = new MultilingualString();
        private MultilingualString license = new MultilingualString();
        private MultilingualString alternateTitle = new MultilingualString();
        private ObservableCollection<InternationalIdentifier> identifiers = new ObservableCollection<InternationalIdentifier>();
        private ObservableCollection<CodeValue> languages = new ObservableCollection<CodeValue>();

        /// <summary>
        /// Gets whether this object has values for any of its internal properties.
        /// </summary>
        /// <value><c>true</c> if this object has values for any of its internal properties; otherwise, <c>false</c>.</value>
        public bool HasValue
        {
            get
            {
                // Any non-empty field, any identifier, language or agent entry makes this true;
                // all must be empty for false.
                if (title.HasValue)
                    return true;
                if (accessRights.HasValue)
                    return true;
                if (AlternateTitle.HasValue)
                    return true;
                if (coverage.HasValue)
                    return true;
                // This is the Nullable HasValue, so any date counts, including DateTime.MinValue.
                if (date.HasValue)
                    return true;
                if (description.HasValue)
                    return true;
                if (format.HasValue)
                    return true;
                if (Identifiers.Count > 0)
                    return true;
                if (Languages.Count > 0)
                    return true;
                if (relation.HasValue)
                    return true;
                if (rights.HasValue)
                    return true;
                if (source.HasValue)
                    return true;
                if (subject.HasValue)
                    return true;
                if (subTitle.HasValue)
                    return true;
                if (type.HasValue)
                    return true;
                if (license.HasValue)
                    return true;
                if (Creators.Count > 0)
                    return true;
                if (Contributors.Count > 0)
                    return true;
                if (Publishers.Count > 0)
                    return true;
                return false;

            }

        }


        /// <summary>
        /// Information about who can access the item or an indication of its security status. Access Rights may include information regarding access or restrictions based on privacy, security, or other policies.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public MultilingualString AccessRights
        {
            get { return this.accessRights; }
            set
            {
                // Equal values return early, so no change notice is raised for a no-op assignment.
                if (object.Equals(this.accessRights, value))
                {
                    return;
                }
                this.accessRights = value;
                // HasValue is raised before the property itself because replacing the value can
                // change whether anything is set.
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("AccessRights");


            }
        }

        /// <summary>
        /// The alternative name for the item's title.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        public MultilingualString AlternateTitle
        {
            get { return this.alternateTitle; }
            set
            {
                if (object.Equals(this.alternateTitle, value))
                {
                    return;
                }
                this.alternateTitle = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("AlternateTitle");


            }
        }

        /// <summary>
        /// The spatial or temporal topic of the item, the spatial applicability of the item, or the jurisdiction under which the item is relevant. Spatial topic and applicability may be a named place or a location specified by its geographic coordinates. Temporal topic may be a named period, date, or date range. A jurisdiction may be a named administrative entity or a geographic place to which the item applies.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public MultilingualString Coverage
        {
            get { return this.coverage; }
            set
            {
                if (object.Equals(this.coverage, value))
                {
                    return;
                }
                this.coverage = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Coverage");


            }
        }

        /// <summary>
        /// Date on which the item was created or published. If this is the access date on an external resource, use 'Other Access Details>Date Accessed' instead
        /// </summary>
        [DataMember]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public System.Nullable<System.DateTime> Date
        {
            get { return this.date; }
            set
            {
                if (object.Equals( this.date,value ))
                {
                    return;
                }
                this.date = value;
                // Unlike the other setters, this raises no HasValue notice although a date counts
                // towards HasValue.
                this.OnPropertyChanged("Date");
            }
        }

        /// <summary>
        /// A summary of the item, in a debrief, abstract or executive summary way.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public MultilingualString Description
        {
            get { return this.description; }
            set
            {
                if (object.Equals(this.description, value))
                {
                    return;
                }
                this.description = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Description");


            }
        }

        /// <summary>
        /// The physical or digital characteristics and/or size of the item.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public MultilingualString Format
        {
            get { return this.format; }
            set
            {
                if (object.Equals(this.format, value))
                {
                    return;
                }
                this.format = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Format");


            }
        }

        /// <summary>
        /// An identifier for the item.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public ObservableCollection<InternationalIdentifier> Identifiers
        {
            get { return this.identifiers; }
            set
            {
                if (object.Equals(this.identifiers, value))
                {
                    return;
                }
                // Replacing the collection swaps the instance; handlers attached to the old
                // collection by WatchProperties do not follow to the new one.
                this.identifiers = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Identifiers");


            }
        }

        /// <summary>
        /// The language(s) documenting the item. This might be the primary language in which the original file(s) was written or the language of any translations of the item.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public ObservableCollection<CodeValue> Languages
        {
            get { return this.languages; }
            set
            {
                if (object.Equals(this.languages, value))
                {
                    return;
                }
                this.languages = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Languages");


            }
        }

        /// <summary>
        /// A related item. Resources contained in a document for example.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public MultilingualString Relation
        {
            get { return this.relation; }
            set
            {
                if (object.Equals(this.relation, value))
                {
                    return;
                }
                this.relation = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Relation");


            }
        }

        /// <summary>
        /// Information about rights to the item, such as copyright, patents, or trademark. Rights information may include Intellectual Property Rights (IPR).
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public MultilingualString Rights
        {
            get { return this.rights; }
            set
            {
                if (object.Equals(this.rights, value))
                {
                    return;
                }
                this.rights = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Rights");


            }
        }

        /// <summary>
        /// A reference to a related resource from which the item is derived. Derived Appraisals documents for example.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public MultilingualString Source
        {
            get { return this.source; }
            set
            {
                if (object.Equals(this.source, value))
                {
                    return;
                }
                this.source = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Source");


            }
        }

        /// <summary>
        /// The topic of the item, expressed as keywords, key phrases or classifications.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public MultilingualString Subject
        {
            get { return this.subject; }
            set
            {
                if (object.Equals(this.subject, value))
                {
                    return;
                }
                this.subject = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Subject");


            }
        }

        /// <summary>
        /// Any other names by which the item is known.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 02)]
        [UIHint("hidden")]
        public MultilingualString SubTitle
        {
            get { return this.subTitle; }
            set
            {
                if (object.Equals(this.subTitle, value))
                {
                    return;
                }
                this.subTitle = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("SubTitle");


            }
        }

        /// <summary>
        /// A name given to the item. 
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 01)]
        public MultilingualString Title
        {
            get { return this.title; }
            set
            {
                if (object.Equals(this.title, value))
                {
                    return;
                }
                this.title = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Title");


            }
        }

        /// <summary>
        /// The nature or genre of the item-typically include terms that describe general categories, functions, or aggregation levels for content.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public MultilingualString Type
        {
            get { return this.type; }
            set
            {
                if (object.Equals(this.type, value))
                {
                    return;
                }
                this.type = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("Type");


            }
        }

        /// <summary>
        /// A publicly available license URL, or a resource with licensing information.
        /// </summary>
        [DataMember]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Display(GroupName = "Basic", Order = 100)]
        [UIHint("hidden")]
        public MultilingualString License
        {
            get { return this.license; }
            set
            {
                if (object.Equals(this.license, value))
                {
                    return;
                }
                this.license = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("License");


            }
        }

        /// <summary>
        /// A person or organization who takes a main role in the creation of the item, such as the author of a paper, the composer of a song, or a writer of a legal opinion.
        /// </summary>
        [DataMember]
        [Display(GroupName = "Basic", Order = 50)]
        public ObservableCollection<Contributor> Creators
        {
            // The agent collections are read-only properties, so they are filled in place rather
            // than replaced.
            get;
        } = new ObservableCollection<Contributor>();

        /// <summary>
        /// A contributor to the development of the item: such as International Organizations, Project Teams, Data Collection Agencies, Funding Agencies, and More
        /// </summary>
        [DataMember]
        [Display(GroupName = "Basic", Order = 51)]
        [UIHint("hidden")]
        public ObservableCollection<ContributorWithRoles> Contributors
        {
            get;
        } = new ObservableCollection<ContributorWithRoles>();

        /// <summary>
        /// A person or organization responsible for making the item available, such as publishers of books, journal articles etc.
        /// </summary>
        [DataMember]
        [Display(GroupName = "Basic", Order = 52)]
        public ObservableCollection<ContributorWithRoles> Publishers
        {
            get;
        } = new ObservableCollection<ContributorWithRoles>();


        /// <summary>
        /// Collects the linked agent items of creators, contributors and publishers in that order;
        /// entries without an agent reference are skipped.
        /// </summary>
        public ChildItemCollection GetChildren(IVersionable parent)
        {
            var ret = new ChildItemCollection(parent);
            foreach (var creator in this.Creators)
            {
                if (creator.AgentReference != null)
                    ret.Add(creator.AgentReference);
            }
            foreach (var contributor in this.Contributors)
            {
                if (contributor.AgentReference != null)
                    ret.Add(contributor.AgentReference);
            }
            foreach (var publisher in this.Publishers)
            {
                if (publisher.AgentReference != null)
                    ret.Add(publisher.AgentReference);
            }
            return ret;
        }

        public int RemoveChild(IdentifierTriple child)
        {
            int ret = 0;
            foreach (var creator in this.Creators)
            {
                // Matching is by composite id; every matching entry is unlinked, so the count can
                // exceed one when the same agent appears in several lists.
                if (creator.AgentReference?.CompositeId == child)
                {
                    // Only the link is cleared; the entry stays in its list with its name and
                    // roles intact.
                    creator.AgentReference = null;
                    ret++;
                }
            }
            foreach (var contributor in this.Contributors)
            {
                if (contributor.AgentReference?.CompositeId == child)
                {
                    contributor.AgentReference = null;
                    ret++;
                }
            }
            foreach (var publisher in this.Publishers)
            {
                if (publisher.AgentReference?.CompositeId == child)
                {
                    publisher.AgentReference = null;
                    ret++;
                }
            }
            return ret;

        }

        /// <summary>
        /// Returns the total number of references replaced across all three lists, which is 0 when
        /// none matched.
        /// </summary>
        public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            int modified = 0;
            foreach (var creator in this.Creators)
            {
                // Getter and setter lambdas capture the loop variable, so each call reads and
                // writes that entry's own reference.
                modified += DescribableBase.TryReplaceChild(
                    () => creator.AgentReference,
                    x => creator.AgentReference = x,
                    toReplace, child);
            }
            foreach (var contributor in this.Contributors)
            {
                modified += DescribableBase.TryReplaceChild(
                    () => contributor.AgentReference,
                    x => contributor.AgentReference = x,
                    toReplace, child);
            }
            foreach (var publisher in this.Publishers)
            {
                modified += DescribableBase.TryReplaceChild(
                    () => publisher.AgentReference,
                    x => publisher.AgentReference = x,
                    toReplace, child);
            }
            return modified;
        }

        protected override void WatchProperties()
        {
            // With tracking disabled nothing is watched, so edits to these fields raise no change
            // notices for editing screens.
            if (VersionableBase.DisableChangeTracking)
                return;

            WatchProperty(this.AccessRights, "AccessRights");
            WatchProperty(this.AlternateTitle, "AlternateTitle");
            WatchProperty(this.Coverage, "Coverage");
            WatchProperty(this.Description, "Description");
            WatchProperty(this.Format, "Format");
            // Collections are watched for changes inside their items, not only for the collection
            // being replaced.
            PropagateChildChanges(this.Identifiers, "Identifiers");
            PropagateChildChanges(this.Languages, "Languages");
            WatchProperty(this.Relation, "Relation");
            WatchProperty(this.Rights, "Rights");
            WatchProperty(this.Source, "Source");
            WatchProperty(this.Subject, "Subject");
            WatchProperty(this.SubTitle, "SubTitle");
            WatchProperty(this.Title, "Title");
            WatchProperty(this.Type, "Type");
            WatchProperty(this.License, "License");
            PropagateChildChanges(this.Creators, "Creators");
            PropagateChildChanges(this.Contributors, "Contributors");
            PropagateChildChanges(this.Publishers, "Publishers");

            base.WatchProperties();
        }
    }
}
