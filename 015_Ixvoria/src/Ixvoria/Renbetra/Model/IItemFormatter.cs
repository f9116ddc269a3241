using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Repository;
using System.Collections.Concurrent;

namespace Ixvoria.Renbetra.Model
{
    public interface IItemFormatter
    {
        bool SupportsItem(Guid itemType);
        List<Guid> SupportedItems();
        /// <summary>
        /// Gets a short label for a particular object type (Guid)
        /// </summary>
        /// <param name="itemType"></param>
        /// <returns></returns>
        string GetLabelForItemType(Guid itemType);
        /// <summary>
        /// Gets an item type label, pluarlized to the proper locale.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        string GetPluralLabelForItemType(Guid type);
        /// <summary>
        /// Gets an item type label, pluarlized in English.
        /// Intended for internal use by Renbetra, not for display in the user interface.
        /// </summary>
        /// <param name="itemType"></param>
        /// <returns></returns>
        string GetEnglishPluralLabelForItemType(Guid itemType);

        /// <summary>
        /// Gets a string representation of the item
        /// </summary>
        /// <param name="item"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        string GetRepresentation(IVersionable item, Guid format = default(Guid));

        /// <summary>
        /// itemNotes is passed in and is presumably filled while the representation is read.
        /// </summary>
        IVersionable GetItem(Guid itemType, string representation, Collection<Note> itemNotes, ItemCache itemCache = null, Guid format = default(Guid));

        Collection<ItemTextExtract> GetTextExtract(IVersionable item);
        Type GetTypeForItemType(Guid itemType);

        Guid[] GetReferencedTypes(Guid itemType);

        int GetSortOrder(Guid itemType);

        /// <summary>
        /// Returns false when there is no image for the type; imageName is meaningful only when the
        /// result is true.
        /// </summary>
        bool GetImageNameForItemType16(Guid itemType, out string imageName);
        bool GetImageNameForItemType32(Guid itemType, out string imageName);
    }
}
