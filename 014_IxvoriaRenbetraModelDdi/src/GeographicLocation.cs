using Ixvoria.Renbetra.Model.Utility;
using System;

namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// Information about a geography level.
/// </summary>
public class GeographicLocation : DescribableBase, IVisitable
{
    /// <summary>
    /// Both members start out non-null, so the watching below can subscribe without null checks.
    /// </summary>
    private MultilingualString geographicLevelDescription = new MultilingualString();

    /// <summary>
    /// Description of a geographic level.
    /// </summary>
    public MultilingualString GeographicLevelDescription
    {
        get
        {
            return this.geographicLevelDescription;
        }
        set
        {
            if (Equals(this.geographicLevelDescription, value))
            {
                return;
            }
            this.geographicLevelDescription = value;
            this.RaisePropertyChanged(nameof(this.GeographicLevelDescription));
        }
    }

    private LocationValue locationValue = new LocationValue();

    /// <summary>
    /// LocationValue
    /// </summary>
    public LocationValue LocationValue
    {
        get
        {
            return this.locationValue;
        }
        set
        {
            if (Equals(this.locationValue, value))
            {
                return;
            }
            this.locationValue = value;
            this.RaisePropertyChanged(nameof(this.LocationValue));
        }
    }

    /// <summary>
    /// Get the item type.
    /// </summary>
    public override Guid ItemType
    {
        get
        {
            return DdiItemType.GeographicLocation;
        }
    }


    /// <summary>
    /// Get Children of this object for traversal.
    /// </summary>
    public override ChildItemCollection GetChildren()
    {
        // Level description and location value are plain properties, not separate versionable
        // children, so traversal adds nothing of its own.
        return base.GetChildren();
    }

    /// <summary>
    /// Replace the child with a different instance or version.
    /// </summary>
    /// <returns>The number of children replaced.</returns>
    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
        if (child == null)
        {
            throw new ArgumentNullException("child");
        }

        return base.ReplaceChild(toReplace, child);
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

        return base.RemoveChild(child);
    }

    /// <summary>
    /// Replacing either member through its setter does not re-watch it, so only the instances
    /// present when watching began are watched.
    /// </summary>
    protected override void WatchProperties()
    {
        if (DisableChangeTracking)
        {
            return;
        }

        this.WatchProperty(this.GeographicLevelDescription, nameof(this.GeographicLevelDescription));
        this.WatchProperty(this.LocationValue, nameof(this.LocationValue));

        base.WatchProperties();
    }


}
