/*
 * Describes a kind of custom field rather than a value: its identifier, item type, title,
 * description and value type, plus settings that apply only to some value types, such as long
 * text, a controlled vocabulary with its terms, or a relationship target. Setters return early on
 * equal values and otherwise raise a change notification. Copy builds a separate definition with
 * the same settings, and WatchProperties hooks the two multilingual texts for change tracking.
 */
using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model
{
    public class CustomFieldDefinition : NotificationObject
    {
        /// <summary>
        /// Each new definition gets a fresh identifier from IdentifierService, and ItemType starts
        /// as a fixed GUID; Copy overwrites both values.
        /// </summary>
        public CustomFieldDefinition()
        {
            this.DefinedTypeId = IdentifierService.GetNewIdentifier();
            this.ItemType = new Guid("30EA0200-7121-4F01-8D21-A931A182B86D");
        }

        private Guid defcBaseTypeId;
        public Guid DefinedTypeId
        {
            get { return this.defcBaseTypeId; }
            set
            {
                if ((this.defcBaseTypeId == value))
                {
                    return;
                }
                this.defcBaseTypeId = value;
                this.RaisePropertyChanged("DefinedTypeId");
            }
        }

        private Guid ItemTypeField;
        public Guid ItemType
        {
            get { return this.ItemTypeField; }
            set
            {
                if ((this.ItemTypeField == value))
                {
                    return;
                }
                this.ItemTypeField = value;
                this.OnPropertyChanged("ItemType");
            }
        }

        /// <summary>
        /// The title of the term
        /// </summary>
        private MultilingualString title = new MultilingualString();
        public MultilingualString Title
        {
            get { return title; }
        }

        /// <summary>
        /// The description of the term.
        /// </summary>
        private MultilingualString description = new MultilingualString();
        public MultilingualString Description
        {
            get { return description; }
        }

        /// <summary>
        /// Plain list with no change notifications; it is get-only, so callers edit this one
        /// instance, and Copy adds its strings to the new list.
        /// </summary>
        public List<string> ControlledVocabularyTerms { get; } = new List<string>();

        private CustomFieldType ValueTypeField;
        public CustomFieldType ValueType
        {
            get { return this.ValueTypeField; }
            set
            {
                if ((this.ValueTypeField == value))
                {
                    return;
                }
                this.ValueTypeField = value;
                this.OnPropertyChanged("ValueType");
            }
        }

        /// <summary>
        /// Backing field for IsLongText; its setter raises a notification only when the flag
        /// actually changes.
        /// </summary>
        private Boolean ltField;
        public bool IsLongText
        {
            get { return this.ltField; }
            set
            {
                if ((this.ltField == value))
                {
                    return;
                }
                this.ltField = value;
                this.RaisePropertyChanged("IsLongText");
            }
        }

        private TypedIdTriple controlledVocabularyId;
        public TypedIdTriple ControlledVocabularyId
        {
            get { return this.controlledVocabularyId; }
            set
            {
                if ((controlledVocabularyId == value))
                {
                    return;
                }
                this.controlledVocabularyId = value;
                this.OnPropertyChanged("ControlledVocabularyId");
            }
        }

        private Guid RelationshipTargetTypeField;
        public Guid RelationshipTargetType
        {
            get { return this.RelationshipTargetTypeField; }
            set
            {
                if ((this.RelationshipTargetTypeField == value))
                {
                    return;
                }
                this.RelationshipTargetTypeField = value;
                this.OnPropertyChanged("RelationshipTargetType");
            }
        }

        /// <summary>
        /// The constructor creates a new identifier, but the initializer then overwrites it with
        /// this DefinedTypeId, so the copy keeps the same identifier. Title and Description are
        /// copied into the copy's own instances, and the terms are added to a new list.
        /// </summary>
        public CustomFieldDefinition Copy()
        {
            var result = new CustomFieldDefinition()
            {
                DefinedTypeId = this.DefinedTypeId,
                ItemType = this.ItemType,
                ValueType = this.ValueType,
                IsLongText = this.IsLongText,
                ControlledVocabularyId = this.ControlledVocabularyId,
                RelationshipTargetType = this.RelationshipTargetType
            };
            result.Title.Copy(this.Title);
            result.Description.Copy(this.Description);
            result.ControlledVocabularyTerms.AddRange(this.ControlledVocabularyTerms);
            return result;
        }

        /// <summary>
        /// Builds a new array on each call that lists fourteen types in a fixed order, unlike
        /// CustomField.ValueTypes, which returns the enum values in declaration order.
        /// </summary>
        public static Array ValueTypes
        {
            get
            {
                CustomFieldType[] result = { CustomFieldType.String, 
                                             CustomFieldType.MultilingualString, 
                                             CustomFieldType.Uri,
                                             CustomFieldType.ControlledVocabulary,
                                             CustomFieldType.MultiSelectControlledVocabulary,
                                             CustomFieldType.Relationship,
                                             CustomFieldType.MultipleRelationship,
                                             CustomFieldType.DescribedRelationship,
                                             CustomFieldType.MultipleDescribedRelationship,
                                             CustomFieldType.Date,
                                             CustomFieldType.DateSpecification,
                                             CustomFieldType.MultipleDateSpecification,
                                             CustomFieldType.Number,
                                             CustomFieldType.Boolean };
                return result;
            }
        }

        /// <summary>
        /// Skipped when change tracking is switched off globally; otherwise the title and
        /// description are watched before the base class runs.
        /// </summary>
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking == true)
            {
                return;
            }

            WatchProperty(Title, "Title");
            WatchProperty(Description, "Description");
            base.WatchProperties();
        }

    }
}
