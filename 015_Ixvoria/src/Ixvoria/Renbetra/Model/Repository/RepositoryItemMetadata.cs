using System;
using System.Runtime.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// Information about an item in the repository.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryItemMetadata : IRepositoryItemIdentity, ISummaryText
    {
        /// <summary>
        /// The type of item.
        /// </summary>
        [DataMember]
        public Guid ItemType { get; set; }

        /// <summary>
        /// The agency that maintains the item.
        /// </summary>
        [DataMember]
        public string AgencyId { get; set; }

        /// <summary>
        /// The version number of the item.
        /// </summary>
        [DataMember]
        public long Version { get; set; }

        /// <summary>
        /// The identifier of the item.
        /// </summary>
        [DataMember]
        public Guid Identifier { get; set; }

        /// <summary>
        /// Get the composite identifier of this item.
        /// </summary>
        public IdentifierTriple CompositeId
        {
            // Built from the three data members on each read and not serialized itself.
            get
            {
                return new IdentifierTriple(Identifier, Version, AgencyId);
            }
            set
            {
                Identifier = value.Item1;
                Version = value.Item2;
                AgencyId = value.Item3;
            }
        }

        /// <summary>
        /// The revision date of the item.
        /// </summary>
        [DataMember]
        public DateTime VersionDate { get; set; }

        /// <summary>
        /// The revision responsibility for the item.
        /// </summary>
        [DataMember]
        public string VersionResponsibility { get; set; }

        /// <summary>
        /// The rationale for the item revision.
        /// </summary>
        [DataMember(Name = "VersionRationale")]
        MultilingualString versionRationale = new MultilingualString();
        /// <summary>
        /// Serialized through the private field. The setter accepts null, which replaces the empty
        /// default.
        /// </summary>
        public MultilingualString VersionRationale
        {
            get
            {
                return versionRationale;
            }
            set
            {
                versionRationale = value;
            }
        }

        /// <summary>
        /// Get the summary of an item.
        /// </summary>
        [DataMember(Name = "Summary")]
        private MultilingualString summary = new MultilingualString();
        /// <summary>
        /// Summary, ItemName, Label and Description have no setters. Callers fill the existing
        /// objects, and serialization goes through the private fields.
        /// </summary>
        public MultilingualString Summary
        {
            get
            {
                return summary;
            }
        }

        /// <summary>
        /// Get the name of an item.
        /// </summary>
        [DataMember(Name = "ItemName")]
        MultilingualString itemName = new MultilingualString();
        public MultilingualString ItemName
        {
            get
            {
                return itemName;
            }
        }

        /// <summary>
        /// Get the label of an item.
        /// </summary>
        [DataMember(Name = "Label")]
        MultilingualString label = new MultilingualString();
        public MultilingualString Label
        {
            get
            {
                return label;
            }
        }

        /// <summary>
        /// Get the description of an item.
        /// </summary>
        [DataMember(Name = "Description")]
        MultilingualString description = new MultilingualString();
        public MultilingualString Description
        {
            get
            {
                return description;
            }
        }

        /// <summary>
        /// A good way to refer to this item for a human.
        /// </summary>
        public string DisplayLabel
        {
            // Preference order is name and label together, then label, name, summary, description,
            // then empty. Both are shown only when they differ ignoring case. ItemName "Q1" with
            // Label "Age" gives "Q1 - Age", while "Age" with "AGE" gives just the label.
            get
            {
                if (!String.IsNullOrEmpty(Label.Best) && !String.IsNullOrEmpty(ItemName.Best) && String.Compare(Label.Best, ItemName.Best, true) != 0 )
                {
                    return String.Format("{0} - {1}", ItemName.Best, Label.Best);
                }
                else if (!String.IsNullOrEmpty(Label.Best))
                {
                    return Label.Best;
                }
                else if (!String.IsNullOrEmpty(ItemName.Best))
                {
                    return ItemName.Best;
                }
                else if (!String.IsNullOrEmpty(Summary.Best))
                {
                    // Summary and description are returned as plain text, unlike name and label.
                    return Summary.BestPlainText;
                }
                else if (!String.IsNullOrEmpty(Description.Best))
                {
                    return Description.BestPlainText;
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        /// <summary>
        /// Whether this item is published.
        /// </summary>
        [DataMember]
        public bool IsPublished { get; set; }

        /// <summary>
        /// Whether this item is deprecated.
        /// </summary>
        [DataMember]
        public bool IsDeprecated { get; set; }

        /// <summary>
        /// A list of tags.
        /// </summary>
        [DataMember]
        public Collection<String> Tags { get; set; }
    }
}
