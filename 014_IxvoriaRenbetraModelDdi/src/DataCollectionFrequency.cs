/*
 * Extends the date specification with an intended-frequency code value. Its setter raises
 * PropertyChanged and then watches the new value.
 */
namespace Ixvoria.Renbetra.Model.Ddi;

public class DataCollectionFrequency : DateSpecification
{
    #region Constructor

    public DataCollectionFrequency()
        : base()
    {
    }
    #endregion Constructor

    /// <summary>
    /// Gets or sets the intended frequency.
    /// </summary>
    /// <value>The intended frequency.</value> 
    public CodeValue IntendedFrequency
    {
        get { return IntendedFrequencyField; }
        set
        {
            if (Equals(IntendedFrequencyField, value))
            {
                return;
            }
            IntendedFrequencyField = value;
            RaisePropertyChanged("IntendedFrequency");
            // Called on every accepted assignment, so change tracking follows the newly assigned
            // code value.
            this.WatchProperty(IntendedFrequency, "IntendedFrequency");
        }
    }

    private CodeValue IntendedFrequencyField;
}
