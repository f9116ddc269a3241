/*
 * Renders one row of the variables grid by hand in a render tree: an outer wrapper that carries
 * selection and live-editing styling, and an inner element that acts as the open button for the
 * variable's profile. The parent supplies the row data, the presence lists and the callbacks, and
 * the component keeps no state of its own. It only raises OnOpen, OnEdit and OnToggleSelect, so
 * the parent must update Selected and pass it back for the checkbox to change. The checkbox and
 * edit button inside the row stop their click and keydown events from bubbling, so using them
 * never also opens the item.
 */
using ZentaNex.Blazor.Components.MetadataForms;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// One row of the variables grid.
/// </summary>
public class VariableRow : ComponentBase
{
    /// <summary>
    /// Supplies every cell's content: name, label, measure icon, color, key statistic, distribution
    /// and completeness.
    /// </summary>
    [Parameter]
    public required VariableRowModel Row { get; set; }

    /// <summary>People currently editing this variable. When someone is, the row wears
    /// their own color and leads with their name, so collisions jump out of a scroll.</summary>
    [Parameter]
    public IReadOnlyList<LivePerson> Editors { get; set; } = Array.Empty<LivePerson>();

    /// <summary>People with the item open right now. Small avatars, capped at two,
    /// followed by a count of the rest.</summary>
    [Parameter]
    public IReadOnlyList<LivePerson> Readers { get; set; } = Array.Empty<LivePerson>();

    /// <summary>Who last changed the metadata behind you, shown as a chip with their
    /// name and how long ago it was.</summary>
    [Parameter]
    public RemoteEditInfo? ChangedBy { get; set; }

    /// <summary>
    /// Raised both by a mouse click on the row and by Enter or Space while the row has focus.
    /// </summary>
    [Parameter]
    public EventCallback OnOpen { get; set; }

    /// <summary>Whether the edit button is offered on this row.</summary>
    [Parameter]
    public bool ShowEdit { get; set; } = true;

    /// <summary>
    /// Raised only from the edit button, and only when ShowEdit is true.
    /// </summary>
    [Parameter]
    public EventCallback OnEdit { get; set; }

    /// <summary>Whether this variable is checked for the value-by-value comparison.</summary>
    [Parameter]
    public bool Selected { get; set; }

    /// <summary>True when the comparison already holds its maximum, so this unchecked
    /// row can take no more. It stays on screen — the gesture should appear correctly
    /// disabled rather than failing or vanishing.</summary>
    [Parameter]
    public bool SelectionDisabled { get; set; }

    /// <summary>
    /// Raised with no argument from the checkbox's change event; the parent decides the new
    /// selection and hands it back through Selected.
    /// </summary>
    [Parameter]
    public EventCallback OnToggleSelect { get; set; }

    private async Task HandleEdit() => await OnEdit.InvokeAsync();

    /// <summary>The checkbox's own toggle. The click and keydown events on it are
    /// stopped from reaching the row, so the row (which opens the item panel) never
    /// hears them.</summary>
    private async Task HandleToggleSelect() => await OnToggleSelect.InvokeAsync();

    /// <summary>
    /// The row doubles as the open button. Enter/Space open it — the row is not a
    /// native button, so those have to be wired by hand.
    /// </summary>
    private async Task OnRowKeyDown(KeyboardEventArgs args)
    {
        // KeyboardEventArgs.Key reports the space bar as a single space character; every other key
        // is ignored.
        if (args.Key is "Enter" or " ")
        {
            await OnOpen.InvokeAsync();
        }
    }

