namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A static class holding a reference to a Modern UI shell once it has loaded.
    /// </summary>
    public static class ModernShell
    {
        /// <summary>
        /// Gets or sets the shell.
        /// </summary>
        /// <value>
        /// The shell.
        /// </value>
        public static IModernShell Shell { get; set; }
    }
}
