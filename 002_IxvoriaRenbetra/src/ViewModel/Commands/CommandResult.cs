using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>
    /// Contains the information about the result of running a command.
    /// </summary>
    public class CommandResult
    {
        /// <summary>
        /// The three collections are created once and exposed read-only, so callers add to them and
        /// never replace them.
        /// </summary>
        private Collection<IVersionable> ModifiedItemsField = new Collection<IVersionable>();
        public Collection<IVersionable> ModifiedItems { get { return ModifiedItemsField; } }


        private Collection<IdentifierTriple> AffectedItemsField = new Collection<IdentifierTriple>();
        public Collection<IdentifierTriple> AffectedItems { get { return AffectedItemsField; } }

        public Collection<IVersionable> ItemsToShow
        {
            get
            {
                return ItemsToShowField;
            }
        }

        private Collection<IVersionable> ItemsToShowField = new Collection<IVersionable>();

        /// <summary>
        /// Flag indicating if the navigation tree should be refreshed
        /// </summary>
        public bool RefreshNavigation { get; set; }

        /// <summary>
        /// Flag indicating if the checkout status of the current item is required to be updated
        /// </summary>
        public bool IsCheckoutUpdateRequired { get; set; }

        /// <summary>
        /// Flag indicating if the command ran 
        /// successfully or not
        /// </summary>
        public bool IsSuccessful { get; set; }

        /// <summary>
        /// Optional message to the user regarding the success
        /// or failure of the command
        /// </summary>
        public string MessageTitle { get; set; }

        /// <summary>
        /// Optional message to the user regarding the success
        /// or failure of the command
        /// </summary>
        public string MessageText { get; set; }

        /// <summary>
        /// Optional details to accompany user message.
        /// </summary>

        public string MessageDetails { get; set; }

        /// <summary>Clears message fields.</summary>
        public void Clear()
        {
            // Resets only the message fields; collections and flags keep their values, so a reused
            // result still carries earlier items.
            this.MessageTitle = string.Empty;
            this.MessageText = string.Empty;
            this.MessageDetails = string.Empty;
        }

    }
}
