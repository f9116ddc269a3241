/*
 * Applies and records edits to versionable items. Each update helper compares the current value
 * with the new one and writes only on a difference, then calls MarkItemAsUpdated and appends a
 * line to Log. NewAndUpdatedItems and Log build up across calls, so one builder instance collects
 * the changes for one batch. MarkItemAsUpdated sets IsDirty and may bump Version only the first
 * time an item reaches the set. Custom field titles and other material titles are read and written
 * under the "en-US" key.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using System.Text;

namespace Ixvoria.Renbetra.Model.Ddi.Utility;

public class MetadataUpdateBuilder
{
    /// <summary>
    /// Membership in this set is what stops MarkItemAsUpdated from bumping the version or setting
    /// IsDirty a second time for the same item.
    /// </summary>
    public HashSet<IVersionable> NewAndUpdatedItems { get; } = new HashSet<IVersionable>();

    public StringBuilder Log { get; } = new StringBuilder();

    private string english = "en-US";

    /// <summary>
    /// When true, only the first MarkItemAsUpdated call for an item increments its Version; later
    /// calls leave it.
    /// </summary>
    public bool IncrementVersionOnUpdate { get; set; } = false;

    /// <summary>
    /// Neither Version nor IsDirty is touched here, and because the item is now in the set, later
    /// MarkItemAsUpdated calls skip them too: a new item at version 1 stays at version 1 after any
    /// number of property updates with IncrementVersionOnUpdate set.
    /// </summary>
    public void MarkItemAsNew(IVersionable item)
    {
        NewAndUpdatedItems.Add(item);
        Log.AppendLine("Added " + DdiItemType.GetLabelForItemType(item.ItemType) + " " + item.GetHeader(shortVersion: false));
    }

    /// <summary>
    /// The message is logged on every call when it is not blank, even for items already in the set.
    /// The UpdateProperty and Ensure helpers pass no message and write their own log lines instead.
    /// </summary>
    public void MarkItemAsUpdated(IVersionable item, string message = "")
    {
        if (!NewAndUpdatedItems.Contains(item))
        {
            if (IncrementVersionOnUpdate)
            {
                item.Version++;
            }

            item.IsDirty = true;

            NewAndUpdatedItems.Add(item);
        }


        if (!string.IsNullOrWhiteSpace(message))
        {
            Log.AppendLine("Updated " + DdiItemType.GetLabelForItemType(item.ItemType) + " " + item.GetHeader(shortVersion: false) + ": " + message);
        }
    }

    /// <summary>
    /// Only writes to the log; the item stays in NewAndUpdatedItems and is not changed.
    /// </summary>
    public void MarkItemAsRemoved(IVersionable item)
    {
        Log.AppendLine($"Removed {DdiItemType.GetLabelForItemType(item.ItemType)} {item.GetHeader(shortVersion: false)}");
    }

    public void MarkItemPartAsRemoved(IVersionable item, string type, string label)
    {
        Log.AppendLine($"Removed {type} {label} from {DdiItemType.GetLabelForItemType(item.ItemType)}");
    }

    /// <summary>
    /// When the language is absent, a blank new value is ignored. When it is present, any
    /// difference is written, including a blank or null value. string.Compare here is
    /// culture-sensitive and case-sensitive, so "abc" to "ABC" counts as a change.
    /// </summary>
    public void UpdateProperty(IVersionable item, MultilingualString mlstr, string language, string newValue)
    {
        if (!mlstr.ContainsKey(language))
        {
            if (!string.IsNullOrWhiteSpace(newValue))
            {
                mlstr.Add(language, newValue);
                MarkItemAsUpdated(item);
                Log.AppendLine($"Added text on {item.GetHeader(shortVersion: false)}: {newValue}");
            }
        }
        else
        {
            if (string.Compare(mlstr[language], newValue) != 0)
            {
                mlstr[language] = newValue;
                MarkItemAsUpdated(item);
                Log.AppendLine($"Changed text on {item.GetHeader(shortVersion: false)}: {newValue}");
            }
        }
    }

    /// <summary>
    /// The header is read before the copy, so if it is built from the text being replaced, the log
    /// line still shows the item as it was identified before the change.
    /// </summary>
    public void UpdateProperty(IVersionable item, MultilingualString x, MultilingualString y)
    {
        if (AreMultilingualStringsEqual(x, y))
        {
            return;
        }

        var header = item.GetHeader(shortVersion: false);
        x.Copy(y);
        MarkItemAsUpdated(item);

        Log.AppendLine($"Changed text on {header}: {y.Best}");
    }

    /// <summary>
    /// Two strings that both lack a value are equal. Otherwise they must have the same count, the
    /// same key sets in both directions, and the same text for each key. For example, {en:"A"} and
    /// {en:"A", fr:"B"} differ at the count check.
    /// </summary>
    private bool AreMultilingualStringsEqual(MultilingualString x, MultilingualString y)
    {
        if (!x.HasValue && !y.HasValue)
        {
            return true;
        }

        if (x.Count != y.Count)
        {
            return false;
        }

        if (x.Keys.Except(y.Keys).Any())
        {
            return false;
        }

        if (y.Keys.Except(x.Keys).Any())
        {
            return false;
        }

        foreach (var key in x.Keys)
        {
            if (string.Compare(x[key], y[key]) != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uri's equality operator compares URI values rather than references, so an equal new instance
    /// is not a change. The caller-supplied setter decides where the value is stored.
    /// </summary>
    public void UpdateProperty(IVersionable item, Uri existingValue, Action<Uri> propertySetter, Uri newValue)
    {
        if (existingValue != newValue)
        {
            propertySetter(newValue);
            MarkItemAsUpdated(item);
            Log.AppendLine($"Changed property on {item.GetHeader(shortVersion: false)}: {newValue}");
        }
    }

    /// <summary>
    /// Lifted nullable comparison: null to 0 counts as a change, and null to null does not.
    /// </summary>
    public void UpdateProperty(IVersionable item, int? existingValue, Action<int?> propertySetter, int? newValue)
    {
        if (existingValue != newValue)
        {
            propertySetter(newValue);
            MarkItemAsUpdated(item);
            Log.AppendLine($"Changed property on {item.GetHeader(shortVersion: false)}: {newValue}");
        }
    }

    /// <summary>
    /// Decimal equality ignores scale, so replacing 1.0m with 1.00m is not treated as a change.
    /// </summary>
    public void UpdateProperty(IVersionable item, decimal? existingValue, Action<decimal?> propertySetter, decimal? newValue)
    {
        if (existingValue != newValue)
        {
            propertySetter(newValue);
            MarkItemAsUpdated(item);
            Log.AppendLine($"Changed property on {item.GetHeader(shortVersion: false)}: {newValue}");
        }
    }

    public void UpdateProperty(IVersionable item, CodeValue property, string value)
    {
        if (property.Value != value)
        {
            property.Value = value;
            MarkItemAsUpdated(item);
            Log.AppendLine($"Changed property on {item.GetHeader(shortVersion: false)}: {value}");
        }
    }

    /// <summary>
    /// Matches on the id type only, taking the first id of that type. Its identifier is overwritten
    /// when it differs; otherwise a new id is added.
    /// </summary>
    public void EnsureUserIdExists(IVersionable item, string type, string identifier)
    {
        var id = item.UserIds.FirstOrDefault(x => x.Type == type);
        if (id == null)
        {
            id = new UserId(type, identifier);
            item.UserIds.Add(id);
            MarkItemAsUpdated(item);
            Log.AppendLine($"Added User ID on {item.GetHeader(shortVersion: false)}: {type} = {identifier}");
        }
        else
        {
            if (id.Identifier != identifier)
            {
                id.Identifier = identifier;
                MarkItemAsUpdated(item);
                Log.AppendLine($"Changed User ID on {item.GetHeader(shortVersion: false)}: {type} = {identifier}");
            }
        }
    }

    public void EnsureCustomFieldExists(IVersionable item, string title, string value)
    {
        EnsureCustomFieldExists(item, title, value, typeof(string));
    }

    /// <summary>
    /// The bool arrives as "True" or "False". It is then parsed and reformatted by the bool branch
    /// below, giving back the same text.
    /// </summary>
    public void EnsureCustomFieldExists(IVersionable item, string title, bool value)
    {
        EnsureCustomFieldExists(item, title, value.ToString(), typeof(bool));
    }

    /// <summary>
    /// Blank values return early, so this cannot clear a field. Bool values are normalised: "yes"
    /// and "1" become "True", and unrecognised text such as "maybe" gives a null result that
    /// formats as an empty string. Int values are reparsed, so " 7 " becomes "7" and "abc" becomes
    /// empty. New fields are always created as string fields, whatever valueType is.
    /// </summary>
    public void EnsureCustomFieldExists(IVersionable item, string title, string value, Type valueType)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Looks up the field by its best title, but new fields store the title under the "en-US"
        // key only.
        var field = item.CustomFields.FirstOrDefault(x => x.Title.Best == title);

        var strValue = value;

        if (valueType == typeof(bool))
        {
            strValue = TryParseToBool(value).ToString();
        }

        if (valueType == typeof(int))
        {
            strValue = TryParseToInt(value).ToString();
        }

        if (field == null)
        {
            field = new CustomField
            {
                ValueType = CustomFieldType.String,
            };

            field.Title[english] = title;
            field.StringValue = strValue;

            item.CustomFields.Add(field);
            MarkItemAsUpdated(item);
            Log.AppendLine($"Added Custom Field on {item.GetHeader(shortVersion: false)}: {title} = {strValue}");
        }
        else
        {
            if (field.StringValue != strValue)
            {
                field.StringValue = strValue;
                MarkItemAsUpdated(item);
                Log.AppendLine($"Changed Custom Field on {item.GetHeader(shortVersion: false)}: {title} = {strValue}");
            }
        }
    }

    /// <summary>
    /// A null value or one that cannot be parsed as an absolute URI is logged and leaves the item
    /// unchanged. An existing material with the same "en-US" title is always rewritten, marked
    /// updated and logged, even when its URL is unchanged.
    /// </summary>
    public void UpdateOtherMaterial(IVersionable item, string key, string value)
    {
        Uri uri = null;
        try
        {
            uri = new Uri(value);
        }
        catch
        {
            Log.AppendLine($"Could not parse URI on {item.GetHeader(shortVersion: false)}: {key} = {value}");
            return;
        }

        var mat = item.OtherMaterials.Where(x => x.DublinCoreMetadata.Title[english] == key).FirstOrDefault();
        if (mat == null)
        {
            mat = new OtherMaterial();
            mat.DublinCoreMetadata.Title[english] = key;
            mat.UrlReference = uri;
            MarkItemAsUpdated(item);
            item.OtherMaterials.Add(mat);
            Log.AppendLine($"Added Other Material on {item.GetHeader(shortVersion: false)}: {key} = {value}");
        }
        else
        {
            mat.DublinCoreMetadata.Title[english] = key;
            mat.UrlReference = uri;
            MarkItemAsUpdated(item);
            Log.AppendLine($"Changed Other Material on {item.GetHeader(shortVersion: false)}: {key} = {value}");
        }
    }

    /// <summary>
    /// Attributes are matched by key. An existing attribute is changed and logged only when its
    /// value text differs.
    /// </summary>
    public void UpdateUserAttribute(IVersionable item, string key, string value)
    {
        var attr = item.UserAttributes.FirstOrDefault(x => x.Key.Value == key);
        if (attr == null)
        {
            attr = new UserAttribute();
            attr.Key = key;
            attr.Value = value;
            item.UserAttributes.Add(attr);
            MarkItemAsUpdated(item);
            Log.AppendLine($"Added User Attribute on {item.GetHeader(shortVersion: false)}: {key} = {value}");
        }
        else
        {
            if (attr.Value.Value != value)
            {
                attr.Value = value;
                MarkItemAsUpdated(item);
                Log.AppendLine($"Changed User Attribute on {item.GetHeader(shortVersion: false)}: {key} = {value}");
            }
        }
    }

    /// <summary>
    /// Adds the identifier only when no existing identifier has the same text. Existing identifiers
    /// are never removed or altered, and a blank idStr returns early.
    /// </summary>
    public void EnsureDublinCoreIdentifierExists(IVersionable item, DublinCore dublinCoreMetadata, string idStr)
    {
        if (string.IsNullOrWhiteSpace(idStr))
        {
            return;
        }

        var id = dublinCoreMetadata.Identifiers.FirstOrDefault(x => x.Identifier == idStr);
        if (id == null)
        {
            dublinCoreMetadata.Identifiers.Add(new InternationalIdentifier { Identifier = idStr });
            MarkItemAsUpdated(item);
            Log.AppendLine($"Added Dublin Core identifier on {item.GetHeader(shortVersion: false)}: {idStr}");
        }
    }

    /// <summary>
    /// Trims and lowercases the input, then maps yes/true/1 to true and no/false/0 to false. Any
    /// other text returns null. Callers must not pass null.
    /// </summary>
    private static bool? TryParseToBool(string str)
    {
        switch (str.ToLower().Trim())
        {
            case "yes":
                return true;

            case "no":
                return false;

            case "true":
                return true;

            case "false":
                return false;

            case "1":
                return true;

            case "0":
                return false;
        }

        return null;
    }

    /// <summary>
    /// Returns null when the text is not a valid integer, so the caller stores an empty string.
    /// </summary>
    private static int? TryParseToInt(string str)
    {
        int? val = null;

        var v = -1;

        if (int.TryParse(str, out v))
        {
            val = v;
        }

        return val;
    }
}
