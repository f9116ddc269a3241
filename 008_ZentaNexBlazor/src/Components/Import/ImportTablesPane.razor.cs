using Renbetra.Data;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Blazor.Components.Dialogs;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Interaction;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq;

namespace ZentaNex.Blazor.Components.Import;

/// <summary>
///   The wizard's table selector for a source with more than one table: each table a
///   radio row, with its dimensions and, below it, the dialog's fact grid for the table
///   the reader has selected.
/// </summary>
public class ImportTablesPane : ComponentBase
{
    /// <summary>The import the wizard is carrying around.</summary>
    [Parameter]
    public required DataImportOptions Content { get; set; }

    /// <summary>The selected table.</summary>
    [Parameter]
    public int SelectedIndex { get; set; } = 0;

    /// <summary>Raised when the reader selects another table.</summary>
    [Parameter]
    public EventCallback<int> SelectedIndexChanged { get; set; }

    /// <summary>
    ///   A frame's row count, for display: the row count the CSV read found where the
    ///   read has found one, the imported dataset's record count where it has not.
    /// </summary>
    private long RowCount( DataFrameEntity frame ) => Content.CsvProfile?.RowCount ?? frame.RecordCount;

    /// <summary>
    ///   A frame's column count, for display: the source's columns where there is a
    ///   source, and the table's own columns not flagged as missing values where not.
    /// </summary>
    private static int ColumnCount( DataFrameEntity frame, DatasetSourceFrame? source )
    {
        // Where a source exists its column count wins, even if it is zero; only a missing source
        // falls back to counting the table's columns, skipping those flagged as missing values.
        return source?.Columns.Count ?? frame.Columns.Count( static column => !column.IsFlaggedMissingValues );
    }

    /// <summary>How many of a source's columns are not supported.</summary>
    private static int UnsupportedCount( DatasetSourceFrame? source )
    {
        // With no source there is nothing to judge, so the count is zero.
        return source is null ? 0 : source.Columns.Count( static column => !column.Supported );
    }

    /// <summary>A frame's decision count, worded for display.</summary>
    private static string DecisionText( int count )
    {
        // Singular wording only for exactly one; zero reads "0 columns need a decision".
        return count == 1
            ? "1 column needs a decision"
            : $"{count} columns need a decision";
    }

    protected override void BuildRenderTree( RenderTreeBuilder __builder )
    {
        __builder.OpenElement( 0, "div" );
        __builder.AddAttribute( 1, "class", "dlg-pane imp-tables" );
        __builder.OpenElement( 2, "div" );
        __builder.AddAttribute( 3, "class", "dlg-pane-title" );
        __builder.AddMarkupContent( 4, "<span>Tables</span>\r\n        " );
        __builder.OpenElement( 5, "span" );
        __builder.AddAttribute( 6, "class", "dlg-csv-fact" );
        __builder.AddContent( 7, Content.SourceDataset.DataFrames.Count );
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent( 8, "\r\n    " );
        __builder.OpenElement( 9, "div" );
        __builder.AddAttribute( 10, "class", "dlg-pane-scroll imp-table-list" );
        __builder.AddAttribute( 11, "role", "radiogroup" );
        __builder.AddAttribute( 12, "aria-label", "Tables" );
        for ( int i = 0; i < Content.SourceDataset.DataFrames.Count; i++ ) {
            // The loop variable is copied so each row's handler raises its own index rather than
            // the value the loop ends on.
            int capturedIndex = i;
            DataFrameEntity frame = Content.SourceDataset.DataFrames[i];
            // There may be fewer sources than frames; a frame past the end of the source list is
            // shown with no source.
            DatasetSourceFrame? source = i < Content.Sources.Count ? Content.Sources[i] : null;
            bool blocked = ImportReadiness.IsUnreadable( Content, i );
            bool needsDecision = ImportReadiness.NeedsDecision( Content, i );
            bool selected = i == SelectedIndex;
            __builder.OpenElement( 13, "label" );
            // Both modifier classes are always written, leaving extra spaces when a row is neither
            // selected nor disabled.
            __builder.AddAttribute( 14, "class", "imp-table-row " + ( selected ? "selected" : "" ) + " " + ( blocked ? "disabled" : "" ) );
            __builder.OpenElement( 15, "input" );
            __builder.AddAttribute( 16, "type", "radio" );
            __builder.AddAttribute( 17, "name", "imp-table" );
            __builder.AddAttribute( 18, "checked", selected );
            __builder.AddAttribute( 19, "disabled", blocked );
            // The pane only raises the new index; the selection shows once the parent passes
            // SelectedIndex back.
            __builder.AddAttribute( 20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>( this, () => SelectedIndexChanged.InvokeAsync( capturedIndex ) ) );
            __builder.CloseElement();
            __builder.AddMarkupContent( 21, "\r\n                " );
            __builder.OpenElement( 22, "span" );
            __builder.AddAttribute( 23, "class", "imp-table-text" );
            __builder.OpenElement( 24, "span" );
            __builder.AddAttribute( 25, "class", "imp-table-name" );
            __builder.AddContent( 26, SourceFrameDisplay.FrameLabel( Content.SourceDataset, Content.Sources, i ) );
            __builder.CloseElement();
            __builder.AddMarkupContent( 27, "\r\n                    " );
            __builder.OpenElement( 28, "span" );
            __builder.AddAttribute( 29, "class", "imp-table-meta" );
            // The row count comes from the CSV read when one exists, so every row shows the same
            // count in that case.
            __builder.AddContent( 30, SourceFrameDisplay.RowsAndColumns( RowCount( frame ), ColumnCount( frame, source ) ) );
            __builder.CloseElement();
            // An unreadable table shows only that warning, even if it would also need decisions.
            if ( blocked ) {
                __builder.AddMarkupContent( 31, "<span class=\"imp-table-warn\">Cannot be imported</span>" );
            }
            else if ( needsDecision ) {
                __builder.OpenElement( 32, "span" );
                __builder.AddAttribute( 33, "class", "imp-table-warn" );
                // The decision count shown is the source's unsupported columns, zero where the row
                // has no source.
                __builder.AddContent( 34, DecisionText( UnsupportedCount( source ) ) );
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        {
            // The facts follow the import's selected dataset, while the source beside them is
            // picked by SelectedIndex; an index outside the source list gives no source.
            DataFrameEntity? selectedFrame = Content.SelectedDataset;
            if ( selectedFrame is not null ) {
                DatasetSourceFrame? selectedSource = SelectedIndex >= 0 && SelectedIndex < Content.Sources.Count
                    ? Content.Sources[SelectedIndex] : null;
                __builder.OpenComponent<DialogFacts>( 35 );
                // The options are passed only when they are that import options type; any other
                // kind arrives as null.
                __builder.AddComponentParameter( 36, "Facts", SourceFrameDisplay.FrameFacts( selectedFrame, selectedSource, Content.Options as Renbetra.Data.SasquatchImportOptions, Content.CsvProfile ) );
                __builder.CloseComponent();
            }
        }
        __builder.CloseElement();
    }
}
