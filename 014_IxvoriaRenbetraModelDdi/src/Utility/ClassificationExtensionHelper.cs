/*
 * Stores classification metadata on versionable items as key/value user attributes. One attribute
 * under TypeKey flags an item as a statistical classification. Other properties go under the cm:
 * keys: multilingual strings and dates as JSON text, booleans as bool text, and item references as
 * URNs. Readers use the first attribute with the key and fall back to an untouched target, null or
 * false when it is missing or cannot be parsed. Writers go through EnsureAndGetUserAttribute,
 * which creates the attribute on first use so the same key is reused rather than added again.
 */
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public class ClassificationExtensionHelper
    {
        /// <summary>
        /// Key of the attribute that marks an item's kind; IsClassification compares its value with
        /// StatisticalClassificationValue.
        /// </summary>
        public static readonly string TypeKey = "extension:type";
        public static readonly string StatisticalClassificationValue = "cm:StatisticalClassification";
        public static readonly string ClassificationFamilyValue = "cm:ClassificationFamily";
        public static readonly string ClassificationSeriesValue = "cm:ClassificationSeries";
        /// <summary>
        /// Each key from here on is the Key of one user attribute, and the format of its Value
        /// depends on which SetExtendedProperty overload writes it.
        /// </summary>
        public static readonly string ClassificationSeriesContextKey = "cm:Context";
        public static readonly string ClassificationSeriesUnitsClassifiedKey = "cm:UnitsClassified";
        public static readonly string ClassificationSeriesOwnerKey = "cm:Owner";
        public static readonly string ClassificationReleaseDateKey = "cm:ReleaseDate";
        public static readonly string ClassificationTerminationDateKey = "cm:TerminationDate";
        public static readonly string ClassificationIsCurrentKey = "cm:IsCurrent"; 
        public static readonly string ClassificationMaintenanceUnitKey = "cm:MaintenanceUnit";
        public static readonly string ClassificationContactPersonKey = "cm:ContactPerson"; 
        public static readonly string ClassificationLegalBaseKey = "cm:LegalBase"; 
        public static readonly string ClassificationCopyrightKey = "cm:Copyright";
        public static readonly string ClassificationIsDisseminationAllowedKey = "cm:IsDisseminationAllowed";
        public static readonly string ClassificationIsVersionKey = "cm:IsVersion";
        public static readonly string ClassificationIsUpdateKey = "cm:IsUpdate"; 
        public static readonly string ClassificationIsFloatingKey = "cm:IsFloating";
        public static readonly string ClassificationPredecessorKey = "cm:Predecessor";
        public static readonly string ClassificationSuccessorKey = "cm:Successor";
        public static readonly string ClassificationDerivedFromKey = "cm:DerivedFrom";
        public static readonly string ClassificationUpdatesPossibleKey = "cm:UpdatesPossible";
        public static readonly string ClassificationVariantPurposeKey = "cm:VariantPurpose";
        public static readonly string ClassificationPredecessorNotesKey = "cm:PredecessorNotes";
        public static readonly string ClassificationSuccessorNotesKey = "cm:SuccessorNotes";
        public static readonly string ClassificationDerivedFromNotesKey = "cm:DerivedFromNotes";
        public static readonly string ClassificationUpdatesKey = "cm:Updates";
        public static readonly string ClassificationVariantKey = "cm:Variant";
        public static readonly string ClassificationVariantsAvailableKey = "cm:VariantsAvailable";
        public static readonly string ClassificationChangesFromTheStatisticalClassificationKey = "cm:ChangesFromTheStatisticalClassification";

        public static readonly string ClassificationItemIncludesKey = "cm:Includes";
        public static readonly string ClassificationItemIncludesAlsoKey = "cm:IncludesAlso";
        public static readonly string ClassificationItemExcludesKey = "cm:Excludes";
        public static readonly string ClassificationItemIsGeneratedKey = "cm:IsGenerated";
        public static readonly string ClassificationItemIsValidKey = "cm:IsValid";
        public static readonly string ClassificationItemCaseLawKey = "cm:CaseLaw";
        public static readonly string ClassificationItemValidFromKey = "cm:ValidFrom";
        public static readonly string ClassificationItemValidToKey = "cm:ValidTo";
        public static readonly string ClassificationItemIndexEntryTextKey = "cm:IndexEntryText";

        public static readonly string CorrespondenceTableKey = "cm:CorrespondenceTable";
        public static readonly string CategoryMappingKey = "cm:CategoryMapping";

        public static readonly string SourceClassificationKey = "cm:SourceClassification";
        public static readonly string TargetClassificationKey = "cm:TargetClassification";


        public static bool IsClassification(IVersionable item)
        {
            // Only the first attribute with TypeKey is checked. If it holds any other value, the
            // item is not treated as a classification, even when a later attribute with the same
            // key holds the classification value.
            var value = item.UserAttributes.Where(x => x.Key.Value == TypeKey).FirstOrDefault();

            if (value != null && value.Value.Value == StatisticalClassificationValue)
            {
                return true;
            }

            return false;
        }

        public static void MarkAsClassification(IVersionable item)
        {
            // An existing TypeKey attribute is left as it is, whatever its value, so repeated
            // calls add only one marker. If that attribute holds a different value,
            // IsClassification still returns false afterwards.
            var current = item.UserAttributes.Where(x => x.Key.Value == TypeKey).FirstOrDefault();
            if (current == null)
            {
                UserAttribute value = new UserAttribute();
                value.Key = new CodeValue(TypeKey);
                value.Value = new CodeValue(StatisticalClassificationValue);
                item.UserAttributes.Add(value);
            }
        }

        public static void UnmarkAsClassification(IVersionable item)
        {
            // Key and value must both match, so a TypeKey attribute with another value is kept;
            // only the first match is removed.
            var value = item.UserAttributes.Where(x => x.Key.Value == TypeKey && x.Value.Value == StatisticalClassificationValue).FirstOrDefault();
            if (value != null)
            {
                item.UserAttributes.Remove(value);
            }
        }


        public static void InitializeExtendedProperty(IVersionable item, string propertyKey, MultilingualString mlstr)
        {
            // Fills the caller's string in place instead of returning one; when the key is missing
            // or its JSON cannot be read, mlstr keeps its current content.
            var attribute = item.UserAttributes.Where(x => x.Key.Value == propertyKey).FirstOrDefault();
            if (attribute != null)
            {
                try
                {
                    // JSON nulls are skipped and leave those members at their defaults, and any
                    // dates read are converted to UTC.
                    var copy = JsonConvert.DeserializeObject<MultilingualString>(attribute.Value.Value, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, DateTimeZoneHandling = DateTimeZoneHandling.Utc });
                    mlstr.Copy(copy);
                }
                catch (Exception)
                {
                }
            }
        }

        public static Date InitializeDateExtendedProperty(IVersionable item, string propertyKey)
        {
            // Returns null when the key is absent or its text is not valid JSON for a Date.
            return GetJsonUserAttributeValue<Date>(item, propertyKey);
        }

        public static bool InitializeBooleanExtendedProperty(IVersionable item, string propertyKey)
        {
            // Missing or unparsable values read as false; bool.TryParse accepts "True" or "false"
            // in any letter case, matching what bool.ToString writes.
            return GetBooleanUserAttributeValue(item, propertyKey) ?? false;
        }

        public static IdentifierTriple InitializeExtendedProperty(IVersionable item, string propertyKey)
        {
            // Returns null only when the key is absent; otherwise the stored URN text is handed to
            // Ddi32Deserializer.ParseItemUrn.
            return GetIdentifierTripleUserAttributeValue(item, propertyKey);
        }

        public static void SetExtendedProperty(IVersionable item, string propertyKey, MultilingualString value)
        {
            var attribute = EnsureAndGetUserAttribute(item, propertyKey);
            // Overwrites any earlier value for the key, and the JSON written here is what the
            // MultilingualString reader above deserializes.
            attribute.Value = (CodeValue)JsonConvert.SerializeObject(value);
        }

        public static void SetExtendedProperty(IVersionable item, string propertyKey, Date value)
        {
            var attribute = EnsureAndGetUserAttribute(item, propertyKey);
            attribute.Value = (CodeValue)JsonConvert.SerializeObject(value);
        }

        public static void SetExtendedProperty(IVersionable item, string propertyKey, bool value)
        {
            var attribute = EnsureAndGetUserAttribute(item, propertyKey);
            // bool.ToString gives "True" or "False", which GetBooleanUserAttributeValue reads back
            // with bool.TryParse.
            attribute.Value = (CodeValue)value.ToString();
        }

        /// <summary>
        /// Sets an extended property that ia an reference to another item.
        /// </summary>
        /// <param name="item">The item that contains this extended property.</param>
        /// <param name="propertyKey">The key.</param>
        /// <param name="value">The item this extened property should reference.</param>
        public static void SetExtendedProperty(IVersionable item, string propertyKey, IVersionable value)
        {
            var attribute = EnsureAndGetUserAttribute(item, propertyKey);
            // A reference is stored as the URN of the target's composite id, the form
            // GetIdentifierTripleUserAttributeValue parses back.
            if (value != null)
            {
                attribute.Value = (CodeValue)Ddi32Serializer.GetItemUrn(value.CompositeId);
            }
            else
            {
                // A null target clears the reference by removing the first attribute under the
                // key, whether it was just fetched or just created, so no old URN stays under it.
                item.UserAttributes.Remove(attribute);
            }
        }

        private static bool? GetBooleanUserAttributeValue(IVersionable item, string propertyKey)
        {
            // Returns null both when the key is absent and when its text is not a boolean, so
            // callers cannot tell the two apart; InitializeBooleanExtendedProperty maps both to
            // false.
            var attribute = item.UserAttributes.Where(x => x.Key.Value == propertyKey).FirstOrDefault();
            if (attribute != null)
            {
                bool b;
                if (bool.TryParse(attribute.Value.Value, out b))
                {
                    return b;
                }
            }

            return null;
        }

        private static IdentifierTriple GetIdentifierTripleUserAttributeValue(IVersionable item, string propertyKey)
        {
            var attribute = item.UserAttributes.Where(x => x.Key.Value == propertyKey).FirstOrDefault();
            if (attribute != null)
            {
                return Ddi32Deserializer.ParseItemUrn(attribute.Value.Value);
            }

            return null;
        }

        private static T GetJsonUserAttributeValue<T>(IVersionable item, string propertyKey) where T : class
        {
            var attribute = item.UserAttributes.Where(x => x.Key.Value == propertyKey).FirstOrDefault();
            if (attribute != null)
            {
                try
                {
                    // Any deserialization error is swallowed and reported as null, the same as a
                    // missing key.
                    return JsonConvert.DeserializeObject<T>(attribute.Value.Value, new JsonSerializerSettings() { DateTimeZoneHandling = DateTimeZoneHandling.Utc, NullValueHandling = NullValueHandling.Ignore });
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        private static UserAttribute EnsureAndGetUserAttribute(IVersionable item, string propertyKey)
        {
            // Reuses the first attribute with the key, so repeated Set calls update one entry; a
            // new attribute gets only its Key, and the caller must assign Value.
            var result = item.UserAttributes.Where(x => x.Key.Value == propertyKey).FirstOrDefault();
            if (result == null)
            {
                result = new UserAttribute();
                result.Key = new CodeValue(propertyKey);
                item.UserAttributes.Add(result);
            }
            return result;
        }
    }
}
