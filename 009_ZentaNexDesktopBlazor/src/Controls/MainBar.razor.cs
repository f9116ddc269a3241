/*
 * Draws the bar across the top of the window by building its render tree by hand, and reads the
 * cascaded Shell on every render to decide what to show. With a file open it draws one tab button
 * per entry in ViewTabs, marks the entry matching Shell.ActiveViewKey, and sends clicks to
 * Shell.SetActiveViewAsync; otherwise it shows a title span. The right side always holds the
 * library button and an OptionsPopover, and adds a "Toolbar" section outlet only on the data view.
 * A null Shell is tolerated and treated as no open file.
 */
using ZentaNex.DesktopBlazor.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Threading.Tasks;

using Icons = Microsoft.FluentUI.AspNetCore.Components.Icons;

namespace ZentaNex.DesktopBlazor.Controls;

/// <summary>
/// The window-wide bar across the top of the shell. A live file shows the
/// view selector and its toolbar; no file shows the application title. The
/// right edge holds the application options and the library toggle, which
/// spans the window and stays reachable with or without a file.
/// </summary>
public class MainBar : ComponentBase
{
    /// <summary>
    /// Array order is the order the tabs render; Key is compared with Shell.ActiveViewKey and
    /// passed to SetActiveViewAsync, while Label is the visible text.
    /// </summary>
    private static readonly (string Key, string Label)[] ViewTabs =
    {
        ("variables", "Variables"),
        ("data", "Data"),
        ("metadata", "Metadata"),
        ("curation", "Curation"),
        ("analysis", "Analysis"),
    };

    /// <summary>
    /// Comes from an ancestor that cascades a Shell; when it is null the bar shows the title and
    /// the library button does nothing.
    /// </summary>
    [CascadingParameter]
    public Shell? Shell { get; set; }

    /// <summary>
    /// Always opens the library with "individuals" and a null second argument.
    /// </summary>
    private async Task OpenLibraryAsync()
    {
        if (Shell != null)
        {
            await Shell.OpenLibraryAsync("individuals", null);
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match frames across renders;
    /// the loop reuses 4–8 for every tab.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "main-bar");

        if (Shell != null && Shell.HasOpenFile)
        {
            builder.OpenElement(2, "nav");
            builder.AddAttribute(3, "class", "main-bar-tabs");
            foreach (var tab in ViewTabs)
            {
                // Example: with ActiveViewKey "data", the Data tab gets "view-tab
                // view-tab-selected" and the other four get "view-tab".
                string tabClass = Shell.ActiveViewKey == tab.Key
                    ? "view-tab view-tab-selected"
                    : "view-tab";
                builder.OpenElement(4, "button");
                builder.AddAttribute(5, "type", "button");
                builder.AddAttribute(6, "class", tabClass);
                // Each foreach iteration captures its own tab, so every button sets its own key;
                // the Shell null check happened at render time.
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                    this, () => Shell!.SetActiveViewAsync(tab.Key)));
                builder.AddContent(8, tab.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(9, "<span class=\"app-title\">Renbetra Datasets</span>");
        }

        builder.AddMarkupContent(10, "<span class=\"main-bar-spacer\"></span>");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "main-bar-actions");

        // The outlet renders content that is supplied elsewhere under the name "Toolbar", followed
        // by a divider, and both appear only on the data view.
        if (Shell != null && Shell.HasOpenFile && Shell.ActiveViewKey == "data")
        {
            builder.OpenComponent<SectionOutlet>(13);
            builder.AddComponentParameter(14, "SectionName", "Toolbar");
            builder.CloseComponent();
            builder.AddMarkupContent(15, "<span class=\"main-bar-divider\" aria-hidden=\"true\"></span>");
        }

        // Placed outside the open-file check, so the library stays reachable without a file.
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "icon-button");
        builder.AddAttribute(19, "title", "Library");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLibraryAsync));
        builder.OpenComponent<FluentIcon<Icons.Regular.Size20.Library>>(21);
        builder.AddComponentParameter(22, "Value", new Icons.Regular.Size20.Library());
        builder.AddComponentParameter(23, "Color", (Color?)Color.Custom);
        builder.AddComponentParameter(24, "CustomColor", "currentColor");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<OptionsPopover>(25);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }
}
