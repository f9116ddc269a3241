/*
 * Stores the west, east, north and south edges of a geographic box as plain doubles, with each
 * setter raising a change for HasValue as well as for itself, since HasValue is derived from the
 * four edges. HasValue reads true when at least one edge is nonzero, so a box whose edges are all
 * exactly 0 counts as empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model.Ddi;
/// <summary>
/// Represents a Geographic Bounding Box.
/// </summary>
public class GeographicBoundingBox : NotificationObject
{
    /// <summary>
    /// Fields start at 0, so a new box reports HasValue false until an edge is set to something
    /// else.
    /// </summary>
    private double westLongitude;

    /// <summary>
    /// Gets or sets the west longitude.
    /// </summary>
    [Display(GroupName = "Coverage:Geography - Bounding Box", Order = 500)]
    public double WestLongitude
    {
        get
        {
            return this.westLongitude;
        }
        set
        {
            // Doubles are compared exactly; assigning NaN always passes this test because NaN
            // never equals itself, so each such assignment raises both events.
            if (this.westLongitude == value)
            {
                return;
            }
            this.westLongitude = value;
            this.RaisePropertyChanged("HasValue");
            this.RaisePropertyChanged(nameof(this.WestLongitude));
        }
    }

    private double eastLongitude;

    /// <summary>
    /// Gets or sets the east longitude.
    /// </summary>
    [Display(GroupName = "Coverage:Geography - Bounding Box", Order = 520)]
    public double EastLongitude
    {
        get
        {
            return this.eastLongitude;
        }
        set
        {
            if (this.eastLongitude == value)
            {
                return;
            }
            this.eastLongitude = value;
            this.RaisePropertyChanged("HasValue");
            this.RaisePropertyChanged(nameof(this.EastLongitude));
        }
    }

    private double northLatitude;

    /// <summary>
    /// Gets or sets the north latitude.
    /// </summary>
    [Display(GroupName = "Coverage:Geography - Bounding Box", Order = 530)]
    public double NorthLatitude
    {
        get { return this.northLatitude; }
        set
        {
            if (this.northLatitude == value)
            {
                return;
            }
            this.northLatitude = value;
            this.RaisePropertyChanged("HasValue");
            this.RaisePropertyChanged(nameof(this.NorthLatitude));
        }
    }

    private double southLatitude;

    /// <summary>
    /// Gets or sets the south latitude.
    /// </summary>
    [Display(GroupName = "Coverage:Geography - Bounding Box", Order = 540)]
    public double SouthLatitude
    {
        get { return this.southLatitude; }
        set
        {
            if (this.southLatitude == value)
            {
                return;
            }
            this.southLatitude = value;
            this.RaisePropertyChanged("HasValue");
            this.RaisePropertyChanged(nameof(this.SouthLatitude));
        }
    }

    /// <summary>
    /// Gets a value indicating whether this object has a meaningful value.
    /// </summary>
    public bool HasValue
    {
        get
        {
            // Any single nonzero edge is enough. Example: south = -1 with the other edges at 0
            // returns true, while -0.0 compares equal to 0 and so reads as empty; NaN compares
            // unequal to 0 and reads as a value.
            if (this.SouthLatitude != 0)
            {
                return true;
            }
            if (this.NorthLatitude != 0)
            {
                return true;
            }
            if (this.EastLongitude != 0)
            {
                return true;
            }
            if (this.WestLongitude != 0)
            {
                return true;
            }
            return false;
        }
    }

}
