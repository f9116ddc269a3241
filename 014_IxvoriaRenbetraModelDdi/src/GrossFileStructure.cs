/*
 * Collects processing details for a gross file structure (place of production, processing check,
 * processing status, creation software) along with the case count, and reports through HasValue
 * whether any of them holds content. Each setter raises HasValue along with its own name so that
 * listeners bound to HasValue refresh. WatchProperties registers the processing check and creation
 * software, while the processing status is registered by its setter when assigned.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// DDI Gross File Structure.
/// </summary>
public class GrossFileStructure : IdentifiableBase
{
    private string placeOfProduction;
    [Display(GroupName = "Processing", Order = 400)]
    public string PlaceOfProduction
    {
        get
        {
            return this.placeOfProduction;
        }
        set
        {
            // Ordinal comparison means a change of letter case, such as "Lab" to "lab", counts as
            // a change and raises both events.
            if (string.Equals(this.placeOfProduction, value, StringComparison.Ordinal))
            {
                return;
            }
            this.placeOfProduction = value;
            this.RaisePropertyChanged("HasValue");
            this.RaisePropertyChanged(nameof(this.PlaceOfProduction));
        }
    }

    /// <summary>
    /// There is no setter, so the processing check stays this non-null instance; edits inside it
    /// raise no HasValue event from this class, and it is registered in WatchProperties instead.
    /// </summary>
    private MultilingualString ProcessingCheckField = new MultilingualString();

    /// <summary>
    /// Processing Check
    /// </summary>
    [Display(GroupName = "Processing", Order = 500)]
    public MultilingualString ProcessingCheck
    {
        get
        {
            return this.ProcessingCheckField;
        }
    }

    /// <summary>
    /// Starts null; HasValue tests it with CodeValue.IsNullOrWhiteSpace rather than a plain member
    /// access.
    /// </summary>
    private CodeValue ProcessingStatusField;

    /// <summary>
    /// Processing status
    /// </summary>
    [Display(GroupName = "Processing", Order = 600)]
    public CodeValue ProcessingStatus
    {
        get
        {
            return this.ProcessingStatusField;
        }
        set
        {
            if (Equals(this.ProcessingStatusField, value))
            {
                return;
            }
            this.ProcessingStatusField = value;
            this.RaisePropertyChanged("HasValue");
            this.RaisePropertyChanged(nameof(this.ProcessingStatus));
            // WatchProperties does not register ProcessingStatus, so this call is the only place a
            // status gets watched.
            this.WatchProperty(this.ProcessingStatus, nameof(this.ProcessingStatus));
        }
    }

    /// <summary>
    /// The setter may replace it or set it to null; HasValue checks for null before asking it for
    /// HasValue.
    /// </summary>
    private Software creationSoftware = new Software();
    /// <summary>
    /// Informatin on the creation software here.
    /// </summary>
    [UIHint("skip")]
    public Software CreationSoftware
    {
        get
        {
            return this.creationSoftware;
        }
        set
        {
            if (Equals(this.creationSoftware, value))
            {
                return;
            }
            this.creationSoftware = value;
            this.RaisePropertyChanged("HasValue");
            this.RaisePropertyChanged(nameof(this.CreationSoftware));
        }
    }

    private Nullable<int> caseQuantity;

    /// <summary>
    /// Provides the number of cases in the data set constructed from
    /// the source metadata elements.
    /// </summary>
    [Display(GroupName = "Basic", Order = 400)]
    public Nullable<int> CaseQuantity
    {
        get
        {
            return this.caseQuantity;
        }
        set
        {
            // Nullable.Equals treats two nulls as equal and null versus 0 as different, so
            // clearing a count of 0 raises events.
            if (Nullable.Equals(this.caseQuantity, value))
            {
                return;
            }
            this.caseQuantity = value;
            this.RaisePropertyChanged("HasValue");
            this.RaisePropertyChanged(nameof(this.CaseQuantity));
        }
    }

    /// <summary>
    /// Gets a value indicating whether this object contains a meaningful value.
    /// </summary>
    public bool HasValue
    {
        get
        {
            // A count of 0 is still a value: CaseQuantity = 0 alone makes HasValue true, whereas
            // null leaves the decision to the remaining fields.
            if (this.CaseQuantity.HasValue)
            {
                return true;
            }
            if (this.CreationSoftware != null && this.CreationSoftware.HasValue)
            {
                return true;
            }
            // Whitespace-only text such as "  " counts as empty.
            if (!string.IsNullOrWhiteSpace(this.PlaceOfProduction))
            {
                return true;
            }
            if (this.ProcessingCheck.HasValue)
            {
                return true;
            }
            if (!CodeValue.IsNullOrWhiteSpace(this.ProcessingStatus))
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Watch properties for changes.
    /// </summary>
    protected override void WatchProperties()
    {
        if (DisableChangeTracking)
        {
            return;
        }

        this.WatchProperty(this.ProcessingCheck, nameof(this.ProcessingCheck));
        this.WatchProperty(this.CreationSoftware, nameof(this.CreationSoftware));
        
        base.WatchProperties();
    }
}
