/*
 * Reads a record layout element into a cached RecordLayout: the header row flag, the linked
 * physical structure, the character set, the array base and one DataItem per data item child. Each
 * DataItem points at its variable. When a physical location is given, it also carries the storage
 * format, delimiter, positions, width, separators and the culture built from language and locale.
 */
using System.Globalization;
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Deserializer : Ddi32Base
{
    private RecordLayout? GetRecordLayout(IdentifierTriple? triple)
    {
        if (triple == null) return null;

        if (ItemCache.TryGetItem<RecordLayout>(triple, out var item))
        {
            return item;
        }

        item = new() { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;

        return item;
    }

    public RecordLayout GetRecordLayout(XElement element)
    {
        var triple = GetVersionInfo(element)!;
        var item = GetRecordLayout(triple)!;

        if (item.IsPopulated)
        {
            return item;
        }

        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    internal void Populate(XElement element, RecordLayout item)
    {
        AddVersionInfo(element, item);

        // UserAttributes
        var attributes = GetItemUserAttributes(element, item);
        foreach (var attribute in attributes)
        {
            item.UserAttributes.Add(attribute);
        }

        // NamesOnFirstRow
        item.IsFirstRowHeader = ((bool?)element.Attribute("namesOnFirstRow")).GetValueOrDefault();

        // PhysicalStructureLinkReference
        var structureReference = GetReference(element.Element(NamespacePhysicalDataProduct + "PhysicalStructureLinkReference"));
        // A reference whose identifier is Guid.Empty is treated like no reference, so
        // PhysicalStructure keeps its prior value.
        if (structureReference != null && structureReference.Identifier != Guid.Empty)
        {
            item.PhysicalStructure = GetPhysicalStructure(structureReference);
        }

        // CharacterSet
        item.CharacterSet = GetCodeValueType(element.Element(NamespaceReusable + "CharacterSet"));

        // ArrayBase
        item.ArrayBase = ((int?)element.Element(NamespaceReusable + "ArrayBase")).GetValueOrDefault();

        // DataItem children are looked up in the namespace of the layout element itself, not in a
        // fixed namespace.
        foreach (var child in element.Elements(element.Name.Namespace + "DataItem"))
        {
            var d = new DataItem();

            // Variable
            d.Variable = GetVariable(GetReference(child.Element(NamespaceReusable + "VariableReference")));

            // DataItem
            var location = child.Element(NamespacePhysicalDataProduct + "PhysicalLocation");
            if (location != null)
            {
                d.StorageFormat = GetCodeValueType(location.Element(NamespacePhysicalDataProduct + "StorageFormat"));


                // Matching ignores case. A missing element gives a null string, so TryParse fails
                // and Delimiter keeps its default.
                if(Enum.TryParse<DelimiterType>((string?)location.Element(NamespacePhysicalDataProduct + "Delimiter"), true, out var del))
                {
                    d.Delimiter = del;
                }

                // Each position is null when its element is absent, and text that is not an
                // integer makes the int? conversion throw.
                d.StartPosition = (int?)location.Element(NamespacePhysicalDataProduct + "StartPosition");
                d.ArrayPosition = (int?)location.Element(NamespacePhysicalDataProduct + "ArrayPosition");
                d.EndPosition = (int?)location.Element(NamespacePhysicalDataProduct + "EndPosition");
                d.Width = (int?)location.Element(NamespacePhysicalDataProduct + "Width");

                d.DecimalPositions = (int?)location.Element(NamespacePhysicalDataProduct + "DecimalPositions");

                var dsepStr = (string?)location.Element(NamespacePhysicalDataProduct + "DecimalSeparator") ?? "";
                // Only a single-character value is taken. A value of "," gives ',', while an empty
                // or missing value, or a two-character one such as ", ", gives '\0'.
                d.DecimalSeparator = dsepStr.Length == 1 ? Convert.ToChar(dsepStr) : '\0';

                var dgsepStr = (string?)location.Element(NamespacePhysicalDataProduct + "DigitGroupSeparator") ?? "";
                d.DigitGroupSeparator = dgsepStr.Length == 1 ? Convert.ToChar(dgsepStr) : '\0';

                var lang = (string?)location.Element(NamespacePhysicalDataProduct + "LanguageOfData");
                var loc = (string?)location.Element(NamespacePhysicalDataProduct + "LocaleOfData");

                CultureInfo? culture = null;

                if (lang != null)
                {

                    if (loc != null)
                    {
                        // Language and locale are joined with a hyphen, so en and GB become en-GB.
                        // A locale without a language is ignored and culture stays null.
                        CultureInfoParser.TryParse(lang + "-" + loc, out culture);
                    }
                    else
                    {
                        CultureInfoParser.TryParse(lang, out culture);
                    }
                }
                d.CultureOfData = culture;
            }

            item.DataItems.Add(d);
        }

        item.IsPopulated = true;
    }
}
