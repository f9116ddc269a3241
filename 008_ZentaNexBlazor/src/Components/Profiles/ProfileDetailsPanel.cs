/*
 * Renders the profile-level part of the editor from an editing session: the slug input with its
 * message line, the per-language name fields, a shape summary, the language list and, when
 * editable, the list of issues. Edits flow back into the session through its setters and
 * NotifyChanged, and language removal first passes through a confirmation dialog before the
 * session forgets the language. Clicking an issue tied to a shape hands that issue to the parent
 * through OnSelectIssue. The panel holds no state of its own beyond a per-instance id prefix, so
 * every render reads the session afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.ProfileEditing;
using Renbetra.Data.Metadata.Vocabularies;
using ZentaNex.Blazor.Components.Controls;
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>
/// The profile level of the editor: identification, the languages, and the
/// list of things to fix.
/// </summary>
public class ProfileDetailsPanel : ComponentBase
{
    /// <summary>
    /// The editing session.
    /// </summary>
    [Parameter, EditorRequired] public ProfileEditorSession Session { get; set; } = default!;

    /// <summary>
    /// Raised with an issue that names a property row, for the parent to
    /// scroll to.
    /// </summary>
    [Parameter] public EventCallback<ProfileIssue> OnSelectIssue { get; set; }

    /// <summary>
    /// Gives each panel instance its own element-id prefix so that label, input and hint ids stay
    /// unique when several panels are on a page. The "N" format yields 32 hex digits, and the slice
    /// keeps the first 11 characters, which are "pd-" plus 8 hex digits.
    /// </summary>
    private readonly string _id = $"pd-{Guid.NewGuid():N}"[..11];

    /// <summary>
    /// Confirms the removal of <paramref name="language"/>, saying how many
    /// fields lose their text. Returns true without asking when nothing is
    /// typed in that language.
    /// </summary>
    private async Task<bool> ConfirmRemoveLanguageAsync(string language)
    {
        // Counts the fields that hold text in this language; zero means nothing is lost, so
        // removal goes ahead without a dialog.
        int count = Session.LanguageTextCount(language);
        if (count == 0) return true;

        string name = ProfileIssues.LanguageName(language);
        // Picks singular or plural for the prompt, e.g. a count of 1 gives "1 field" and 3 gives
        // "3 fields".
        string extra = count == 1 ? "1 field" : $"{count} fields";
        var confirmation = (DialogResult<object>)await DialogService.ShowConfirmationAsync(
            $"Remove {name} from the profile? Its text in {extra} is removed too. "
            + "Discard restores it until the profile is saved.",
            "Remove " + name,
            "Remove",
            "Cancel");
        // Removal proceeds only when the dialog was not cancelled, so dismissing it keeps the
        // language.
        return !confirmation.Cancelled;
    }

    /// <summary>
    /// The slug complaint to show, from the pushed field messages when there
    /// are any and the check's result otherwise.
    /// </summary>
    private string? SlugMessage =>
        Session.Issues.FirstOrDefault(issue => issue.Field == ProfileIssueField.Slug)?.Message
            ?? Session.SlugContext.GetValidationMessages(Session.SlugFieldIdentifier).FirstOrDefault();

    /// <summary>
    /// The readable name of the property an issue points at, falling back to
    /// the compacted URI and then the row number.
    /// </summary>
    private string PropertyName(ProfileIssue issue)
    {
        // Indexes the shape's property list by the issue's row, so PropertyIndex must be in range
        // for that shape's current list.
        DcTapProperty property = Session.Draft.GetPropertyList(issue.Shape)[issue.PropertyIndex];
        // Uses the label in the primary language first, then the compacted property URI, and only
        // when the id is blank a 1-based row number, e.g. index 0 gives "row 1".
        return LanguageText.Select(property.PropertyLabel, Session.PrimaryLanguage)
            ?? (string.IsNullOrWhiteSpace(property.PropertyId)
                ? $"row {issue.PropertyIndex + 1}"
                : Namespaces.CompactUrl(property.PropertyId));
    }

    /// <summary>
    /// Supplies the confirmation dialog used when a language is removed.
    /// </summary>
    [Inject] private IDialogService DialogService { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed per call site, so the renderer can match frames between renders
    /// even though the branches below add different content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "pe-details");
        __builder.AddAttribute(2, "aria-label", "Profile details");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "pe-details-inner");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "pe-section");
        __builder.AddMarkupContent(7, "<div class=\"pe-section-title\">Profile</div>\r\n            ");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "pe-field");
        __builder.OpenElement(10, "label");
        // The label's "for", the input's id and the hint's id all share the instance prefix, tying
        // the three elements together for assistive technology.
        __builder.AddAttribute(11, "for", (string?)(_id + "-slug"));
        __builder.AddContent(12, "Slug");
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\r\n                ");
        __builder.OpenElement(14, "input");
        __builder.AddAttribute(15, "id", (string?)(_id + "-slug"));
        __builder.AddAttribute(16, "class", "pe-input pe-mono");
        __builder.AddAttribute(17, "value", Session.Draft.Slug);
        __builder.AddAttribute(18, "disabled", Session.IsReadOnly);
        __builder.AddAttribute(19, "aria-describedby", (string?)(_id + "-slug-hint"));
        // Listens to change rather than input, so the slug reaches the session when the user
        // commits the field, not on each keystroke.
        __builder.AddAttribute<ChangeEventArgs>(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>((object)this, (Action<ChangeEventArgs>)((args) =>
        {
            // A null or non-string value is stored as an empty string, so SetSlug always receives
            // a string.
            Session.SetSlug(args.Value as string ?? string.Empty);
        }
        )));
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\r\n                ");
        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "id", (string?)(_id + "-slug-hint"));
        // The hint area shows one thing in order of precedence: an error message, then the
        // in-progress availability check, then the standing rule for slugs.
        string? text = SlugMessage;
        if (text != null)
        {
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "pe-error");
            __builder.AddContent(26, text);
            __builder.CloseElement();
        }
        else if (Session.SlugAvailability == ProfileSlugAvailability.Checking)
        {
            __builder.AddMarkupContent(27, "<div class=\"pe-hint\">Checking that the slug is free.</div>");
        }
        else
        {
            __builder.AddMarkupContent(28, "<div class=\"pe-hint\">Letters and digits only. Files and records refer to the profile by its slug.</div>");
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(29, "\r\n            ");
        __builder.OpenElement(30, "div");
        __builder.AddAttribute(31, "class", "pe-field");
        __builder.AddMarkupContent(32, "<span class=\"pe-lbl\">Name</span>\r\n                ");
        __builder.OpenComponent<ProfileLanguageFields>(33);
        // The name editor works on the draft's label dictionary in the session's languages, and
        // its Changed callback runs NotifyChanged so the session learns of edits.
        __builder.AddComponentParameter(34, "Values", (object)RuntimeHelpers.TypeCheck<global::System.Collections.Generic.Dictionary<string, string>>(Session.Draft.Label));
        __builder.AddComponentParameter(35, "Languages", (object)RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<string>>(Session.Languages));
        __builder.AddComponentParameter(36, "AriaLabel", (object)"Profile name");
        __builder.AddComponentParameter(37, "Disabled", (object)RuntimeHelpers.TypeCheck<bool>(Session.IsReadOnly));
        __builder.AddComponentParameter(38, "MissingPlaceholder", (object)"Missing {0} name");
        __builder.AddComponentParameter(39, "Changed", (object?)RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(EventCallback.Factory.Create((object)this, new Action(Session.NotifyChanged))));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\r\n            ");
        __builder.OpenElement(41, "div");
        __builder.AddAttribute(42, "class", "pe-hint");
        // Appends a period to the shape summary so it reads as a sentence.
        __builder.AddContent(43, ProfileShapes.Summary(Session.Draft));
        __builder.AddContent(44, ".");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(45, "\r\n\r\n        ");
        __builder.OpenElement(46, "div");
        __builder.AddAttribute(47, "class", "pe-section");
        __builder.AddMarkupContent(48, "<div class=\"pe-section-title\">Languages</div>\r\n            ");
        __builder.OpenComponent<LanguageListControl>(49);
        // The language list gets the draft's language list; its removal goes through
        // ConfirmRemoveLanguageAsync first, and a confirmed removal calls ForgetLanguage with the
        // removed language.
        __builder.AddComponentParameter(50, "SelectedLanguages", (object)RuntimeHelpers.TypeCheck<global::System.Collections.Generic.List<string>>(Session.Draft.Languages));
        __builder.AddComponentParameter(51, "ListLabel", (object)"");
        __builder.AddComponentParameter(52, "Disabled", (object)RuntimeHelpers.TypeCheck<bool>(Session.IsReadOnly));
        __builder.AddComponentParameter(53, "ConfirmRemoveAsync", (object)new global::System.Func<string, global::System.Threading.Tasks.Task<bool>>(ConfirmRemoveLanguageAsync));
        __builder.AddComponentParameter(54, "LanguageRemoved", (object?)RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(EventCallback.Factory.Create<string>((object)this, new Action<string>(Session.ForgetLanguage))));
        __builder.AddComponentParameter(55, "Changed", (object?)RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(EventCallback.Factory.Create((object)this, new Action(Session.NotifyChanged))));
        __builder.CloseComponent();
        __builder.AddMarkupContent(56, "\r\n            ");
        __builder.AddMarkupContent(57, "<div class=\"pe-hint\">\r\n                The first language is the primary language, in which every property needs a label; drag a language to the top to make it primary.\r\n                Each other language adds a box beside every label, topic, description, and note, and a label missing in it is flagged as an issue that does not block saving.\r\n            </div>");
        __builder.CloseElement();
        // Issues are hidden entirely in read-only mode, since nothing can be fixed or saved there.
        if (!Session.IsReadOnly)
        {
            __builder.OpenElement(58, "div");
            __builder.AddAttribute(59, "class", "pe-section");
            __builder.AddMarkupContent(60, "<div class=\"pe-section-title\">Issues</div>");
            // An empty issue list is reported as saveable.
            if (Session.Issues.Count == 0)
            {
                __builder.AddMarkupContent(61, "<div class=\"pe-hint\">No issues. The profile can be saved.</div>");
            }
            else
            {
                __builder.OpenElement(62, "ul");
                __builder.AddAttribute(63, "class", "pe-issue-list");
                using (IEnumerator<ProfileIssue> enumerator = Session.Issues.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        ProfileIssue issue = enumerator.Current;
                        __builder.OpenElement(64, "li");
                        __builder.OpenElement(65, "span");
                        // Blocking issues get the danger dot; any other severity gets the warning
                        // dot.
                        __builder.AddAttribute(66, "class", "pe-dot " + ((issue.Severity == ProfileIssueSeverity.Blocking) ? "pe-dot-danger" : "pe-dot-warning"));
                        __builder.CloseElement();
                        // Issues with no shape point at no property row, so they are shown as
                        // plain text rather than as a link.
                        if (issue.Shape == ProfileShape.None)
                        {
                            __builder.OpenElement(67, "span");
                            __builder.AddContent(68, issue.Message);
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(69, "button");
                            __builder.AddAttribute(70, "type", "button");
                            __builder.AddAttribute(71, "class", "pe-link");
                            // The issue variable is declared inside the loop body, so each
                            // button's handler captures its own issue and raises that one to the
                            // parent.
                            __builder.AddAttribute<MouseEventArgs>(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object)this, (Func<Task>)(() => OnSelectIssue.InvokeAsync(issue))));
                            // The link text reads as shape label, property name, then message,
                            // e.g. "Shape, row 2: message".
                            __builder.AddContent(73, ProfileShapes.Label(issue.Shape));
                            __builder.AddContent(74, ", ");
                            __builder.AddContent(75, PropertyName(issue));
                            __builder.AddContent(76, ": ");
                            __builder.AddContent(77, issue.Message);
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(78, "\r\n                    ");
                // Explains the two dot colours, matching the Blocking versus other severity choice
                // above.
                __builder.AddMarkupContent(79, "<div class=\"pe-hint\">Red issues must be fixed before saving. Amber issues leave the form incomplete but can be saved.</div>");
            }
            __builder.CloseElement();
        }
        // Closes the inner wrapper and then the outer section opened at the top.
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
