/*
 * Holds a location's multilingual name and its identifier code, and HasValue reports true when
 * either carries content; both setters raise HasValue with their own name because HasValue derives
 * from them.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;

namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// LocationValue
/// </summary>
public class LocationValue : IdentifiableBase
{
    private MultilingualString name = new MultilingualString();

    /// <summary>
    /// Name
    /// </summary>
    public MultilingualString Name
    {
        get
        {
            return this.name;
        }
        set
        {
            // The setter accepts any value, but HasValue reads Name.HasValue without a null check,
            // so Name must stay non-null.
            if (Equals(this.name, value))
            {
                return;
            }
            this.name = value;
            this.RaisePropertyChanged("HasValue");
            this.RaisePropertyChanged(nameof(this.Name));
        }
    }

    private string geographicLocationIdentifierCode;

    /// <summary>
    /// GeographicLocationIdentifierCode
    /// </summary>
    public string GeographicLocationIdentifierCode
    {
        get
        {
            return this.geographicLocationIdentifierCode;
        }
        set
        {
            if (string.Equals(this.geographicLocationIdentifierCode, value, StringComparison.Ordinal))
            {
                return;
            }
            this.geographicLocationIdentifierCode = value;
            this.RaisePropertyChanged("HasValue");
            this.RaisePropertyChanged(nameof(this.GeographicLocationIdentifierCode));
        }
    }

    /// <summary>
    /// Gets a value indicating whether this object has values.
    /// </summary>
    public bool HasValue
    {
        get
        {
            // Example: an empty name with code "  " returns false, while the same name with code
            // "A1" returns true.
            if (this.Name.HasValue || !string.IsNullOrWhiteSpace(this.GeographicLocationIdentifierCode))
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

        // Only Name is registered; the code is a plain string whose changes come only through its
        // setter.
        this.WatchProperty(this.Name, nameof(this.Name));
        base.WatchProperties();
    }
}
