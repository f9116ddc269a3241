/*
 * Shows the import's reader notes inside a Fluent dialog body. It renders a line naming the source
 * file, then either an empty-state message or an ImportNotesList bound to the notes. Any dialog
 * action just closes it.
 */
using ZentaNex.Blazor.Interaction;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using System.IO;
using System.Threading.Tasks;

namespace ZentaNex.Blazor.Components.Import;

/// <summary>
///   The reader's own notes, shown in a dialog with the file they came from.
/// </summary>
public class ImportNotesPanel : FluentDialogInstance
{
    /// <summary>The notes the reader left, with the file they came from.</summary>
    [Parameter]
    public required ImportNotice Content { get; set; }

    /// <inheritdoc />
    protected override Task OnActionClickedAsync( bool primary )
    {
        // The primary flag is ignored, so either button closes the dialog without saving or
        // confirming anything.
        return DialogInstance.CloseAsync();
    }

    /// <summary>
    /// Blazor's diff matches frames by these sequence numbers, so they stay as fixed literals and
    /// unique within the method.
    /// </summary>
    protected override void BuildRenderTree( RenderTreeBuilder __builder )
    {
        __builder.OpenComponent<FluentDialogBody>( 0 );
        __builder.AddComponentParameter( 1, "FixedHeaderFooter", (object?) true );
        __builder.AddAttribute( 2, "ChildContent", (RenderFragment) ( ( RenderTreeBuilder __builder2 ) => {
            __builder2.OpenElement( 3, "div" );
            __builder2.AddAttribute( 4, "class", "imp-notes-panel" );
            __builder2.AddAttribute( 5, "role", "region" );
            __builder2.AddAttribute( 6, "aria-label", "Reader notes" );
            // A tabindex of 0 lets keyboard users focus the notes region and scroll it.
            __builder2.AddAttribute( 7, "tabindex", "0" );
            __builder2.OpenElement( 8, "div" );
            __builder2.AddAttribute( 9, "class", "imp-notes-panel-source" );
            __builder2.AddMarkupContent( 10, "\r\n            From " );
            __builder2.OpenElement( 11, "span" );
            __builder2.AddAttribute( 12, "class", "dlg-note-code" );
            // Only the name part is shown, so a source path such as "C:\data\survey.csv" displays
            // as "survey.csv".
            __builder2.AddContent( 13, Path.GetFileName( Content.SourceFileName ) );
            __builder2.CloseElement();
            __builder2.AddMarkupContent( 14, ", read with the options chosen at import.\r\n        " );
            __builder2.CloseElement();
            // An empty notes collection gets a fixed message in place of an empty list component.
            if ( Content.Notes.Count == 0 ) {
                __builder2.AddMarkupContent( 15, "<div class=\"dlg-pane-empty\">The reader left no notes.</div>" );
            }
            else {
                __builder2.OpenComponent<ImportNotesList>( 16 );
                __builder2.AddComponentParameter( 17, "Notes", (object?) Content.Notes );
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();
        } ) );
        __builder.CloseComponent();
    }
}
