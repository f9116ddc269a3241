/*
 * An identifiable item described by a coded type and a formatted multilingual description, from
 * which HasValue and DisplayLabel are derived. Setting CodedType raises notifications for all
 * three dependent names and subscribes to the new code so the label refreshes. The constructor
 * does the same for Description, which is created once and never replaced.
 */
namespace Ixvoria.Renbetra.Model.Ddi;

public class DataCollectionItem : IdentifiableBase
{
    private Ixvoria.Renbetra.Model.CodeValue codedType;

    public Ixvoria.Renbetra.Model.CodeValue CodedType
    {
        get
        {
            return codedType;
        }
        set
        {
            if (Equals(codedType, value))
            {
                return;
            }
            codedType = value;
            // HasValue and DisplayLabel both read CodedType, so each gets its own notification.
            RaisePropertyChanged("HasValue");
            RaisePropertyChanged("DisplayLabel");
            RaisePropertyChanged("CodedType");
            this.WatchProperty(codedType, "CodedType");

            if (codedType != null && !VersionableBase.DisableChangeTracking)
            {
                // Skipped when tracking is disabled. Otherwise a change inside the code raises
                // DisplayLabel on this item.
                codedType.PropertyChanged += (s, e) => OnPropertyChanged("DisplayLabel");
            }

        }
    }

    private Ixvoria.Renbetra.Model.Utility.MultilingualString DescriptionField = new Ixvoria.Renbetra.Model.Utility.MultilingualString() { SupportsFormatting = true };

    public virtual Ixvoria.Renbetra.Model.Utility.MultilingualString Description => DescriptionField;

    #region Constructor

    public DataCollectionItem() : base()
    {

        if (!VersionableBase.DisableChangeTracking)
        {
            Description.PropertyChanged += (s, e) => OnPropertyChanged("DisplayLabel");
        }
    }
    #endregion Constructor

    #region IdentifiableBase Members


    protected override void WatchProperties()
    {
        if (VersionableBase.DisableChangeTracking)
        {
            return;
        }

        this.WatchProperty(Description, "Description");

        base.WatchProperties();
    }


    #endregion

    #region ReferenceInformation

    /// <summary>
    /// Gets a value indicating whether this instance has a value.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance has a value; otherwise, <c>false</c>.
    /// </value>
    public bool HasValue
    {
        get
        {
            if (!CodeValue.IsNullOrWhiteSpace(this.CodedType))
            {
                return true;
            }
            if (this.Description.HasValue)
            {
                return true;
            }
            // This catches a code with a blank value that still carries attributes. It affects
            // HasValue only, because DisplayLabel then falls to the description or "Item".
            if (CodedType is not null && CodedType.HasAnyAttributes)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Gets the display label.
    /// </summary>
    /// <value>The display label.</value>
    public string DisplayLabel
    {
        get
        {
            // The code value outranks the description. A code "A" with description "Text" yields
            // "A".
            if (!CodeValue.IsNullOrWhiteSpace(this.CodedType))
            {
                return this.CodedType.Value;
            }
            if (this.Description.HasValue)
            {
                return Description.Best;
            }

            // Used when both the code value and the description are empty.
            return "Item";
        }
    }

    #endregion ReferenceInformation
}
