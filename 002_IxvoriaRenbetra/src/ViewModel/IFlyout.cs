using System.Diagnostics.CodeAnalysis;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>Interface for flyout.</summary>
    [SuppressMessage("ReSharper", "PropertyCanBeMadeInitOnly.Global")]
    public interface IFlyout
    {
        /// <summary>Gets or sets the header.</summary>
        /// <value>The header.</value>
        string Header { set; get; }

        /// <summary>Gets or sets a value indicating whether this object is open.</summary>
        /// <value>true if this object is open, false if not.</value>
        bool IsOpen { set; get; }
    }
}
