/*
 * Gathers the item formatters that MEF exports into one shared instance and presents them as a
 * single IItemFormatter. The static field builds the instance, and its constructor runs Compose,
 * which fills ItemFormatters from the Bootstrapper's container. Each query then walks
 * ItemFormatters in enumeration order and hands the call to the first formatter whose SupportsItem
 * accepts the type GUID, so when two formatters claim one type the earlier one wins. When none
 * matches, each method returns its own fallback: null, an empty collection or array, -1, or false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// A singleton class implementation that hosts an instance of the item formatter.
    /// </summary>
    public sealed class ItemFormatPool : IItemFormatter
    {
        /// <summary>
        /// Private constructor to self-compose the element list so it can be reused
        /// </summary>
        private ItemFormatPool()
        {
            Compose();
        }

        /// <summary>
        /// Built during the type's static initialization, so Compose runs once per application
        /// domain, and an exception thrown by it surfaces as a TypeInitializationException on first
        /// access to the type.
        /// </summary>
        private static readonly ItemFormatPool instance = new ItemFormatPool();

        /// <summary>
        /// Public instance selector for the singleton
        /// </summary>
        public static ItemFormatPool Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The collection of element factory instances to be loaded from MEF at runtime
        /// </summary>
        [ImportMany(AllowRecomposition = true)]
        public IEnumerable<IItemFormatter> ItemFormatters { get; set; }

        /// <summary>
        /// Instances the pool based on the MEF plugin folder set.
        /// </summary>
        private void Compose()
        {
            // Compose the parts

            Bootstrapper Bootstrapper = new Bootstrapper();

            Bootstrapper.ConfigureAggregateCatalog();

            Bootstrapper.InitializeContainer();

            // Fills the [ImportMany] ItemFormatters property on this instance from the container's
            // exports; with AllowRecomposition the set may be replaced later if the container's
            // catalogs change.
            AttributedModelServices.ComposeParts(Bootstrapper.Container, this);
        }

        public bool Initialize()
        {
            // Does no work; the pool is already composed by the time its instance can be reached.
            return true;
        }

        public IItemFormatter GetFormatterForType(Guid itemType)
        {
            // Returns the accepting formatter itself, so callers can then talk to it directly;
            // null means no loaded formatter supports the type.
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(itemType))
                {
                    return itemFormatter;
                }
            }

            return null;
        }

        public List<Guid> SupportedItems()
        {
            // A HashSet drops GUIDs reported by more than one formatter, so each appears once; the
            // list order follows the set, not the formatter order.
            HashSet<Guid> supportedItemSet = new HashSet<Guid>();

            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                foreach (Guid itemGuid in itemFormatter.SupportedItems())
                {
                    supportedItemSet.Add(itemGuid);
                }
            }

            return supportedItemSet.ToList<Guid>();
        }

        public bool SupportsItem(Guid itemType)
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(itemType))
                {
                    return true;
                }
            }

            return false;
        }

        public string GetLabelForItemType(Guid itemType)
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(itemType))
                {
                    // Only the first formatter that accepts the type is asked; if it returns null,
                    // later formatters are not consulted.
                    return itemFormatter.GetLabelForItemType(itemType);
                }
            }

            return null;
        }

        public string GetPluralLabelForItemType(Guid type)
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(type))
                {
                    return itemFormatter.GetPluralLabelForItemType(type);
                }
            }

            return null;
        }

        public string GetEnglishPluralLabelForItemType(Guid type)
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(type))
                {
                    return itemFormatter.GetEnglishPluralLabelForItemType(type);
                }
            }

            return null;
        }

        public string GetRepresentation(IVersionable item, Guid itemFormat = default(Guid))
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                // Reads item.ItemType before any check, so a null item throws
                // NullReferenceException.
                if (itemFormatter.SupportsItem(item.ItemType))
                {
                    return itemFormatter.GetRepresentation(item, itemFormat);
                }
            }

            return null;
        }

        public IVersionable GetItem(Guid itemType, string representation, System.Collections.ObjectModel.Collection<Note> itemNotes, ItemCache itemCache = null, Guid format = default(Guid))
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(itemType))
                {
                    // The itemCache and format arguments pass through unchanged, so their defaults
                    // (null cache, empty GUID) are left for the chosen formatter to interpret.
                    return itemFormatter.GetItem(itemType, representation, itemNotes, itemCache, format);
                }
            }

            return null;
        }

        public System.Collections.ObjectModel.Collection<ItemTextExtract> GetTextExtract(IVersionable item)
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(item.ItemType))
                {
                    return itemFormatter.GetTextExtract(item);
                }
            }

            // Unlike most fallbacks here, an unsupported type yields an empty collection rather
            // than null, so callers can enumerate the result directly.
            return new System.Collections.ObjectModel.Collection<ItemTextExtract>();
        }

        public Type GetTypeForItemType(Guid itemType)
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(itemType))
                {
                    return itemFormatter.GetTypeForItemType(itemType);
                }
            }

            return null;
        }

        public Guid[] GetReferencedTypes(Guid itemType)
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(itemType))
                {
                    return itemFormatter.GetReferencedTypes(itemType);
                }
            }

            // An unsupported type yields a zero-length array rather than null.
            return new Guid[0];
        }

        public int GetSortOrder(Guid itemType)
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(itemType))
                {
                    return itemFormatter.GetSortOrder(itemType);
                }
            }

            // -1 is what callers receive when no formatter supports the type.
            return -1;
        }

        public bool GetImageNameForItemType16(Guid itemType, out string imageName)
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(itemType))
                {
                    return itemFormatter.GetImageNameForItemType16(itemType, out imageName);
                }
            }

            // The out parameter must be assigned on every path, so a miss sets it to an empty
            // string alongside the false result.
            imageName = string.Empty;
            return false;
        }

        public bool GetImageNameForItemType32(Guid itemType, out string imageName)
        {
            foreach (IItemFormatter itemFormatter in ItemFormatters)
            {
                if (itemFormatter.SupportsItem(itemType))
                {
                    return itemFormatter.GetImageNameForItemType32(itemType, out imageName);
                }
            }

            imageName = string.Empty;
            return false;
        }
    }
}
