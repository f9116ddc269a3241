/*
 * Builds the contents of a side drawer for one metadata field, using the FieldDetailsModel in
 * Content. The drawer has three parts: a header with the field's label, kind badges and URI; a
 * current-value block; and one card for each profile detail in the field's Info. The kind is
 * chosen by matching the property's runtime type. The field counts as repeatable when that type's
 * name ends in "Collection". Content must be set before rendering, because every part reads
 * through Content.Model. Two helpers draw the badges and the profile rows, and each uses a fixed
 * block of sequence numbers. Callers space their sequence arguments so that these blocks never
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.MetadataForms;

/// <summary>
/// A side drawer describing one metadata field: what kind of value it holds, its URI, its current
/// value, and how each profile that declares it treats it — whether it is active, whether it makes
/// the field required or recommended, and the label, topic, and description it gives.
/// </summary>
public class FieldDetailsPanel : ComponentBase
{
    /// <summary>Gets or sets the drawer's content.</summary>
    [Parameter] public FieldDetailsModel Content { get; set; }

    /// <summary>What the panel shows about one field.</summary>
    public class FieldDetailsModel
    {
        /// <summary>Gets the field's live view model, for its current value.</summary>
        public required MetadataPropertyViewModel Model { get; init; }

        /// <summary>Gets the file's own languages, applied when the language field is empty.</summary>
        public List<string> Languages { get; init; } = new List<string>();
    }

    /// <summary>
    /// This is shorthand for Content.Model, so it throws if Content is null.
    /// </summary>
    private MetadataPropertyViewModel Model => Content.Model;

    /// <summary>
    /// The count feeds the "Declared in N profile(s)" heading. It is the same list that the card
    /// loop walks.
    /// </summary>
    private int ProfileCount => Content.Model.Info.ProfileDetails.Count;

    /// <summary>A person-readable name for what kind of value a field holds.</summary>
    private static string TypeLabel(MetapropertyBase p) => p switch
    {
        PropertyString or PropertyStringCollection => "Text",
        PropertyLangString or PropertyLangStringCollection => "Language-tagged text",
        PropertyUrl or PropertyUrlCollection => "URL",
        PropertyDateTimeOffset => "Date & time",
        PropertyIso8601 or PropertyIso8601Collection => "Date",
        PropertyBool or PropertyBoolCollection => "Yes / No",
        PropertyInt32 or PropertyInt32Collection
            or PropertyInt64 or PropertyInt64Collection
            or PropertyDouble or PropertyDoubleCollection => "Number",
        PropertyGuid or PropertyGuidCollection => "Identifier (GUID)",
        PropertyEntityReference or PropertyEntityReferenceCollection => "Entity reference",
        PropertyConcept or PropertyConceptCollection => "Vocabulary term",
        PropertyGeo or PropertyGeoCollection => "Geography",
        PropertyDataType => "Data type",
        PropertyLevelOfMeasurement => "Level of measurement",
        PropertyVariableRole => "Variable role",
        PropertyGeographicRole => "Geographic role",
        PropertyChecksum or PropertyChecksumCollection => "Checksum",
        PropertySummaryStatistics or PropertySummaryStatisticsCollection => "Summary statistics",
        _ => p.GetType().Name,
    };

    /// <summary>Whether a field can hold more than one value.</summary>
    private static bool IsRepeatable(MetapropertyBase p) => p.GetType().Name.EndsWith("Collection", StringComparison.Ordinal);

    /// <summary>
    /// A null, empty or whitespace result counts as "not set" when the drawer renders.
    /// </summary>
    private string CurrentValueText() => MetadataValueSummary.Text(Model.Property, true);

    /// <summary>
    /// This is true only for the Dublin Core language term while it holds no value. In that case
    /// the drawer says that the file's own languages apply.
    /// </summary>
    private bool DefaultsToFileLanguages
        => Model.Property.Uri == "http://purl.org/dc/terms/language" && Model.Property.IsEmpty;

    /// <summary>A profile-defined spelling in English, else the first one on offer.</summary>
    private static string FirstValue(Dictionary<string, string> values)
    {
        // A null or empty dictionary gives an empty string. The Description row is then hidden,
        // while the Label and Topic rows still render with an empty value.
        if (values is null || values.Count == 0) return string.Empty;
        // The "en" entry wins when present. Otherwise the first value in the dictionary's
        // enumeration order is used; for example, {"de": "Titel", "fr": "Titre"} returns whichever
        // entry enumerates first, not a chosen fallback language.
        return values.TryGetValue("en", out var en) ? en : values.Values.First();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This outer container wraps all three sections and is closed at the very end of the
        // method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metaform-drawer");

        // Header: name, kind badges, and URI.
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "metaform-drawer-badges");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "metaform-drawer-name");
        builder.AddContent(7, Model.Label);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n            ");
        // AddBadge takes four sequence numbers. The type badge therefore uses 9–12, Mandatory uses
        // 13–16 and Repeatable uses 17–20, which leaves 21 as the next free number.
        AddBadge(builder, 9, TypeLabel(Model.Property));
        // This is the field-level flag from the view model. The per-profile Required, Recommended
        // and Optional markers come later on each card.
        if (Model.IsMandatory)
        {
            AddBadge(builder, 13, "Mandatory");
        }
        if (IsRepeatable(Model.Property))
        {
            AddBadge(builder, 17, "Repeatable");
        }
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n        ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "metaform-drawer-row");
        builder.AddAttribute(24, "style", "margin-top: 13px;");
        builder.AddMarkupContent(25, "<div class=\"metaform-drawer-microlabel\">URI</div>\r\n            ");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "metaform-drawer-value metaform-mono");
        builder.AddContent(28, Model.Property.Uri);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Current value, or what applies when it is empty.
        builder.AddMarkupContent(29, "\r\n\r\n    ");
        builder.OpenElement(30, "div");
        builder.AddMarkupContent(31, "<div class=\"metaform-drawer-microlabel\">Current value</div>");
        string currentValue = CurrentValueText();
        // A summary that is only whitespace is treated the same as an empty one.
        if (string.IsNullOrWhiteSpace(currentValue))
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "metaform-drawer-value");
            builder.AddAttribute(34, "style", "font-style: italic; color: var(--neutral-foreground-hint);");
            // With Languages ["en", "de"] the message reads "Not set. The file languages apply:
            // en, de". An empty list leaves nothing after the colon.
            builder.AddContent(35, DefaultsToFileLanguages
                ? "Not set. The file languages apply: " + string.Join(", ", Content.Languages)
                : "Not set");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "metaform-drawer-value");
            builder.AddContent(38, currentValue);
            builder.CloseElement();
        }
        builder.CloseElement();

        // One card per profile declaring the field.
        builder.AddMarkupContent(39, "\r\n\r\n    ");
        builder.OpenElement(40, "div");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "metaform-drawer-microlabel");
        builder.AddMarkupContent(43, "\r\n            Declared in ");
        // The count and the suffix give "Declared in 1 profile" for one profile and "Declared in 0
        // profiles" or "Declared in 3 profiles" otherwise.
        builder.AddContent(44, ProfileCount);
        builder.AddContent(45, " profile");
        builder.AddContent(46, ProfileCount == 1 ? "" : "s");
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n        ");
        builder.AddMarkupContent(48, "<div class=\"metaform-drawer-note\">\r\n            The form follows the first active profile listed below; only active profiles make a\r\n            field required or recommended. Differing labels, descriptions, and topics from other\r\n            profiles are listed for reference.\r\n        </div>\r\n        ");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "metaform-profile-list");
        builder.AddAttribute(51, "style", "margin-top: 10px;");
        // Cards follow the order of ProfileDetails, which matters because the note above describes
        // the first active profile as the one the form follows.
        foreach (MetapropertyProfileInfo profile in Content.Model.Info.ProfileDetails)
        {
            // Every card reuses the same sequence numbers, starting at 52. No key is set, so cards
            // are matched by position between renders.
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "metaform-profile-card");

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "metaform-profile-head");
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "metaform-profile-name");
            builder.AddContent(58, profile.ProfileTitle);
            builder.CloseElement();
            // Each profile gets exactly one of the Active or Inactive badges, which use 59–62 and
            // 63–66 respectively.
            if (profile.ActiveProfile)
            {
                AddBadge(builder, 59, "Active");
            }
            else
            {
                AddBadge(builder, 63, "Inactive");
            }
            builder.AddMarkupContent(67, "<span class=\"metaform-profile-spacer\"></span>");
            // Mandatory is checked before Recommended, so a profile that sets both shows only
            // Required. A profile that sets neither shows plain "Optional" text instead of a
            // badge.
            if (profile.Mandatory)
            {
                AddBadge(builder, 68, "Required");
            }
            else if (profile.Recommended)
            {
                AddBadge(builder, 72, "Recommended");
            }
            else
            {
                builder.AddMarkupContent(76, "<span style=\"font-size: 11.5px; color: var(--neutral-foreground-hint);\">Optional</span>");
            }
            builder.CloseElement();

            // The Field URI row appears only when the profile supplies a non-blank Uri. Like every
            // row, it uses six sequence numbers, here 77–82.
            if (!string.IsNullOrWhiteSpace(profile.Uri))
            {
                AddProfileRow(builder, 77, "Field URI", profile.Uri, "metaform-drawer-value metaform-mono");
            }
            // The Label row (83–88) and the Topic row (90–95) are always rendered, even when
            // FirstValue returns an empty string.
            AddProfileRow(builder, 83, "Label", FirstValue(profile.Label), "metaform-drawer-value");
            AddProfileRow(builder, 90, "Topic", FirstValue(profile.Topic), "metaform-drawer-value");
            // Unlike Label and Topic, the Description row (96–101) is left out when it is blank.
            string description = FirstValue(profile.Description);
            if (!string.IsNullOrWhiteSpace(description))
            {
                AddProfileRow(builder, 96, "Description", description, "metaform-drawer-value");
            }

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Adds a badge showing <paramref name="text"/>; uses four sequence numbers.</summary>
    private static void AddBadge(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenComponent<FluentBadge>(sequence);
        // Every badge uses the Filled appearance.
        builder.AddComponentParameter(sequence + 1, "Appearance", (BadgeAppearance?)BadgeAppearance.Filled);
        // The child fragment writes the text with its own builder, and the lambda captures text
        // and sequence for that call.
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 3, text)));
        builder.CloseComponent();
    }

    /// <summary>Adds a labelled row to a profile card; uses six sequence numbers.</summary>
    private static void AddProfileRow(RenderTreeBuilder builder, int sequence, string label, string value, string valueClass)
    {
        // Each row pairs a small caption with a value element whose CSS class the caller chooses.
        // The monospace class is used only for URIs.
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "metaform-profile-row");
        builder.AddMarkupContent(sequence + 2, "<div class=\"metaform-drawer-microlabel\">" + label + "</div>");
        builder.OpenElement(sequence + 3, "div");
        builder.AddAttribute(sequence + 4, "class", valueClass);
        builder.AddContent(sequence + 5, value);
        builder.CloseElement();
        builder.CloseElement();
    }
}
