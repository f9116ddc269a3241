using ZentaNex.DesktopBlazor.Pages;
using Microsoft.AspNetCore.Components;

namespace ZentaNex.DesktopBlazor.Controls
{
    /// <summary>
    /// A banner above the editor that says a file was converted getting in and how many notes the
    /// reader left. It reads the notice the Shell keeps for the session (<see cref="Shell.LastImportNotice"/>).
    /// </summary>
    public partial class ImportNoticeBanner
    {
        [CascadingParameter]
        public Shell? Shell { get; set; }

        /// <summary>
        /// Only exactly one is singular, so zero reads "0 notes".
        /// </summary>
        private static string NoteCount(int count) => count == 1 ? "1 note" : $"{count} notes";
    }
}
