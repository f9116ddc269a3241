using System;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.ViewModel.Navigator;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A class for raising application events.
    /// </summary>
    public class ApplicationEvents
    {
        /// <summary>
        /// Occurs when an item is selected in an item picker.
        /// </summary>
        public event EventHandler<ItemSelectedFromItemPickerEventArgs> ItemSelectedFromItemPicker;

        /// <summary>
        /// Raises the ItemSelectedFromItemPicker event.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="itemProvider">The item provider.</param>
        public void RaiseItemSelectedFromItemPicker(RepositoryClientBase client, IVersionableProvider itemProvider)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a null invocation.
            var handler = ItemSelectedFromItemPicker;
            if (handler != null)
            {
                handler(this, new ItemSelectedFromItemPickerEventArgs(client, itemProvider));
            }
        }
    }
}
