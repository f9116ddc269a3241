/*
 * Hosts a library view in a dialog; closing, by button or by the Escape key, first asks that view
 * to confirm leaving and only then cancels the dialog.
 */
using ZentaNex.DesktopBlazor.DatasetViews;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.DesktopBlazor.Controls
{
    public partial class LibraryDialog
    {
        private LibraryView? _view;

        [Parameter]
        public string? Content { get; set; }

        [Parameter]
        public Guid? ValueLabelSetId { get; set; }

        [CascadingParameter]
        public IDialogInstance? Dialog { get; set; }

        private async Task CloseAsync()
        {
            // A false answer from the view keeps the dialog open; with no view captured yet,
            // closing goes ahead without asking.
            if (_view is not null && !await _view.ConfirmLeaveAsync())
                return;

            if (Dialog is not null)
                await Dialog.CancelAsync();
        }

        private async Task OnKeyDownAsync(KeyboardEventArgs args)
        {
            if (args.Key == "Escape")
                await CloseAsync();
        }
    }
}
