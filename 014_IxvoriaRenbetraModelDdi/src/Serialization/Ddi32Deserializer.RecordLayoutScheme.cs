/*
 * Looks up record layout schemes by identifier, registering an unpopulated placeholder in
 * ItemCache the first time an identifier is seen. It fills a scheme from its element once, running
 * Populate while property events are suspended.
 */
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Deserializer : Ddi32Base
{
    protected RecordLayoutScheme? GetRecordLayoutScheme(IdentifierTriple? triple)
    {
        if (triple == null) return null;

        if (ItemCache.TryGetItem<RecordLayoutScheme>(triple, out var item))
        {
            return item;
        }

        item = new() { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;

        return item;
    }

    public RecordLayoutScheme GetRecordLayoutScheme(XElement element)
    {
        var triple = GetVersionInfo(element)!;
        var item = GetRecordLayoutScheme(triple)!;

        // An already-populated scheme is returned without rereading the element.
        if (item.IsPopulated)
        {
            return item;
        }

        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }
}
