using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// A classification scheme for geography.
/// </summary>
public class GeographicLocationScheme : DescribableBase, IVisitable
{
    private ObservableCollection<GeographicLocation> geographicLocations = new ObservableCollection<GeographicLocation>();

    /// <summary>
    /// GeographicLocations
    /// </summary>
    public ObservableCollection<GeographicLocation> GeographicLocations
    {
        get
        {
            return this.geographicLocations;
        }
        // Replacing the whole list does not re-watch it, so changes to the new collection's items
        // go unobserved until WatchProperties runs again.
        set
        {
            if (Equals(this.geographicLocations, value))
            {
                return;
            }
            this.geographicLocations = value;
            this.RaisePropertyChanged(nameof(this.GeographicLocations));
        }
    }

    /// <summary>
    /// Get the item type.
    /// </summary>
    public override Guid ItemType
    {
        get
        {
            return DdiItemType.GeographicLocationScheme;
        }
    }

    /// <summary>
    /// Get Children of this object for traversal.
    /// </summary>
    public override ChildItemCollection GetChildren()
    {
        ChildItemCollection result = base.GetChildren();

        foreach (GeographicLocation child in this.GeographicLocations) { result.Add(child); }

        return result;
    }

    /// <summary>
    /// Add child.
    /// </summary>
    /// <param name="child">Child to add.</param>
    public override void AddChild(IVersionable child)
    {
        if (child == null)
        {
            throw new ArgumentNullException("child");
        }
        // Only GeographicLocation item types are accepted, and the same static list drives which
        // drag and drop targets the interface allows.
        if (!this.ChildTypesAccepted.Contains(child.ItemType))
        {
            throw new InvalidOperationException("Unsupported child accept type");
        }

        // An accepted item type that is not actually a GeographicLocation instance is ignored
        // without error.
        GeographicLocation gl = child as GeographicLocation;
        if (gl != null)
        {
            this.GeographicLocations.Add(gl);
        }

    }

    /// <summary>
    /// Remove child.
    /// </summary>
    /// <param name="child">Child to remove.</param>
    /// <returns>Number removed.</returns>
    public override int RemoveChild(IdentifierTriple child)
    {
        if (child == null)
        {
            throw new ArgumentNullException("child");
        }

        int removed = base.RemoveChild(child);
        removed += IdentifiableBase.RemoveChildHelper(child, this.GeographicLocations);
        return removed;
    }

    /// <summary>
    /// Replace a child in this object.
    /// </summary>
    /// <param name="toReplace">Child to replace.</param>
    /// <param name="child">Versionable object to replace with.</param>
    /// <returns>Number replaced.</returns>
    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
        if (child == null)
        {
            throw new ArgumentNullException("child");
        }

        int replaced = base.ReplaceChild(toReplace, child);

        GeographicLocation gl = child as GeographicLocation;
        if (gl != null)
        {
            // Each matching slot is overwritten, so duplicate entries of the same identifier are
            // all replaced and all counted.
            for (int i = 0; i < this.GeographicLocations.Count; i++)
            {
                // Match is on the full CompositeId, so a different version of the same item does
                // not match.
                if (this.GeographicLocations[i].CompositeId == toReplace)
                {
                    this.GeographicLocations[i] = gl;
                    replaced++;
                }
            }
        }

        return replaced;
    }

    /// <summary>
    /// Defines which item types are accepted as children. This determines which
    /// item types a user can drag and drop into this item.
    /// </summary>
    public override Collection<Guid> ChildTypesAccepted
    {
        get
        {
            return childTypesAccepted;
        }
    }
    /// <summary>
    /// Static and shared by every scheme, so changing this collection affects all instances.
    /// </summary>
    private static Collection<Guid> childTypesAccepted = new Collection<Guid>() 
        {
            DdiItemType.GeographicLocation
        };

    protected override void WatchProperties()
    {
        if (DisableChangeTracking)
        {
            return;
        }

        this.WatchCollection(this.GeographicLocations, nameof(this.GeographicLocations));

        base.WatchProperties();
    }
}
