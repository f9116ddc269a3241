/*
 * Walks two objects of the same runtime type through reflection and records each differing public
 * property as a Difference. All of them go into one DifferenceResult held on the instance, so
 * repeated calls on one detector keep adding to the same list. A top-level call also matches list
 * elements by Identifier and user ids by type and position, while nested calls only walk
 * properties. Multilingual strings are compared per language, versionable references by
 * CompositeId, other reference values by recursing, and everything else through Equals. Recursion
 * depth is counted in a field and capped. The last versionable objects seen supply the
 * responsibility and rationale stamped on non-collection differences.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Ixvoria.Renbetra.Model.Utility;


namespace Ixvoria.Renbetra.Model.DifferenceDetection
{
    public class GenericDifferenceDetector
    {
        /// <summary>
        /// Overwritten whenever a visited old or new object is versionable, including nested ones,
        /// and not restored on return. Differences recorded after a nested call therefore carry
        /// that nested item's VersionResponsibility and VersionRationale.
        /// </summary>
        IVersionable oldVersionableItem;
        IVersionable versionableItem;
        /// <summary>
        /// Current nesting depth: each call increments it on entry and decrements it on the capped
        /// return and on normal completion.
        /// </summary>
        int recursions;

        /// <summary>
        /// Created once per detector and appended to by every call. GetCollectionDifferences swaps
        /// it out temporarily to isolate one pair of elements.
        /// </summary>
        private DifferenceResult resultField = new DifferenceResult();
        
        public DifferenceResult Result
        {
            get{ return resultField; }
        }

        /// <summary>
        /// Requires both items to be non-null and of exactly the same runtime type. itemName is
        /// copied into every Difference as ItemLabel, and nested calls pass the same name. A
        /// property deep in the graph is therefore reported under the top item's label with only
        /// its own property name. isTopLevelComparison enables list matching and user id
        /// comparison, and recursive calls pass false.
        /// </summary>
        public DifferenceResult DetectDifferences(object oldItem, object newItem, string itemName = "", bool isTopLevelComparison = true)
        {
            recursions++;

            if (oldItem == null)
            {
                throw new ArgumentNullException("oldItem");
            }

            if (newItem == null)
            {
                throw new ArgumentNullException("newItem");
            }

            // This is exact type equality, so a base-class instance against a subclass instance
            // throws rather than being compared on shared properties.
            if (newItem.GetType() != oldItem.GetType())
            {
                throw new InvalidOperationException("Items must be of the same type");
            }

            // The depth cap makes the 31st nested level, counting the top call, return the result
            // gathered so far without comparing anything. This also stops reference cycles that
            // the direct self-reference check further down cannot catch.
            if (recursions > 30)
            {
                recursions--;
                return Result;
            }

            // We might recurse into Versionable child object types, check to see if we need to set the oldVersionableItem and versionableItem objects
            IVersionable oldItemAsIVersionable = oldItem as IVersionable;
            if (oldItemAsIVersionable != null)
            {
                oldVersionableItem = oldItemAsIVersionable;
            }
            IVersionable newItemAsIVersionable = newItem as IVersionable;
            if (newItemAsIVersionable != null)
            {
                versionableItem = newItemAsIVersionable;
            }

            Type type = oldItem.GetType();

            // Iterate over all of the elements this group contains and compare their identities
            if (oldItem is IList && newItem is IList && isTopLevelComparison)
            {
                // Only a top-level call treats lists element by element, with "Items" as the
                // property name. Lists met during recursion are walked like any other object.
                List<Difference> itemDifferences = GetCollectionDifferences("Items", oldItem as IList, newItem as IList, itemName);
                foreach (var itemDifference in itemDifferences)
                {
                    this.Result.Diffs.Add(itemDifference);
                }
            }

            // If this is a top-level comparison, attempt to compare the UserId collections and the CustomField collections
            if (isTopLevelComparison && oldVersionableItem != null && versionableItem != null)
            {
                // Runs only once a versionable pair has been seen, in this call or an earlier call
                // on the same instance.
                GetUserIdCollectionDifferences("UserIDs", oldVersionableItem.UserIds, versionableItem.UserIds, itemName);
                GetCustomFieldCollectionDifferences("CustomFields", oldVersionableItem.CustomFields, versionableItem.CustomFields, itemName);
            }

            // Reads every public property of the runtime type, inherited ones included, in the
            // order reflection returns them, which is also the order in which differences are
            // recorded.
            foreach (PropertyInfo typeProperty in type.GetProperties())
            {
                // Skips properties declared on the two base classes (matched by simple type name),
                // properties marked NoDiff, and navigation links such as Predecessor or Parent
                // that point to other items. Skipping Item also avoids reading an indexer, which
                // reflection cannot read without index arguments.
                if (typeProperty.DeclaringType.Name == "VersionableBase" ||
                    typeProperty.DeclaringType.Name == "IdentifiableBase" ||
                    typeProperty.Name == "SyncRoot" ||
                    typeProperty.Name == "Item" ||
                    typeProperty.Name == "Count" ||
                    typeProperty.Name == "HasValue" ||
                    typeProperty.Name == "Predecessor" ||
                    typeProperty.Name == "Successor" ||
                    typeProperty.Name == "DerivedFrom" ||
                    typeProperty.Name == "VariantOf" ||
                    typeProperty.Name == "ExcludesClassificationItems" ||
                    typeProperty.Name == "SuccessorItems" ||
                    typeProperty.Name == "Parent" ||
                    typeProperty.GetCustomAttributes(typeof(Ixvoria.Renbetra.Model.NoDiffAttribute), false).Length > 0
                   )
                {
                    continue;
                }

                // If this is a MultilingualString, handle it as a special case
                if (typeProperty.PropertyType == typeof(MultilingualString))
                {
                    // The type test above is an exact match, so a property typed as a subclass of
                    // MultilingualString goes through the general path instead.
                    MultilingualString oldMultilingualString = typeProperty.GetValue(oldItem, null) as MultilingualString;
                    MultilingualString newMultilingualString = typeProperty.GetValue(newItem, null) as MultilingualString;
                    List<Difference> multilingualStringDifferences = GetMultilingualStringDifferences(typeProperty.Name, oldMultilingualString, newMultilingualString, itemName);
                    foreach (var difference in multilingualStringDifferences)
                    {
                        this.Result.Diffs.Add(difference);
                    }
                    continue;
                }
                else if (
                         typeProperty.PropertyType.FullName.Contains("ObservableCollection") 
                         || typeProperty.PropertyType.FullName.Contains("Guid")
                        )
                {
                    // The test is a substring match on the full type name, so Guid, Nullable<Guid>
                    // and every ObservableCollection<T> are skipped. Identifiers and observable
                    // collections therefore never produce differences in this loop.
                    continue;
                }

                // The recursion path below takes non-string reference types whose two values are
                // both present and neither is the object that holds the property. Value types,
                // strings, and pairs with one side null fall to the simple comparison in the else
                // branch.
                object oldValue = typeProperty.GetValue(oldItem, null);
                object newValue = typeProperty.GetValue(newItem, null);

                // Prevent infinite recursion if the objects refer back to each other
                if (!typeProperty.PropertyType.IsPrimitive && !typeProperty.PropertyType.IsEnum && !typeProperty.PropertyType.IsValueType
                    && typeProperty.PropertyType != typeof(string) && oldValue != null && newValue != null
                    && newValue != newItem && oldValue != oldItem)
                {
                    // Check for IVersionable, as we need to preserve its versioning and VersionRationale information.
                    // Check to see if the CompositeId's match -- if so, this is not a different item; it is identical.
                    IVersionable oldVersionable = oldValue as IVersionable;
                    // A referenced versionable item is compared only by CompositeId and never
                    // descended into. The continue skips recursion even when the ids match, so
                    // edits inside a referenced item are not reported through the item that refers
                    // to it.
                    if (oldVersionable != null)
                    {
                        IVersionable newVersionable = newValue as IVersionable;
                        if (newVersionable != null)
                        {
                            // A Changed entry shows the two CompositeIds as strings.
                            if (oldVersionable.CompositeId != newVersionable.CompositeId)
                            {
                                Difference difference = new Difference
                                                            {
                                                                ItemLabel = itemName,
                                                                PropertyName = typeProperty.Name,
                                                                DifferenceType = DifferenceType.Changed,
                                                                OldValue = oldVersionable.CompositeId.ToString(),
                                                                NewValue = newVersionable.CompositeId.ToString(),
                                                                VersionResponsibility = this.versionableItem?.VersionResponsibility,
                                                                VersionRationale = this.versionableItem?.VersionRationale
                                                            };
                                this.Result.Diffs.Add(difference);
                            }

                            continue;
                        }
                    }

                    // A concrete declared type recurses directly, and if the two values are
                    // different subclasses the nested call's same-type check throws. Reflection
                    // reports interfaces as abstract, so interface-typed properties take the else
                    // branch. There, matching runtime types recurse and differing ones are
                    // reported as a change of type name.
                    if (!typeProperty.PropertyType.IsAbstract)
                    {
                        DetectDifferences(oldValue, newValue, itemName, false);
                    }
                    else
                    {
                        // Else if the type is an abstract class, just compare the string representations of the types. That should be sufficient to
                        // know if the base object referenced is different.
                        if (oldValue.GetType() == newValue.GetType())
                        {
                            DetectDifferences(oldValue, newValue, itemName, false);
                        }
                        else
                        {
                            // Records the runtime type names of the two values, for example two
                            // different subclasses of one abstract base.
                            Difference difference = new Difference
                                                        {
                                                            ItemLabel = itemName,
                                                            PropertyName = typeProperty.Name,
                                                            DifferenceType = DifferenceType.Changed,
                                                            OldValue = typeProperty.GetValue(oldItem)?.GetType().Name,
                                                            NewValue = typeProperty.GetValue(newItem)?.GetType().Name,
                                                            VersionResponsibility = this.versionableItem?.VersionResponsibility,
                                                            VersionRationale = this.versionableItem?.VersionRationale
                                                        };
                            this.Result.Diffs.Add(difference);
                        }
                    }
                }
                else
                {
                    // Same results are dropped, so only Changed entries from the simple comparison
                    // reach the result.
                    Difference difference = this.GetSimpleDifference(typeProperty.Name, oldValue, newValue, itemName);
                    if (difference == null || difference.DifferenceType != DifferenceType.Same)
                    {
                        this.Result.Diffs.Add(difference);
                    }
                }
            }

            recursions--;
            return this.Result;
        }

        private void GetCustomFieldCollectionDifferences(string propertyName, ObservableCollection<CustomField> oldCustomFields, ObservableCollection<CustomField> newCustomFields, string itemName)
        {
        }

        /// <summary>
        /// Matches user identifiers by their Type. The second, third... identifier of one Type is
        /// keyed "Type (2)", "Type (3)"..., so they are matched by their position within the Type.
        /// A null collection makes it throw.
        /// </summary>
        private void GetUserIdCollectionDifferences(string propertyName, UserIdCollection oldUserIds, UserIdCollection newUserIds, string itemName)
        {
            // Example: types in collection order X, Y, X give the keys "X", "Y" and "X (2)".
            // GroupBy keeps first-appearance order and each group's original order, so a key's
            // position means order within the collection.
            static Dictionary<string, UserId> ByTypeAndPosition(UserIdCollection userIds) => userIds.GroupBy(uid => uid.Type)
                .SelectMany(g => g.Select((uid, n) => KeyValuePair.Create(n == 0 ? g.Key : $"{g.Key} ({n + 1})", uid)))
                .ToDictionary();
            Dictionary<string, UserId> oldUniqueIds = ByTypeAndPosition(oldUserIds);
            Dictionary<string, UserId> newUniqueIds = ByTypeAndPosition(newUserIds);

            // For old X:a, X:b and new X:b, key "X" is reported Changed from a to b and "X (2)" is
            // reported Removed. Matching is by position within the type, not by identifier value.
            foreach (KeyValuePair<string, UserId> oldUniqueIdPair in oldUniqueIds)
            {
                UserId newUserId;
                if (!newUniqueIds.TryGetValue(oldUniqueIdPair.Key, out newUserId))
                {
                    Difference difference = new Difference
                                                {
                                                    ItemLabel = itemName,
                                                    PropertyName = propertyName + " (" + oldUniqueIdPair.Key + ")",
                                                    DifferenceType = DifferenceType.Removed,
                                                    OldValue = oldUniqueIdPair.Value.Identifier,
                                                    VersionResponsibility = this.versionableItem?.VersionResponsibility,
                                                    VersionRationale = this.versionableItem?.VersionRationale
                                                };
                    this.Result.Diffs.Add(difference);
                }
                else
                {
                    if (oldUniqueIdPair.Value.Identifier != newUserId.Identifier)
                    {
                        Difference difference = new Difference
                                                    {
                                                        ItemLabel = itemName,
                                                        PropertyName = propertyName + " (" + oldUniqueIdPair.Key + ")",
                                                        DifferenceType = DifferenceType.Changed,
                                                        OldValue = oldUniqueIdPair.Value.Identifier,
                                                        NewValue = newUserId.Identifier,
                                                        VersionResponsibility = this.versionableItem?.VersionResponsibility,
                                                        VersionRationale = this.versionableItem?.VersionRationale
                                                    };
                        this.Result.Diffs.Add(difference);
                    }
                }
            }

            foreach (KeyValuePair<string, UserId> newUniqueIdPair in newUniqueIds)
            {
                if (!oldUniqueIds.ContainsKey(newUniqueIdPair.Key))
                {
                    Difference difference = new Difference
                                                {
                                                    ItemLabel = itemName,
                                                    PropertyName = propertyName + " (" + newUniqueIdPair.Key + ")",
                                                    DifferenceType = DifferenceType.Added,
                                                    NewValue = newUniqueIdPair.Value.Identifier,
                                                    VersionResponsibility = this.versionableItem?.VersionResponsibility,
                                                    VersionRationale = this.versionableItem?.VersionRationale
                                                };
                    this.Result.Diffs.Add(difference);
                }
            }
        }

        /// <summary>
        /// Builds a Difference stamped with the current versionable item's responsibility and
        /// rationale, then classifies it. Both null is Same. Otherwise Equals on the old value
        /// decides, so boxed values compare by value and strings by content. Changed entries carry
        /// the ToString forms, with null for a missing side. An empty property name throws.
        /// </summary>
        private Difference GetSimpleDifference(string propertyName, object oldValue, object newValue, string itemName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }

            Difference difference = new Difference()
                                        {
                                            ItemLabel = itemName,
                                            PropertyName = propertyName,
                                            VersionResponsibility = this.versionableItem?.VersionResponsibility,
                                            VersionRationale = this.versionableItem?.VersionRationale
                                        };

            // Compare the two elements on equality
            if (oldValue == null && newValue == null)
            {
                difference.DifferenceType = DifferenceType.Same;
            }
            else if (oldValue != null)
            {
                if (oldValue.Equals(newValue))
                {
                    difference.DifferenceType = DifferenceType.Same;
                }
                else
                {
                    difference.DifferenceType = DifferenceType.Changed;
                    difference.OldValue = oldValue.ToString();
                    difference.NewValue = newValue != null ? newValue.ToString() : null;
                }
            }
            else
            {
                // Reached only when oldValue is null and newValue is not, so OldValue is always
                // null here.
                difference.DifferenceType = DifferenceType.Changed;
                difference.OldValue = oldValue != null ? oldValue.ToString() : null;
                difference.NewValue = newValue.ToString();
            }
            return difference;
        }

        /// <summary>
        /// Matches IVersionable elements by Identifier and ignores elements that are not
        /// versionable. Example: old A, B and new B, C give A Removed, B's property differences,
        /// and C Added with AddedItem set. These entries take responsibility and rationale from the
        /// element itself. Each lookup scans the other list, so cost grows with the product of the
        /// two lengths. With duplicate identifiers, every old duplicate is compared against the
        /// first matching new element. The one caller passes two non-null lists.
        /// </summary>
        private List<Difference> GetCollectionDifferences(string propertyName, IList oldValue, IList newValue, string itemName)
        {
            List<Difference> collectionDifferences = new List<Difference>();
            if (oldValue != null || newValue != null)
            {
                if (oldValue != null)
                {
                    foreach (IVersionable item in oldValue.OfType<IVersionable>())
                    {
                        IEnumerable<IVersionable> query = from versionable in newValue.OfType<IVersionable>() where versionable.Identifier == item.Identifier select versionable;
                        if (query.Count() <= 0)
                        {
                            Difference difference = new Difference
                            {
                                ItemLabel = itemName,
                                PropertyName = propertyName,
                                DifferenceType = DifferenceType.Removed,
                                OldValue = item.ToString(),
                                VersionResponsibility = item.VersionResponsibility,
                                VersionRationale = item.VersionRationale
                            };
                            collectionDifferences.Add(difference);
                        }
                        else
                        {
                            // Item exists, but may be different?
                            IVersionable newItem = query.First();

                            // The nested call collects into a fresh Result, so only the diffs for
                            // this pair are copied into this list and added back at the caller.
                            DifferenceResult savedResult = resultField;
                            resultField = new DifferenceResult();
                            DifferenceResult differenceResult;
                            // The finally restores the caller's result even if the nested
                            // comparison throws, so later differences are not written into the
                            // discarded per-pair result.
                            try
                            {
                                differenceResult = DetectDifferences(item, newItem, itemName, false);
                            }
                            finally
                            {
                                resultField = savedResult;
                            }
                            foreach (var diff in differenceResult.Diffs)
                            {
                                collectionDifferences.Add(diff);
                            }
                        }
                    }

                    // Now check to see if a new item has been added
                    foreach (IVersionable item in newValue.OfType<IVersionable>())
                    {
                        if (oldValue.OfType<IVersionable>().Where(versionable => versionable.Identifier == item.Identifier).Count() <= 0)
                        {
                            Difference difference = new Difference
                                                        {
                                                            ItemLabel = itemName,
                                                            PropertyName = propertyName,
                                                            DifferenceType = DifferenceType.Added,
                                                            NewValue = item.ToString(),
                                                            AddedItem = item,
                                                            VersionResponsibility = item.VersionResponsibility,
                                                            VersionRationale = item.VersionRationale
                                                        };
                            collectionDifferences.Add(difference);
                        }
                    }
                }
                else
                {
                    foreach (IVersionable item in newValue.OfType<IVersionable>())
                    {
                        if (!oldValue.Contains(item))
                        {
                            Difference difference = new Difference
                                                        {
                                                            ItemLabel = itemName,
                                                            PropertyName = propertyName,
                                                            DifferenceType = DifferenceType.Added,
                                                            NewValue = item.ToString(),
                                                            AddedItem = item,
                                                            VersionResponsibility = item.VersionResponsibility,
                                                            VersionRationale = item.VersionRationale
                                                        };
                            collectionDifferences.Add(difference);
                        }
                    }
                }
            }
            return collectionDifferences;
        }

        /// <summary>
        /// Compares language by language. Example: old {en: A, fr: B} and new {en: A2, de: C} for
        /// Label give "Label (en)" Changed, "Label (fr)" Removed and "Label (de)" Added. The stored
        /// texts decide whether a language changed, but the reported values come from
        /// GetPlainTextForLanguage.
        /// </summary>
        private List<Difference> GetMultilingualStringDifferences(string propertyName, MultilingualString oldValue, MultilingualString newValue, string itemName)
        {
            List<Difference> multilingualStringDifferences = new List<Difference>();
            if (oldValue != null || newValue != null)
            {
                if (oldValue != null && newValue != null)
                {
                    foreach (KeyValuePair<string, string> oldMultilingualStringKeyValuePair in oldValue)
                    {
                        // Check to see if a translation was removed
                        string oldValueKey = oldMultilingualStringKeyValuePair.Key;
                        string oldValueForLanguageKey = oldMultilingualStringKeyValuePair.Value;
                        string oldValueWithoutXHtml = oldValue.GetPlainTextForLanguage(oldMultilingualStringKeyValuePair.Key);

                        // Removed entries alone append the language code to OldValue as well as to
                        // PropertyName.
                        if (!newValue.ContainsKey(oldValueKey))
                        {
                            Difference multilingualStringDifference = new Difference
                                                                            {
                                                                                ItemLabel = itemName,
                                                                                PropertyName = propertyName + " (" + oldValueKey + ")",
                                                                                DifferenceType = DifferenceType.Removed,
                                                                                OldValue = oldValueWithoutXHtml + " (" + oldValueKey + ")",
                                                                                VersionResponsibility = this.versionableItem?.VersionResponsibility,
                                                                                VersionRationale = this.versionableItem?.VersionRationale
                                                                            };
                            multilingualStringDifferences.Add(multilingualStringDifference);
                        }
                        else
                        {
                            // The language exists in both, but does the string value differ?
                            if (oldValueForLanguageKey != newValue[oldValueKey])
                            {
                                // The stored strings are compared with ordinal equality, so any
                                // stored difference is reported Changed, even one that the
                                // plain-text forms shown here would hide.
                                multilingualStringDifferences.Add(new Difference {
                                    ItemLabel = itemName,
                                    DifferenceType = DifferenceType.Changed,
                                    PropertyName = propertyName + " (" + oldValueKey + ")",
                                    OldValue = oldValueWithoutXHtml,
                                    NewValue = newValue.GetPlainTextForLanguage(oldValueKey),
                                    VersionResponsibility = this.versionableItem?.VersionResponsibility,
                                    VersionRationale = this.versionableItem?.VersionRationale
                                });
                            }
                        }
                    }

                    // Check to see if a new translation has been added
                    foreach (KeyValuePair<string, string> newKeyValuePair in newValue)
                    {
                        string newValueKey = newKeyValuePair.Key;
                        string newValueString = newValue.GetPlainTextForLanguage(newKeyValuePair.Key);

                        if (!oldValue.ContainsKey(newValueKey))
                        {
                            Difference difference = new Difference {ItemLabel = itemName,
                                                                    PropertyName = propertyName + " (" + newValueKey + ")",
                                                                    DifferenceType = DifferenceType.Added,
                                                                    NewValue = newValueString,
                                                                    VersionResponsibility = this.versionableItem?.VersionResponsibility,
                                                                    VersionRationale = this.versionableItem?.VersionRationale
                                                                    };
                            multilingualStringDifferences.Add(difference);
                        }
                    }
                }
                else if (oldValue == null && newValue != null)
                {   
                    // A Multilingual property was added
                    foreach (KeyValuePair<string, string> newKeyValuePair in newValue)
                    {
                        // Every language of the new string becomes an Added entry under "Name
                        // (language)".
                        Difference difference = new Difference
                                                    {
                                                        ItemLabel = itemName,
                                                        PropertyName = propertyName + " (" + newKeyValuePair.Key + ")",
                                                        DifferenceType = DifferenceType.Added,
                                                        NewValue = newValue.GetPlainTextForLanguage(newKeyValuePair.Key),
                                                        VersionResponsibility = this.versionableItem?.VersionResponsibility,
                                                        VersionRationale = this.versionableItem?.VersionRationale
                                                    };
                        multilingualStringDifferences.Add(difference);
                    }
                }
            }
            return multilingualStringDifferences;
        }
    }
}
