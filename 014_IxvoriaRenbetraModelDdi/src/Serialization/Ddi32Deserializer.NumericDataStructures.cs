namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Linq;

/// <summary>
/// This partial class contains functionality for creating <see cref="ManagedNumericRepresentation"/>
/// instances from their XML representation.
/// </summary>
public partial class Ddi32Deserializer
{

    private ManagedNumericRepresentation GetManagedNumericRepresentation(IdentifierTriple triple)
    {
        // Returns null for a null triple instead of adding a cache entry.
        if (triple == null) return (ManagedNumericRepresentation)null;
        if (ItemCache.TryGetItem<ManagedNumericRepresentation>(triple, out var item)) return item;
        item = new ManagedNumericRepresentation() { CompositeId = triple, IsPopulated = false };
        this.ItemCache[triple] = item;
        return item;
    }

    /// <summary>
    /// Creates an ManagedNumericRepresentation from the specified element.
    /// </summary>
    /// <param name="element">The XML representation of a configuration.</param>
    /// <returns>An ManagedNumericRepresentation.</returns>
    public ManagedNumericRepresentation GetManagedNumericRepresentation(XElement element)
    {
        var triple = GetVersionInfo(element);
        var item = GetManagedNumericRepresentation(triple);
        // Skips a second read of an element that was already loaded under the same identifier.
        if (item.IsPopulated) return item;

        // Events stay suspended while the fields are filled, so listeners are not notified for
        // each field during the load.
        item.SuspendPropertyEvents();
        this.Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }
}
