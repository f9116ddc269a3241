using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Provides properties that are required for identifiable and versionable items.
    /// Inherit from the <b>VersionableBase</b> class instead.
    /// <seealso cref="Ixvoria.Renbetra.Model.VersionableBase" />
    /// </summary>
    public abstract class IdentifiableBase : NotificationObject, IIdentifiable, IHasCustomFields
    {
        #region Fields
        /// <summary>
        /// Specifies the Default Agency Id for new members.
        /// </summary>
        private static string defaultAgencyIdField;
        private string AgencyIdField;
        private UserIdCollection userIDsField = new UserIdCollection();
        private Guid identifierField;
        private ObservableCollection<CustomField> customFieldsField = new ObservableCollection<CustomField>();
        private ObservableCollection<UserAttribute> userAttributes = new ObservableCollection<UserAttribute>();

#endregion

        #region Properties
        /// <summary>
        /// Specifies the Default Agency Id to use when creating a new Identifiable Element.
        /// </summary>
        public static string DefaultAgencyId
        {
            get
            {
                return defaultAgencyIdField;
            }
            set
            {
                defaultAgencyIdField = value;
            }
        }

        /// <summary>
        /// Provides an Agency Id for the Identifiable Element.
        /// </summary>
        /// <remarks>
        /// <para>
        /// When using the MetadataSystem API, the agency is configured outside of the API itself, for instance, on the running IIS server. Only change the agency identifier if you have been explicitly authorized to use another agency.
        /// </para>
        /// <para>
        /// Other agency identifiers that cannot be related to a specific organization begin "aa". These identifiers can be used when you know that it is safe to do so. For example, they can be used in a private MetadataSystem installation.
        /// </para>
        /// </remarks>
        [Display(GroupName = "Basic", Order = 0)]
        public string AgencyId
        {
            get
            {
                return AgencyIdField;
            }
            set
            {
                // Ordinal comparison means "Int.Example" and "int.example" count as different
                // agencies here, even though DeterministicDdiUuid lowercases the agency when it
                // derives identifiers.
                if (string.Equals(AgencyIdField, value, StringComparison.Ordinal))
                    return;
                AgencyIdField = value;
                OnPropertyChanged("AgencyId");
            }
        }

        /// <summary>
        /// Specifies the Item Version Identifier for an Identifiable Element.
        /// </summary>
        /// <remarks>
        /// For most items, this is generated automatically when the <c>IncrementVersion</c>
        /// method is called. For items that need to specify manual identifiers, there are
        /// additional modification helper functions. For instance, in the
        /// “DataManipulationHelper” class are several functions that operate on grids or layouts
        /// and auto-assign the version.
        /// </remarks>
        [Display(GroupName = "Basic", Order = 0)]
        public Guid Identifier
        {
            get
            {
                return identifierField;
            }
            set
            {
                // Assigning the same Guid again returns early, so no change event is raised and
                // the item is not reported as modified.
                if (identifierField == value)
                    return;
                identifierField = value;
                this.RaisePropertyChanged("Identifier");
            }
        }

        /// <summary>
        /// Provides a list of Identifiers for other item version configurations.
        /// </summary>
        /// <remarks>
        /// <para>The MetadataSystem supports grouping item versions together. For instance, a
        /// survey might refer to a 5-year version and a 10-year version of a question. Furthermore, each
        /// version might refer to a translation.</para> 
        /// <para>This
        /// can make item version selection more complicated, because it’s impossible to know
        /// if “older” item versions are tied to newer formats. For instance, maybe there is a
        /// newer 5-year translation in French, but there is no French translation available for
        /// the 10-year French trnslation. The MetadataSystem provides the “UserIds” as a way
        /// to describe the group name for the item. </para>
        /// <para>A change in item version does not update the userId, so if you retrieve the latest
        /// question for UserId=”1960CensusQuestion_1”, you might get an English version in
        /// V4.0, and a French version in 5.2, Instead, querying for LatestRevision can be
        /// used to identify the item for that format and language.</para>
        /// <para>There are many different types of “UserIds”. One strongly recommended usage
        /// is to have the first “UserId” be a programmatic name for the item. This first UserId is the one exposed in DDI metadata.</para>
        /// </remarks>
        public UserIdCollection UserIds
        {
            get
            {
                return userIDsField;
            }
        }

        /// <summary>
        /// Provides a dictionary of custom fields. Use CustomFieldSchema to
        /// retrieve an enumeration representing all known CustomFieldDefinitions.
        /// </summary>
        public ObservableCollection<CustomField> CustomFields
        {
            get
            {
                return customFieldsField;
            }
        }

        /// <summary>
        /// A set of tags that allow arbitrary metadata to be embedded.
        /// </summary>
        public ObservableCollection<UserAttribute> UserAttributes
        {
            get { return userAttributes; }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new Identifiable Element.
        /// </summary>
        protected IdentifiableBase()
        {
            // The agency is assigned before the identifier, so a service consulted by
            // GetNewIdentifier sees an item whose AgencyId is already set. Both setters still
            // raise change events, but no handler can be attached yet during construction.
            this.AgencyId = DefaultAgencyId;
            // This parameterless overload never derives a deterministic value, even when
            // UseDeterministicUuids is on. An item that needs a stable identifier has to reassign
            // Identifier later.
            this.Identifier = IdentifierService.GetNewIdentifier();

        }
        #endregion

        #region Methods
        /// <summary>
        /// Provides a helper function to return the user-id value of the item.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public string GetUserIdValue(string type)
        {
            // When several user ids share a type, only the first one in collection order is
            // returned. Identifier comparison uses the == operator on strings, so it is ordinal
            // and case-sensitive.
            var userIdValue = UserIds.Where(id => (id.Type == type)).Select(x => x.Identifier).FirstOrDefault();
            // A missing type and a present type with a null identifier both come back as an empty
            // string, so callers cannot tell the two cases apart.
            if (userIdValue == null) return string.Empty;
            return userIdValue;
        }

        #region Child Navigation
        /// <summary>
        /// Provides a collection of the children for the item.
        /// </summary>
        /// <remarks>
        /// The “children” of this item include the things that are directly referenced by it. It does
        /// not include any references from Reference Collections. 
        /// This method returns explicit children available. For Item-type specific
        /// children that are implicitly known, use
        /// <c>GetKnownChildren</c> instead.
        /// </remarks>
        /// <returns></returns>
        public virtual ChildItemCollection GetChildren()
        {
            // Only custom fields contribute here. Each reference is filed as non-concrete, and
            // null references are skipped, so a partly filled field yields no child rather than a
            // null entry.
            ChildItemCollection result = new ChildItemCollection();
            foreach (var item in this.CustomFields)
            {
                // The checks are separate ifs, not else-ifs, but a field has exactly one
                // ValueType, so at most one branch applies per field.
                if (item.ValueType == CustomFieldType.ControlledVocabulary || item.ValueType == CustomFieldType.MultiSelectControlledVocabulary)
                {
                    if (item.ControlledVocabularyId != null)
                        result.NonConcreteReferences.Add(item.ControlledVocabularyId);
                }
                if (item.ValueType == CustomFieldType.Relationship || item.ValueType == CustomFieldType.DescribedRelationship)
                {
                    if (item.RelatedItemIdValue != null)
                        result.NonConcreteReferences.Add(item.RelatedItemIdValue);
                }
                if (item.ValueType == CustomFieldType.MultipleRelationship || item.ValueType == CustomFieldType.MultipleDescribedRelationship)
                {
                    if (item.MultipleRelatedItemIdsValue != null && item.MultipleRelatedItemIdsValue.Count > 0)
                    {
                        // Null entries are filtered out before the merge. The Count check only
                        // skips the call for an empty list.
                        result.NonConcreteReferences.Merge(item.MultipleRelatedItemIdsValue.Where(x => x != null));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Provides the capability to replace a single item with another item. This is
        /// used by administration tools like the MetadataSystem Administrator to replace
        /// one item with another Item.
        /// </summary>
        /// <param name="toReplace">The item that should no longer be referenced.</param>
        /// <param name="child">A new child item that should be used instead.</param>
        /// <returns>The total number of replacements.</returns>
        public virtual int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // Only child is checked for null. A null toReplace is compared through Equals and
            // simply matches nothing.
            if (child == null) { throw new ArgumentNullException("child"); }
            int replacements = 0;
            foreach (var item in customFieldsField)
            {
                if (item.ValueType == CustomFieldType.ControlledVocabulary || item.ValueType == CustomFieldType.MultiSelectControlledVocabulary)
                {
                    if (item.ControlledVocabularyId != null && item.ControlledVocabularyId.CompositeId.Equals(toReplace))
                    {
                        // A new TypedIdTriple is built for each match, so replaced fields never
                        // share one reference object.
                        item.ControlledVocabularyId = new TypedIdTriple(child.CompositeId, child.ItemType);
                        replacements++;
                    }
                }
                if (item.ValueType == CustomFieldType.Relationship || item.ValueType == CustomFieldType.DescribedRelationship)
                {
                    if (item.RelatedItemIdValue != null && item.RelatedItemIdValue.CompositeId.Equals(toReplace))
                    {
                        item.RelatedItemIdValue = new TypedIdTriple(child.CompositeId, child.ItemType);
                        replacements++;
                    }
                }
                if (item.ValueType == CustomFieldType.MultipleRelationship || item.ValueType == CustomFieldType.MultipleDescribedRelationship)
                {
                    if (item.MultipleRelatedItemIdsValue != null && item.MultipleRelatedItemIdsValue.Count > 0)
                    {
                        // The loop assigns in place and keeps the list length, so indices stay
                        // valid without adjusting i.
                        for (int i = 0; i < item.MultipleRelatedItemIdsValue.Count; i++)
                        {
                            var mrik = item.MultipleRelatedItemIdsValue[i];
                            if (mrik != null && mrik.CompositeId.Equals(toReplace))
                            {
                                item.MultipleRelatedItemIdsValue[i] = new TypedIdTriple(child.CompositeId, child.ItemType);
                                replacements++;
                            }
                        }
                    }
                }
            }
            // The return value counts every replaced reference across all fields. For example, one
            // relationship field plus two matching entries in a multiple-relationship list return
            // 3.
            return replacements;
        }

        /// <summary>
        /// Provides the capability to remove a child from the item. This is used
        /// when you call <c>Version</c> or <c>CreateRevision</c> method with
        /// items that should be removed.
        /// </summary>
        /// <param name="child"></param>
        /// <returns></returns>
        public virtual int RemoveChild(IdentifierTriple child)
        {
            if (child == null) { throw new ArgumentNullException("child"); }
            int replacements = 0;
            foreach (var item in customFieldsField)
            {
                if (item.ValueType == CustomFieldType.ControlledVocabulary || item.ValueType == CustomFieldType.MultiSelectControlledVocabulary)
                {
                    if (item.ControlledVocabularyId != null && item.ControlledVocabularyId.CompositeId.Equals(child))
                    {
                        item.ControlledVocabularyId = null;
                        replacements++;
                    }
                }
                if (item.ValueType == CustomFieldType.Relationship || item.ValueType == CustomFieldType.DescribedRelationship)
                {
                    if (item.RelatedItemIdValue != null && item.RelatedItemIdValue.CompositeId.Equals(child))
                    {
                        item.RelatedItemIdValue = null;
                        // For a described relationship the description loses its subject, so it is
                        // cleared together with the reference. This copies an empty
                        // MultilingualString into the existing instance rather than replacing it.
                        if (item.ValueType == CustomFieldType.DescribedRelationship)
                            item.MultilingualStringValue.Copy(new MultilingualString());
                        replacements++;
                    }
                }
                if (item.ValueType == CustomFieldType.MultipleRelationship || item.ValueType == CustomFieldType.MultipleDescribedRelationship)
                {
                    if (item.MultipleRelatedItemIdsValue != null && item.MultipleRelatedItemIdsValue.Count > 0)
                    {
                        for (int i = 0; i < item.MultipleRelatedItemIdsValue.Count; i++)
                        {
                            var mrik = item.MultipleRelatedItemIdsValue[i];
                            if (mrik != null && mrik.CompositeId.Equals(child))
                            {
                                // Stepping i back after RemoveAt makes the loop re-check the index
                                // that the next element just moved into. Without it, two adjacent
                                // matches would leave the second in place.
                                item.MultipleRelatedItemIdsValue.RemoveAt(i); i--;
                                replacements++;
                            }
                        }
                    }
                }
            }
            return replacements;
        }
        
        /// <summary>
        /// Replaces the item returned by the getter with the given child, through the setter, when the item's identifier matches.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="getter">Function that gets the value to check. This should be a method or function that gets either the current value or the ref/out parameter in a TryGet type method.</param>
        /// <param name="setter">Delegate that sets the property, e.g. () => foo.PropertyName = bar.</param>
        /// <param name="toReplace">The identifier triple of the item to replace.</param>
        /// <param name="child">The replacement item.</param>
        /// <returns>The count of changes.</returns>
        public static int TryReplaceChild<T>(Func<T> getter, Action<T> setter, IdentifierTriple toReplace, IVersionable child)
            where T : class, IVersionable
        {
            // Returns 1 only when the current value's composite id equals toReplace and child is a
            // T. A null current value, a different id or a child of another type leaves the
            // property untouched and returns 0. Example: TryReplaceChild(() => Foo, v => Foo = v,
            // id, child).
            T itemValue = getter();
            if (itemValue == null)
            {
                return 0;
            }
            if (itemValue.CompositeId == toReplace)
            {
                T tchild = child as T;
                if (tchild != null)
                {
                    setter(tchild);
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// A helper function to remove children.
        /// </summary>
        /// <param name="itemToRemove"></param>
        /// <param name="lists"></param>
        /// <returns></returns>
        public static int RemoveChildHelper(IdentifierTriple itemToRemove, params System.Collections.IList[] lists)
        {
            // Null lists among the params are skipped. Entries that are not IVersionable are left
            // alone and never compared.
            if (itemToRemove == null) { throw new ArgumentNullException("itemToRemove"); }
            int removedCount = 0;
            foreach (var list in lists)
            {
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        IVersionable item = list[i] as IVersionable;
                        if (item != null)
                        {
                            if (item.CompositeId.Equals(itemToRemove))
                            {
                                list.RemoveAt(i);
                                // The index is decremented for the same reason as in RemoveChild,
                                // so consecutive matching entries are all removed.
                                i--;
                                removedCount++;
                            }
                        }
                    }
                }
            }
            return removedCount;
        }
        #endregion

        /// <summary>
        /// Allows user code to send property change events for identifiable properties.
        /// </summary>
        protected override void WatchProperties()
        {
            // WatchProperties runs from the NotificationObject constructor, before this class's
            // field initializers would normally matter. userIDsField is initialised in a field
            // initializer, so it already exists when this line runs.
            if (VersionableBase.DisableChangeTracking) return;
            // Edits to the UserIds collection, and to the UserId objects inside it, surface as a
            // "UserIds" change on this item.
            this.PropagateChildChanges(UserIds, "UserIds");
            base.WatchProperties();
        }
        #endregion
    }
}
