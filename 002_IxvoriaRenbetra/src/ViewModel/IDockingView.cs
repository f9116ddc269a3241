namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>An interface for docking view.</summary>
    public interface IDockingView
    {
        /// <summary>Gets the title.</summary>
        /// <value>The title.</value>
        string Title
        {
            get;
        }

        /// <summary>Gets or sets a value indicating whether this object is displayed.</summary>
        /// <value>true if this object is displayed, false if not.</value>
        bool IsDisplayed
        {
            set;
            get;
        }
    }
}
