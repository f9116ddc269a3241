namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// Indicates location, format, etc. of a static copy of a data file.
/// Holds a URI, a path, IsMaster, IsPublic and a human readable description of the location.
/// </summary>
public class DataFileIdentification : IdentifiableBase
{
    #region Properties

    private Ixvoria.Renbetra.Model.Utility.MultilingualString HumanReadableLocationField = new Ixvoria.Renbetra.Model.Utility.MultilingualString();

    /// <summary>
    /// Gets the human readable location.
    /// </summary>
    /// <value>The human readable location.</value>
    public Ixvoria.Renbetra.Model.Utility.MultilingualString HumanReadableLocation => HumanReadableLocationField;

    private bool isMasterField;

    /// <summary>
    /// Gets or sets a value indicating whether this file is a master copy.
    /// </summary>
    /// <value><c>true</c> if [is master]; otherwise, <c>false</c>.</value>
    public bool IsMaster
    {
        get
        {
            return isMasterField;
        }
        set
        {
            if (isMasterField == value)
            {
                return;
            }
            isMasterField = value;
            RaisePropertyChanged("IsMaster");
        }
    }

    private bool isPublicField;

    /// <summary>
    /// Gets or sets a value indicating whether this file is public.
    /// </summary>
    /// <value><c>true</c> if this instance is public; otherwise, <c>false</c>.</value>
    public bool IsPublic
    {
        get
        {
            return isPublicField;
        }
        set
        {
            if (isPublicField == value)
            {
                return;
            }
            isPublicField = value;
            RaisePropertyChanged("IsPublic");
        }
    }

    private string pathField;

    /// <summary>
    /// Gets or sets the path.
    /// </summary>
    /// <value>The path.</value>
    public string Path
    {
        get
        {
            return pathField;
        }
        set
        {
            // Ordinal comparison means a change in letter case alone counts as a new path and
            // raises a notification.
            if (String.Equals(this.pathField, value, StringComparison.Ordinal))
            {
                return;
            }
            pathField = value;
            RaisePropertyChanged("Path");

        }
    }

    /// <summary>
    /// Gets or sets the URI.
    /// </summary>
    private Uri UriField;

    /// <summary>
    /// Gets or sets the URI.
    /// </summary>
    /// <value>
    /// The URI.
    /// </value>
    public Uri Uri
    {
        get
        {
            return UriField;
        }
        set
        {
            // This comparison uses Uri equality, so assigning an equivalent URI may raise no
            // notification. DisplayLabel is raised too because it is derived from the URI.
            if (UriField == value)
            {
                return;
            }
            UriField = value;
            RaisePropertyChanged("DisplayLabel");
            RaisePropertyChanged("Uri");
        }
    }

    #endregion Properties

    #region VersionableBase Members



    protected override void WatchProperties()
    {
        if (VersionableBase.DisableChangeTracking)
        {
            return;
        }

        WatchProperty(this.HumanReadableLocation, "HumanReadableLocation");
        base.WatchProperties();
    }

    /// <summary>
    /// Gets the display label.
    /// </summary>
    /// <value>The display label.</value>
    public string DisplayLabel
    {
        get
        {
            // With no URI the fixed text "File Identification" is shown; the path and the human
            // readable location are not used for the label.
            if (this.Uri != null)
            {
                return this.Uri.ToString();
            }
            return "File Identification";
        }
    }

    #endregion VersionableBase Members

    #region Constructor

    public DataFileIdentification()
        : base()
    {
    }

    #endregion Constructor
}
