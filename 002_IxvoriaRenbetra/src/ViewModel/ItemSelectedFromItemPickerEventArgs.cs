using System;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.ViewModel.Navigator;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// The event arguments for the ItemSelectedFromItemPicker event.
    /// </summary>
    public class ItemSelectedFromItemPickerEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the client.
        /// </summary>
        /// <value>
        /// The client.
        /// </value>
        public RepositoryClientBase Client { get; set; }
        
        /// <summary>
        /// Gets or sets the item provider.
        /// </summary>
        /// <value>
        /// The item provider.
        /// </value>
        public IVersionableProvider ItemProvider { get; set; }

        /// <summary>
        /// Initializes a new instance of the ItemSelectedFromItemPickerEventArgs class.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="itemProvider">The item provider.</param>
        public ItemSelectedFromItemPickerEventArgs(RepositoryClientBase client, IVersionableProvider itemProvider)
        {
            // Both values are stored as given, with no null checks.
            Client = client;
            ItemProvider = itemProvider;
        }
    }
}
