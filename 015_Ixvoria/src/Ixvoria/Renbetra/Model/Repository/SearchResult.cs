/*
 * Represents a search hit as a full item type: it derives from RepositoryItem and implements the
 * item interfaces, with its multilingual texts and a few result fields in the data contract. The
 * texts sit in private fields serialized under the public property names, while user ids and
 * custom fields stay outside the contract and are recreated before each deserialization.
 * DisplayLabel reduces the texts to one string.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public class SearchResult : RepositoryItem, ISummaryText, IDescribable, IVersionable, IIdentifiable, IHasCustomFields, Utility.IVisitable
    {
        public bool IsDirty { get; set; }

        private ObservableCollection<UserAttribute> userAttributes = new ObservableCollection<UserAttribute>();

        public ObservableCollection<UserAttribute> UserAttributes
        {
            get { return userAttributes; }
        }

        public ChildItemCollection GetChildren()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both start true for objects built with new, and SetPopulator.BeginVisitItem returns
        /// early for a populated item, so it does not hydrate such a result; neither is a data
        /// member, so after DataContractSerializer deserialization, which skips initializers, both
        /// read false.
        /// </summary>
        public bool ChildrenDereferenced { get; set; } = true;
        public bool IsPopulated { get; set; } = true;

        /// <summary>
        /// The DataMember sits on the private field and borrows the property's name through nameof,
        /// letting the get-only property round-trip under that name.
        /// </summary>
        [DataMember(Name = nameof(Summary))]
        MultilingualString summary = new MultilingualString();
        public MultilingualString Summary { get { return summary; } }
        private UserIdCollection userIDsField = new UserIdCollection();
        [DataMember(Name = nameof(ItemName))]
        MultilingualString itemName = new MultilingualString();
        [DataMember(Name = nameof(Label))]
        MultilingualString label = new MultilingualString();
        [DataMember(Name = nameof(Description))]
        MultilingualString description = new MultilingualString();
        ObservableCollection<CustomField> customFieldsField = new ObservableCollection<CustomField>();

        /// <summary>
        /// DataContractSerializer builds the object without running constructors or field
        /// initializers, and this hook runs before members are read, so it recreates the two
        /// collections that are not data members; without it UserIds and CustomFields would return
        /// null.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            userIDsField = new UserIdCollection();
            customFieldsField = new ObservableCollection<CustomField>();
        }

        /// <summary>
        /// User IDs allow a human friendly name to be assigned to objects, which is more helpful for users of the DDI
        /// Web Service than the ItemId.  The object references within an object refer to the ItemId.
        /// </summary>
        public UserIdCollection UserIds { get { return userIDsField; } }

        public MultilingualString ItemName { get { return itemName; } }
        public MultilingualString Label { get { return label; } }
        public MultilingualString Description { get { return description; } }

        /// <summary>
        /// Returns the first of Label, ItemName and Description whose Best text is non-empty, e.g.
        /// an empty label and a name "Age" give "Age"; a description is returned in its
        /// BestPlainText form, and when all three are empty the result is string.Empty.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                if (!string.IsNullOrEmpty(Label.Best))
                {
                    return Label.Best;
                }
                if (!string.IsNullOrEmpty(ItemName.Best))
                {
                    return ItemName.Best;
                }
                if (!string.IsNullOrEmpty(Description.Best))
                {
                    return Description.BestPlainText;
                }
                return string.Empty;
            }
        }

        public ObservableCollection<CustomField> CustomFields { get { return customFieldsField; } }

        [DataMember]
        public long MetadataRank { get; set; }

        [DataMember]
        public string RepositoryName { get; set; }

        [DataMember]
        public bool IsAuthoritative { get; set; }

        public virtual ObservableCollection<Attachment> Attachments
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// No initializer here, so Tags is null until set or deserialized.
        /// </summary>
        [DataMember]
        public Collection<string> Tags { get; set; }

        /// <summary>
        /// Not data members, so these are not carried by the data contract.
        /// </summary>
        public BasedOn BasedOn { get; set; }

        public TypedIdTriple SucceededBy { get; set; }

        public Uri ThumbnailImageUri { get; set; }

        public Uri BannerImageUri { get; set; }

        public void AddChild(IVersionable child)
        {
            throw new NotImplementedException();
        }

        public int RemoveChild(IdentifierTriple child)
        {
            throw new NotImplementedException();
        }

        public bool RemoveChild(IVersionable child)
        {
            throw new NotImplementedException();
        }

        public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            throw new NotImplementedException();
        }

        public Collection<Guid> ChildTypesAccepted
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public void Accept(IVersionableVisitor visitor)
        {
            throw new NotImplementedException();
        }

        public ObservableCollection<OtherMaterial> OtherMaterials
        {
            get
            {
                throw new NotImplementedException();
            }
        }
    }
}
