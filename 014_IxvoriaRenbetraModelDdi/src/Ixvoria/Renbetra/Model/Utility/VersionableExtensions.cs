/*
 * Extension methods on versionable items that build repository metadata, choose a display header,
 * and read or write key/value user attributes. Writing a user attribute marks the item dirty only
 * when something actually changes.
 */
using Ixvoria.Renbetra.Model.Repository;
using System.ComponentModel;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Utility
{
    public static class VersionableExtensions
    {
        public static RepositoryItemMetadata GetMetadata(this IVersionable item)
        {
            // Fields are copied in order, so the Organization and Individual branches overwrite
            // the name and description set by the describable branch when an item matches both.
            var meta = new RepositoryItemMetadata();

            meta.CompositeId = item.CompositeId;
            meta.ItemType = item.ItemType;

            if (item is IDescribable describable)
            {
                meta.ItemName.Copy(describable.ItemName);
                meta.Label.Copy(describable.Label);
                meta.Description.Copy(describable.Description);
                meta.Summary.Copy(describable.Description);
            }

            // Organization uses ItemName, not label.
            if (item is Ddi.Organization organization)
            {
                meta.ItemName.Copy(organization.ItemName);
                meta.Description.Copy(organization.Description);
            }

            if (item is Ddi.Individual individual)
            {
                // For an individual, the item name is set from its display label rather than
                // copied from a name field.
                meta.ItemName.Current = individual.DisplayLabel;
                meta.Description.Copy(individual.Description);
            }

            return meta;
        }

        /// <summary>
        /// Header sources in priority order: the Dublin Core title; for describable items the
        /// display label, or with shortVersion the label, then the name, before the display label;
        /// then an organization's name. A blank result becomes the unnamed-item text. For example,
        /// a describable with an empty label and the name 'Q1' returns 'Q1' when shortVersion is
        /// true.
        /// </summary>
        public static string GetHeader(this IVersionable item, bool shortVersion = false)
        {
            string unnamed = Ddi.DdiItemStrings.UnnamedItem;
            string nameWithLabel = null;

            if (item is IDublinCoreDescribable dublinDescribable)
            {
                nameWithLabel = dublinDescribable.DublinCoreMetadata.Title.Best;
            }
            else if (item is IDescribable describable)
            {
                // For specific types, we want to force the label, not the name.
                if (shortVersion)
                {
                    // With shortVersion, the label is preferred, then the name; only if both
                    // are empty does it use the display label.
                    if (describable.Label.HasValue)
                    {
                        return describable.Label.Best;
                    }

                    if (describable.ItemName.HasValue)
                    {
                        return describable.ItemName.Best;
                    }
                }

                nameWithLabel = describable.DisplayLabel;
            }
            else if (item is Ddi.Organization org)
            {
                nameWithLabel = org.ItemName.Best;
            }

            // Plenty of items support describable, but have unnamed labels.
            if (string.IsNullOrWhiteSpace(nameWithLabel))
            {
                return unnamed;
            }

            return nameWithLabel;
        }

        public static void SetUserAttribute(this IVersionable item, string key, string value)
        {
            // Keys are compared by their Value and the first match is updated. Setting key 'x' to
            // '1' when it already holds '1' changes nothing and leaves IsDirty as it was, while a
            // new key or a different value sets IsDirty.
            UserAttribute attribute = item.UserAttributes.FirstOrDefault(x => x.Key?.Value == key);
            if (attribute is null)
            {
                attribute = new UserAttribute();
                attribute.Key = key;
                item.UserAttributes.Add(attribute);
                item.IsDirty = true;
            }

            if (attribute.Value?.Value != value)
            {
                attribute.Value = value;
                item.IsDirty = true;
            }
        }

        public static CodeValue GetUserAttribute(this IVersionable item, string key)
        {
            UserAttribute attribute = item.UserAttributes.FirstOrDefault(x => x.Key?.Value == key);
            if (attribute is null)
            {
                // A missing key returns string.Empty converted to a CodeValue rather than null.
                return string.Empty;
            }
            else
            {
                return attribute.Value;
            }
        }

        public static int? GetUserAttributeInt(this IVersionable item, string key)
        {
            // A null or non-numeric value fails TryParse and gives null; '42' gives 42.
            if (int.TryParse(item.GetUserAttribute(key)?.Value, out int value))
            {
                return value;
            }

            return null;
        }

    }
}
