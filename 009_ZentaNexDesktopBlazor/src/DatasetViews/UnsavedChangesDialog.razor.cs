/*
 * Stores the chosen option in the caller's decision object, then closes the hosting dialog.
 */
using System.Threading.Tasks;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.DesktopBlazor.DatasetViews
{
    public partial class UnsavedChangesDialog : ComponentBase
    {
        /// <summary>
        /// The box the caller reads the decision from once the dialog closes.
        /// </summary>
        [Parameter]
        public UnsavedChangesDecision Content { get; set; } = new();

        [CascadingParameter]
        public IDialogInstance? Dialog { get; set; }

        private async Task ChooseAsync(UnsavedChangesChoice choice)
        {
            // Set before closing, so the choice is already there when the caller reads Content.
            Content.Choice = choice;
            // Outside a dialog there is nothing to close, so only the choice is recorded.
            if (Dialog is not null)
            {
                await Dialog.CloseAsync();
            }
        }
    }
}
