/*
 * Builds short display names: the name of a category set or code list is built from the labels of
 * its first three non-missing categories in one language. The file base name of an item is its
 * Dublin Core title, or else its display label, or else a formatted "unnamed" text that includes
 * the item type label.
 */
using Ixvoria.Renbetra.Model;

namespace Ixvoria.Renbetra.Model.Ddi.Utility;

public static class NamingHelper
{
    public static string GetNameForCategoryScheme(CategoryScheme categoryScheme, string language = null)
    {
        return GetNameForCategories(categoryScheme.Categories, language: language);
    }

    /// <summary>
    /// The language defaults to the current culture. Null categories throw, and an empty sequence
    /// gives an empty string. Categories flagged missing or lacking a label in the language are
    /// skipped. For example, labels Yes, No, Maybe, Other give "Yes, No, Maybe".
    /// </summary>
    public static string GetNameForCategories(IEnumerable<Category> categories, string language = null)
    {
        if (language == null)
        {
            language = Model.Utility.MultilingualString.CurrentCulture;
        }

        if (categories == null)
        {
            throw new ArgumentNullException("categoryScheme");
        }

        if (!categories.Any())
        {
            return String.Empty;
        }

        var labels = categories.Where(x => x.IsMissing == false).Where(x => x.Label.ContainsKey(language)).Select(x => x.Label[language]).Take(3);

        return string.Join(", ", labels.ToArray());
    }

    /// <summary>
    /// Codes whose value starts with "-" are dropped before their categories are named.
    /// </summary>
    public static string GetNameForCodeList(CodeList codeList, string language = null)
    {
        return GetNameForCategories(codeList.GetFlattenedCodes().Where(x => x.Value.StartsWith("-") == false).Select(x => x.Category), language: language);
    }

    /// <summary>
    /// A non-blank current Dublin Core title takes precedence over the display label.
    /// </summary>
    public static string GetBaseFileNameForItem(this IVersionable item)
    {
        var strResName = String.Empty;

        if (item is IDescribable d)
        {
            strResName = d.DisplayLabel;
        }

        if (item is IDublinCoreDescribable d1 && !String.IsNullOrWhiteSpace(d1.DublinCoreMetadata.Title.Current))
        {
            strResName = d1.DublinCoreMetadata.Title.Current;
        }

        if (String.IsNullOrWhiteSpace(strResName))
        {
            strResName = String.Format(DdiItemStrings.Unnamed0, DdiItemType.GetLabelForItemType(item.ItemType));
        }

        return strResName;
    }
}