    /// <summary>
    /// Sequence numbers are fixed constants per frame so the renderer can match frames between
    /// renders, and frames inside conditional branches keep their own numbers whether or not the
    /// branch runs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Only the first editor's color class is applied. For example, with Selected true and one
        // editor whose ColorClass is "c3", the class becomes "vv-row-wrap vv-row-selected
        // vv-row-editing c3".
        builder.AddAttribute(1, "class", "vv-row-wrap " + (Selected ? "vv-row-selected" : "") + " " + (Editors.Count > 0 ? "vv-row-editing " + Editors[0].ColorClass : ""));
        builder.AddAttribute(2, "data-variable-id", Row.Id);
        // Exposes the row color as a CSS custom property so styles inside the wrapper can use it.
        builder.AddAttribute(3, "style", "--measure-color: " + Row.ColorVar + ";");

        if (Editors.Count > 0)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "vv-row-tag");
            // The tag is rendered outside the inner row, so it is not part of the row's button
            // role or its aria-label.
            builder.AddContent(6, LivePerson.Sentence(Editors, "editing"));
            builder.CloseElement();
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "vv-row");
        // A button role plus tabindex 0 puts the div in the tab order and lets assistive tools
        // announce it as a button; the keydown handler supplies the keyboard activation a native
        // button would have.
        builder.AddAttribute(9, "role", "button");
        builder.AddAttribute(10, "tabindex", "0");
        builder.AddAttribute(11, "aria-label", "Open profile for " + Row.Name);
        // Using this component as the receiver means the component re-renders after the parent's
        // callback completes.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpen));
        builder.AddAttribute(13, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRowKeyDown));

        // Selection checkbox
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "vv-cell vv-cell-select");
        // The limit text appears only when the checkbox is actually disabled. An already selected
        // row keeps its normal title and stays enabled, so it can always be unchecked.
        builder.AddAttribute(16, "title", SelectionDisabled && !Selected ? "Up to 8 variables can be explored at once" : "Explore " + Row.Name);
        // Stopping the click at the label keeps a click anywhere in the selection cell from
        // reaching the row's open handler.
        builder.AddEventStopPropagationAttribute(17, "onclick", true);
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "checkbox");
        builder.AddAttribute(20, "class", "vv-select-box");
        builder.AddAttribute(21, "checked", Selected);
        builder.AddAttribute(22, "disabled", SelectionDisabled && !Selected);
        builder.AddAttribute(23, "aria-label", "Explore " + Row.Name);
        builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleToggleSelect));
        builder.AddEventStopPropagationAttribute(25, "onclick", true);
        // Without this, Space on the focused checkbox would bubble to the row's keydown handler
        // and open the item as well as toggling it.
        builder.AddEventStopPropagationAttribute(26, "onkeydown", true);
        builder.CloseElement();
        builder.CloseElement();
        // Plain spaces between cells stand in for the whitespace that markup would leave between
        // elements.
        builder.AddMarkupContent(27, " ");

        // Variable name, label and the people around it
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "vv-cell vv-cell-variable");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "vv-type-tile");
        builder.OpenComponent<FluentIcon<Icon>>(32);
        // The icon is picked from the measure and tinted with the same color as the row.
        builder.AddComponentParameter(33, "Value", MeasureVisuals.Icon(Row.Measure));
        builder.AddComponentParameter(34, "Width", "16px");
        builder.AddComponentParameter(35, "Color", Color.Custom);
        builder.AddComponentParameter(36, "CustomColor", Row.ColorVar);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(37, " ");
        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "vv-var-text");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "vv-var-name vv-mono");
        builder.AddContent(42, Row.Name);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Row.Label))
        {
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "vv-var-label");
            // The title repeats the label so the full text is available on hover.
            builder.AddAttribute(45, "title", Row.Label);
            builder.AddContent(46, Row.Label);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Readers.Count > 0)
        {
            // The sentence is built once and used for both the tooltip and the accessible name.
            // The image role makes the stack read as that one sentence rather than as separate
            // avatars.
            string readersSentence = LivePerson.Sentence(Readers, "viewing this variable");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "person-stack small vv-row-people");
            builder.AddAttribute(49, "role", "img");
            builder.AddAttribute(50, "title", readersSentence);
            builder.AddAttribute(51, "aria-label", readersSentence);
            foreach (LivePerson reader in Readers.Take(2))
            {
                builder.OpenComponent<PersonAvatar>(52);
                builder.AddComponentParameter(53, "Person", reader);
                builder.AddComponentParameter(54, "Size", "small");
                // Keying by user id lets the diff keep each avatar with its person when the
                // readers list changes order.
                builder.SetKey(reader.UserId);
                builder.CloseComponent();
            }
            // With five readers, two avatars are shown and this adds "+3". The bubble is hidden
            // from assistive tools because the sentence already covers everyone.
            if (Readers.Count > 2)
            {
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "person-avatar small more");
                builder.AddAttribute(57, "aria-hidden", "true");
                builder.AddContent(58, "+");
                builder.AddContent(59, Readers.Count - 2);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The chip renders only when ChangedBy is present and also has a Person; a change with no
        // person shows nothing.
        if (ChangedBy is { Person: { } changer } changedBy)
        {
            builder.OpenElement(60, "span");
            builder.AddAttribute(61, "class", "metaform-remote-chip vv-row-chip " + changer.ColorClass);
            builder.OpenComponent<PersonAvatar>(62);
            builder.AddComponentParameter(63, "Person", changer);
            builder.AddComponentParameter(64, "Size", "small");
            builder.CloseComponent();
            builder.AddMarkupContent(65, " ");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "metaform-remote-chip-text");
            builder.AddContent(68, changedBy.Name);
            builder.AddContent(69, ", ");
            // The age is computed against the current UTC time at render, so it only refreshes
            // when the row re-renders.
            builder.AddContent(70, changedBy.Age(DateTime.UtcNow));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(71, " ");

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "vv-cell vv-cell-type");
        builder.OpenComponent<TypeTag>(74);
        builder.AddComponentParameter(75, "Measure", Row.Measure);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(76, " ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "vv-cell vv-cell-dist");
        builder.OpenComponent<InlineDistribution>(79);
        builder.AddComponentParameter(80, "Row", Row);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(81, " ");

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "vv-cell vv-cell-summary");
        // A null key statistic shows an en dash; an empty string renders an empty cell.
        builder.AddContent(84, Row.KeyStat ?? "–");
        builder.CloseElement();
        builder.AddMarkupContent(85, " ");

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "vv-cell vv-cell-complete");
        builder.OpenComponent<CompletenessMeter>(88);
        builder.AddComponentParameter(89, "Row", Row);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(90, " ");

        // Actions
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "vv-cell vv-cell-actions");
        if (ShowEdit)
        {
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "type", "button");
            builder.AddAttribute(95, "class", "vv-icon-btn");
            builder.AddAttribute(96, "title", "Edit metadata for " + Row.Name);
            builder.AddAttribute(97, "aria-label", "Edit metadata for " + Row.Name);
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleEdit));
            // Stopping the click keeps an edit from also opening the item through the row's click
            // handler.
            builder.AddEventStopPropagationAttribute(99, "onclick", true);
            // Enter or Space on the focused edit button must not reach the row's keydown handler.
            builder.AddEventStopPropagationAttribute(107, "onkeydown", true);
            builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Edit>>(100);
            builder.AddComponentParameter(101, "Value", new Icons.Regular.Size16.Edit());
            builder.AddComponentParameter(102, "Color", Color.Neutral);
            builder.CloseComponent();
            builder.CloseElement();
        }
        // The chevron is always rendered, whether or not the edit button is shown.
        builder.OpenComponent<FluentIcon<Icons.Regular.Size16.ChevronRight>>(103);
        builder.AddComponentParameter(104, "Value", new Icons.Regular.Size16.ChevronRight());
        builder.AddComponentParameter(105, "Color", Color.Neutral);
        builder.AddComponentParameter(106, "Class", "vv-chevron");
        builder.CloseComponent();
        builder.CloseElement();

        // These close the inner row and then the outer wrapper, matching the two elements opened
        // at the start.
        builder.CloseElement();
        builder.CloseElement();
    }
}
