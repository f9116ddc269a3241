using System;

namespace Ixvoria.Renbetra.AppModel
{
    /// <summary>
    /// Internal constants related to the GUI.
    /// </summary>
    public static class GuiItemType
    {
        /// <summary>
        /// These ids mark GUI-only node and tab kinds; changing one breaks any code that compares
        /// against the stored value.
        /// </summary>
        private static readonly Guid localRepository = new Guid("D79AAAFC-AF23-466C-8780-8146BE60FA5C");

        /// <summary>
        /// Gets the local repository.
        /// </summary>
        public static Guid LocalRepository
        {
            get { return localRepository; }
        }

        private static readonly Guid networkRepository = new Guid("0ACFC911-C088-46A6-BE2A-CF9AF2C2AC16");

        /// <summary>
        /// Gets the network repository.
        /// </summary>
        public static Guid NetworkRepository
        {
            get { return networkRepository; }
        }

        private static readonly Guid fileRepository = new Guid("99DD543B-91B2-44BC-A783-C3EA9C3A0D79");

        /// <summary>
        /// Gets the file repository.
        /// </summary>
        public static Guid FileRepository
        {
            get { return fileRepository; }
        }

        private static readonly Guid checkoutsFolder = new Guid("CA27112C-0CF9-4951-8E84-3A94F467068C");

        /// <summary>
        /// Gets the checkouts folder.
        /// </summary>
        public static Guid CheckoutsFolder
        {
            get { return checkoutsFolder; }
        }

        /// <summary>
        /// Marks a placeholder node shown while its children are still being loaded.
        /// </summary>
        private static readonly Guid loadingPlaceholderField = new Guid("0549C5E0-3FD3-4062-8E6E-2B575691E5D9");

        /// <summary>
        /// Gets the loading placeholder.
        /// </summary>
        public static Guid LoadingPlaceholder
        {
            get { return loadingPlaceholderField; }
        }
        
        private static readonly Guid homeField = new Guid("5326E9FE-6483-4617-A02E-F0849AC7EDA5");

        /// <summary>
        /// Gets the Home tab.
        /// </summary>
        public static Guid Home
        {
            get { return homeField; }
        }
    }
}
