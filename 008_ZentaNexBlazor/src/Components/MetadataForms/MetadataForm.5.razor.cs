using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Components.Controls;
using ZentaNex.Blazor.Services;
using ZentaNex.Blazor.Utility;
using GeoJSON.Text.Feature;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.MetadataForms;

public partial class MetadataForm : ComponentBase, IDisposable
{
    /// <summary>
    /// Builds one form row for a metadata property: a label, an editor chosen by the runtime type
    /// of the property, an "editing" tag for colleagues, and a conflict panel when one is passed.
    /// The row's events all key on the property uri, so the uri must be unique within the form. An
    /// empty editors list shows no tag and no colour; a null conflict shows no panel.
    /// </summary>
    private RenderFragment PropertyRow(MetadataPropertyViewModel propertyModel, string uri, IReadOnlyList<LivePerson> editors, FieldConflict conflict) => builder =>
    {
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "data-row-anchor", uri);
        builder.AddAttribute(56, "class", FieldCssClasses(uri));
        builder.AddAttribute(57, "tabindex", "-1");
        // Focus handlers sit on the wrapper div rather than on each editor. Focusin and focusout
        // bubble from whatever control is inside, so every editor type reports focus the same way
        // without its own wiring.
        builder.AddAttribute(58, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, () => OnRowFocused(uri)));
        builder.AddAttribute(59, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, () => OnRowBlurred(uri)));
        // Oninput also bubbles up from the inner inputs, so any keystroke in the row reports an
        // edit for this uri. The event arguments are not used; only the uri matters.
        builder.AddAttribute(60, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnRowEdited(uri)));
        builder.AddAttribute(61, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnRowKeyDown(uri, e)));
        // The element reference is captured per uri so the row can later be found and focused by
        // its uri. The tabindex of -1 above lets the div take focus from script while keeping it
        // out of the tab order.
        builder.AddElementReferenceCapture(62, element => RegisterRow(uri, element));

        builder.OpenComponent<MetadataPropertyLabel>(63);
        builder.AddComponentParameter(64, "Model", propertyModel);
        builder.AddComponentParameter(65, "Remote", GetRemote(uri));
        builder.AddComponentParameter(66, "Save", GetSave(uri));
        builder.AddComponentParameter(67, "OnDismissRemote", EventCallback.Factory.Create(this, () => DismissRemote(uri)));
        builder.AddComponentParameter(68, "OnRetry", EventCallback.Factory.Create(this, () => StartManualSave()));
        builder.AddComponentParameter(69, "OnOpenDetails", EventCallback.Factory.Create(this, () => OpenDetails(uri)));
        builder.CloseComponent();

        builder.OpenElement(71, "div");
        // Only the first editor's colour tints the control, even when several people edit at once.
        // All of them are still named in the tag below.
        builder.AddAttribute(72, "class", "metaform-control " + (editors.Count > 0 ? "editing-by " + editors[0].ColorClass : string.Empty));
        if (editors.Count > 0)
        {
            builder.OpenElement(73, "span");
            builder.AddAttribute(74, "class", "metaform-editing-tag");
            builder.AddContent(75, LivePerson.Sentence(editors, "editing"));
            builder.CloseElement();
        }

        // File facts are checked before the type switch. A recorded fact therefore shows read-only
        // whatever its property type, and no editor is built for it.
        if (IsFileFact(propertyModel.Property))
        {
            var text = FileFactText(propertyModel.Property);

            // An empty fact text shows the "Not set" placeholder, so the row never renders a blank
            // box.
            if (text.Length > 0)
            {
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "metaform-readonly");
                builder.AddContent(78, text);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(79, "<div class=\"metaform-readonly-empty\">Not set</div>");
            }

            builder.AddMarkupContent(80, "<div class=\"metaform-readonly-note\">Recorded by the catalog and cannot be edited.</div>");
        }
        else
        {
            object property = propertyModel.Property;

            if (property is PropertyString propertyString)
            {
                // A column name taken from the data file is a plain string but must not be edited.
                // This check has to come before the picklist and text input branches, or the name
                // would get an editor.
                if (IsDataColumnName(propertyString))
                {
                    builder.OpenElement(81, "div");
                    builder.AddAttribute(82, "class", "metaform-readonly metaform-mono");
                    builder.AddContent(83, propertyString.Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(85, "<div class=\"metaform-readonly-note\">The name comes from the data file and cannot be edited here.</div>");
                }
                else if (propertyModel.PicklistValues.Count > 0)
                {
                    builder.OpenComponent<PicklistSelectControl>(86);
                    builder.AddComponentParameter(87, "Options", propertyModel.PicklistValues);
                    builder.AddComponentParameter(88, "Required", propertyModel.IsMandatory);
                    builder.AddComponentParameter(89, "Placeholder", "Not set");
                    builder.AddComponentParameter(90, "Value", propertyString.Value);
                    builder.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<string>(this, value => propertyString.Value = value));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<FluentTextInput>(92);
                    builder.AddComponentParameter(93, "ReadOnly", IsReadOnly);
                    builder.AddComponentParameter(94, "Placeholder", ReadOnlyPlaceholder);
                    builder.AddComponentParameter(95, "AutoComplete", "off");
                    builder.AddComponentParameter(96, "Appearance", TextInputAppearance.FilledDarker);
                    builder.AddComponentParameter(97, "Style", "width: 100%;");
                    builder.AddComponentParameter(98, "Required", propertyModel.IsMandatory);
                    builder.AddComponentParameter(99, "Value", propertyString.Value);
                    builder.AddComponentParameter(100, "ValueChanged", EventCallback.Factory.Create<string>(this, value => propertyString.Value = value));
                    builder.CloseComponent();
                }
            }
            else if (property is PropertyLangStringCollection mlProperty)
            {
                // One labeled textbox per configured file language.
                builder.OpenElement(101, "div");
                // The grid has two columns when more than one language is configured and one
                // column otherwise. For example, three languages lay out as two in the first row
                // and one in the second.
                builder.AddAttribute(102, "style", $"display: grid; grid-template-columns: repeat({(ConfiguredLanguages.Count > 1 ? 2 : 1)}, minmax(0, 1fr)); gap: 14px;");
                foreach (string language in ConfiguredLanguages)
                {
                    // A null Values collection or a missing language both give an empty string, so
                    // every configured language always gets its own box.
                    string text = mlProperty.Values?.GetTextForLanguage(language) ?? string.Empty;

                    builder.OpenElement(103, "div");
                    builder.OpenElement(104, "div");
                    builder.AddAttribute(105, "class", "metaform-langtag");
                    builder.AddAttribute(106, "style", "margin-bottom: 4px;");
                    builder.AddContent(107, $"({language})");
                    builder.CloseElement();

                    if (propertyModel.IsMultiline)
                    {
                        builder.OpenComponent<FluentTextArea>(110);
                        builder.AddComponentParameter(111, "ReadOnly", IsReadOnly);
                        builder.AddComponentParameter(112, "Placeholder", ReadOnlyPlaceholder);
                        builder.AddComponentParameter(113, "Height", "100px;");
                        builder.AddComponentParameter(114, "Appearance", TextAreaAppearance.FilledDarker);
                        builder.AddComponentParameter(115, "Style", "width: 100%;");
                        builder.AddComponentParameter(116, "Required", propertyModel.IsMandatory);
                        builder.AddComponentParameter(117, "Value", text);
                        // Edits are written back through SetLocalizedText with the language, so
                        // each box only changes its own language's text.
                        builder.AddComponentParameter(118, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetLocalizedText(mlProperty, language, value)));
                        builder.CloseComponent();

                        if (!IsReadOnly)
                        {
                            builder.OpenElement(119, "div");
                            builder.AddAttribute(120, "class", "metaform-charcount");
                            // The count is of the text at render time and picks the singular form
                            // only for exactly one. For example, 0 gives "0 characters" and 1
                            // gives "1 character".
                            builder.AddContent(121, $"{text.Length} {(text.Length == 1 ? "character" : "characters")}");
                            builder.CloseElement();
                        }
                    }
                    else
                    {
                        builder.OpenComponent<FluentTextInput>(124);
                        builder.AddComponentParameter(125, "ReadOnly", IsReadOnly);
                        builder.AddComponentParameter(126, "Placeholder", ReadOnlyPlaceholder);
                        builder.AddComponentParameter(127, "AutoComplete", "off");
                        builder.AddComponentParameter(128, "Appearance", TextInputAppearance.FilledDarker);
                        builder.AddComponentParameter(129, "Style", "width: 100%;");
                        builder.AddComponentParameter(130, "Required", propertyModel.IsMandatory);
                        builder.AddComponentParameter(131, "Value", text);
                        builder.AddComponentParameter(132, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetLocalizedText(mlProperty, language, value)));
                        builder.CloseComponent();
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (property is PropertyUrl uriProperty)
            {
                // Validity is worked out once per render. It drives both the icon colour and
                // whether the open-in-new-tab button appears, so an invalid url never gets a link.
                var valid = IsValidUrl(uriProperty.Value);

                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "metaform-url");
                builder.OpenElement(135, "span");
                builder.AddAttribute(136, "class", "metaform-url-icon " + (valid ? "valid" : ""));
                builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Link>>(137);
                builder.AddComponentParameter(138, "Value", new Icons.Regular.Size16.Link());
                builder.AddComponentParameter(139, "Color", Color.Info);
                builder.AddComponentParameter(140, "Style", valid ? "color: var(--status-success);" : "color: var(--neutral-foreground-hint);");
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenComponent<FluentTextInput>(142);
                builder.AddComponentParameter(143, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(144, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(145, "AutoComplete", "off");
                builder.AddComponentParameter(146, "Style", "flex: 1;");
                builder.AddComponentParameter(147, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(148, "Value", uriProperty.Value);
                builder.AddComponentParameter(149, "ValueChanged", EventCallback.Factory.Create<string>(this, value => uriProperty.Value = value));
                builder.CloseComponent();

                if (valid)
                {
                    builder.OpenComponent<FluentAnchorButton>(150);
                    builder.AddComponentParameter(151, "Href", uriProperty.Value);
                    builder.AddComponentParameter(152, "Target", LinkTarget.Blank);
                    builder.AddComponentParameter(153, "Appearance", ButtonAppearance.Subtle);
                    builder.AddComponentParameter(154, "Title", "Open in new tab");
                    // ChildContent is added with AddAttribute and an explicit RenderFragment cast
                    // so the icon becomes the button's content.
                    builder.AddAttribute(155, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<FluentIcon<Icons.Regular.Size16.Open>>(156);
                        content.AddComponentParameter(157, "Value", new Icons.Regular.Size16.Open());
                        content.CloseComponent();
                    }));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }
            else if (property is PropertyDateTimeOffset dateTimeProperty)
            {
                var offset = dateTimeProperty.Value;

                builder.OpenComponent<FluentDatePicker<DateTime?>>(158);
                builder.AddComponentParameter(159, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(160, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(161, "Style", "width: 100%;");
                builder.AddComponentParameter(162, "Required", propertyModel.IsMandatory);
                // Only the DateTime part of the offset goes to the picker, so the offset is not
                // shown. Writing back goes through SetDateTimeOffset, which receives a DateTime?
                // only.
                builder.AddComponentParameter(163, "Value", (DateTime?)offset?.DateTime);
                builder.AddComponentParameter(164, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => SetDateTimeOffset(dateTimeProperty, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyBool propertyBool)
            {
                builder.OpenComponent<BooleanSegmentedControl>(165);
                builder.AddComponentParameter(166, "Value", propertyBool.Value);
                builder.AddComponentParameter(167, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(168, "ValueChanged", EventCallback.Factory.Create<bool?>(this, value => propertyBool.Value = value));
                builder.CloseComponent();
            }
            else if (property is PropertyInt32 propertyInt32)
            {
                builder.OpenComponent<FluentNumberInput<int?>>(169);
                builder.AddComponentParameter(170, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(171, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(172, "Style", "width: 100%;");
                builder.AddComponentParameter(173, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(174, "Value", propertyInt32.Value);
                builder.AddComponentParameter(175, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => SetInt32(propertyInt32, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyInt64 propertyInt64)
            {
                builder.OpenComponent<FluentNumberInput<long?>>(176);
                builder.AddComponentParameter(177, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(178, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(179, "Style", "width: 100%;");
                builder.AddComponentParameter(180, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(181, "Value", propertyInt64.Value);
                builder.AddComponentParameter(182, "ValueChanged", EventCallback.Factory.Create<long?>(this, value => SetInt64(propertyInt64, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyIso8601 propertyIso8601)
            {
                builder.OpenComponent<Iso8601Control>(183);
                builder.AddComponentParameter(184, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(185, "Value", propertyIso8601.Value);
                builder.AddComponentParameter(186, "ValueChanged", EventCallback.Factory.Create<Iso8601TemporalExpression>(this, value => SetIso8601(propertyIso8601, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyEntityReference propertyEntityRef)
            {
                builder.OpenComponent<EntityReferencePicker>(187);
                builder.AddComponentParameter(188, "Multiple", false);
                builder.AddComponentParameter(189, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(190, "FieldLabel", propertyModel.Label);
                // The single-reference picker takes a list; SingleRefList wraps the one value so
                // the same picker serves single and multi cases.
                builder.AddComponentParameter(191, "SelectedReferences", SingleRefList(propertyEntityRef));
                builder.AddComponentParameter(192, "ReferenceShapeUris", propertyModel.ReferenceShapeUris);
                builder.AddComponentParameter(193, "Languages", ConfiguredLanguages);
                builder.AddComponentParameter(194, "ValueChanged", EventCallback.Factory.Create<List<EntityResponse>>(this, references => SetSingleReferences(propertyEntityRef, references)));
                builder.CloseComponent();
            }
            else if (property is PropertyEntityReferenceCollection propertyEntityRefCollection)
            {
                builder.OpenComponent<EntityReferencePicker>(195);
                builder.AddComponentParameter(196, "Multiple", true);
                builder.AddComponentParameter(197, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(198, "FieldLabel", propertyModel.Label);
                // A null collection is passed as a new empty list, so the picker never receives
                // null. That list is not stored back on the property.
                builder.AddComponentParameter(199, "SelectedReferences", propertyEntityRefCollection.Values ?? new List<EntityRef>());
                builder.AddComponentParameter(200, "ReferenceShapeUris", propertyModel.ReferenceShapeUris);
                builder.AddComponentParameter(201, "Languages", ConfiguredLanguages);
                // Each picked response can expand to several model references through SelectMany.
                // The whole collection is then replaced, not merged.
                builder.AddComponentParameter(202, "ValueChanged", EventCallback.Factory.Create<List<EntityResponse>>(this, references => propertyEntityRefCollection.Values = references.SelectMany(r => ConceptStore.ReferenceToModel(r)).ToList()));
                builder.CloseComponent();
            }
            else if (property is PropertyGeo geoProperty)
            {
                builder.OpenComponent<GeoControl>(203);
                builder.AddComponentParameter(204, "Multiple", false);
                builder.AddComponentParameter(205, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(206, "FieldLabel", propertyModel.Label);
                builder.AddComponentParameter(207, "Value", geoProperty.Value);
                builder.AddComponentParameter(208, "ValueChanged", EventCallback.Factory.Create<Feature>(this, feature => SetGeoFeature(geoProperty, feature)));
                builder.CloseComponent();
            }
            else if (property is PropertyGeoCollection geoCollectionProperty)
            {
                builder.OpenComponent<GeoControl>(209);
                builder.AddComponentParameter(210, "Multiple", true);
                builder.AddComponentParameter(211, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(212, "FieldLabel", propertyModel.Label);
                builder.AddComponentParameter(213, "Values", geoCollectionProperty.Values);
                builder.AddComponentParameter(214, "ValuesChanged", EventCallback.Factory.Create<List<Feature>>(this, features => SetGeoFeatures(geoCollectionProperty, features)));
                builder.CloseComponent();
            }
            else if (property is PropertyStringCollection stringColl)
            {
                builder.OpenComponent<CollectionEditor<string>>(215);
                builder.AddComponentParameter(216, "Items", stringColl.Values);
                // New string items start empty. The Guid collection below starts each new item
                // with a fresh Guid instead.
                builder.AddComponentParameter(217, "NewItem", new Func<string>(() => string.Empty));
                builder.AddComponentParameter(218, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(219, "ItemsChanged", EventCallback.Factory.Create<List<string>>(this, items => SetTextValues(stringColl, items)));
                builder.AddAttribute(220, "ItemTemplate", new RenderFragment<CollectionItemContext<string>>(StringItemTemplate));
                builder.CloseComponent();

                // A file-language repeated field defaults to the configured file
                // languages, so name the default and say what filling it actually means.
                if (DefaultsToFileLanguages(stringColl))
                {
                    builder.OpenElement(228, "div");
                    builder.AddAttribute(229, "class", "metaform-field-hint");
                    builder.AddContent(230, "Same as the file languages: ");
                    builder.AddContent(231, string.Join(", ", ConfiguredLanguages));
                    builder.AddContent(232, ". Set this only when the data language differs.");
                    builder.CloseElement();
                }
            }
            else if (property is PropertyUrlCollection urlColl)
            {
                builder.OpenComponent<CollectionEditor<string>>(233);
                builder.AddComponentParameter(234, "Items", urlColl.Values);
                builder.AddComponentParameter(235, "NewItem", new Func<string>(() => string.Empty));
                builder.AddComponentParameter(236, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(237, "ItemsChanged", EventCallback.Factory.Create<List<string>>(this, items => SetTextValues(urlColl, items)));
                builder.AddAttribute(238, "ItemTemplate", new RenderFragment<CollectionItemContext<string>>(UrlItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyInt32Collection int32Coll)
            {
                builder.OpenComponent<CollectionEditor<int>>(263);
                builder.AddComponentParameter(264, "Items", int32Coll.Values);
                builder.AddComponentParameter(265, "NewItem", new Func<int>(() => 0));
                builder.AddComponentParameter(266, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(267, "ItemsChanged", EventCallback.Factory.Create<List<int>>(this, items => SetInt32Values(int32Coll, items)));
                builder.AddAttribute(268, "ItemTemplate", new RenderFragment<CollectionItemContext<int>>(Int32ItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyInt64Collection int64Coll)
            {
                builder.OpenComponent<CollectionEditor<long>>(275);
                builder.AddComponentParameter(276, "Items", int64Coll.Values);
                builder.AddComponentParameter(277, "NewItem", new Func<long>(() => 0L));
                builder.AddComponentParameter(278, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(279, "ItemsChanged", EventCallback.Factory.Create<List<long>>(this, items => SetInt64Values(int64Coll, items)));
                builder.AddAttribute(280, "ItemTemplate", new RenderFragment<CollectionItemContext<long>>(Int64ItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyDoubleCollection doubleColl)
            {
                builder.OpenComponent<CollectionEditor<double>>(287);
                builder.AddComponentParameter(288, "Items", doubleColl.Values);
                builder.AddComponentParameter(289, "NewItem", new Func<double>(() => 0d));
                builder.AddComponentParameter(290, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(291, "ItemsChanged", EventCallback.Factory.Create<List<double>>(this, items => SetDoubleValues(doubleColl, items)));
                builder.AddAttribute(292, "ItemTemplate", new RenderFragment<CollectionItemContext<double>>(DoubleItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyBoolCollection boolColl)
            {
                builder.OpenComponent<CollectionEditor<bool>>(299);
                builder.AddComponentParameter(300, "Items", boolColl.Values);
                builder.AddComponentParameter(301, "NewItem", new Func<bool>(() => false));
                builder.AddComponentParameter(302, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(303, "ItemsChanged", EventCallback.Factory.Create<List<bool>>(this, items => SetBoolValues(boolColl, items)));
                builder.AddAttribute(304, "ItemTemplate", new RenderFragment<CollectionItemContext<bool>>(BoolItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyGuidCollection guidColl)
            {
                builder.OpenComponent<CollectionEditor<Guid>>(308);
                builder.AddComponentParameter(309, "Items", guidColl.Values);
                builder.AddComponentParameter(310, "NewItem", new Func<Guid>(() => Guid.NewGuid()));
                builder.AddComponentParameter(311, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(312, "ItemsChanged", EventCallback.Factory.Create<List<Guid>>(this, items => SetGuidValues(guidColl, items)));
                builder.AddAttribute(313, "ItemTemplate", new RenderFragment<CollectionItemContext<Guid>>(GuidItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyIso8601Collection isoColl)
            {
                builder.OpenComponent<CollectionEditor<Iso8601TemporalExpression>>(321);
                builder.AddComponentParameter(322, "Items", isoColl.Values);
                builder.AddComponentParameter(323, "NewItem", new Func<Iso8601TemporalExpression>(() => new Iso8601TemporalExpression()));
                builder.AddComponentParameter(324, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(325, "ItemsChanged", EventCallback.Factory.Create<List<Iso8601TemporalExpression>>(this, items => SetIso8601Values(isoColl, items)));
                builder.AddAttribute(326, "ItemTemplate", new RenderFragment<CollectionItemContext<Iso8601TemporalExpression>>(Iso8601ItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyLangString langStr)
            {
                // The language tag is drawn only when the literal carries a language; an empty or
                // null language shows no tag.
                if (!string.IsNullOrEmpty(langStr.Language))
                {
                    builder.OpenElement(330, "div");
                    builder.AddAttribute(331, "class", "metaform-langtag");
                    builder.AddAttribute(332, "style", "margin-bottom: 4px;");
                    builder.AddContent(333, $"({langStr.Language})");
                    builder.CloseElement();
                }

                builder.OpenComponent<FluentTextInput>(336);
                builder.AddComponentParameter(337, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(338, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(339, "AutoComplete", "off");
                builder.AddComponentParameter(340, "Style", "width: 100%;");
                builder.AddComponentParameter(341, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(342, "Value", langStr.Value);
                builder.AddComponentParameter(343, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetLocalizedText(langStr, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyDouble propertyDouble)
            {
                builder.OpenComponent<FluentNumberInput<double?>>(344);
                builder.AddComponentParameter(345, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(346, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(347, "Style", "width: 100%;");
                builder.AddComponentParameter(348, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(349, "Value", propertyDouble.Value);
                builder.AddComponentParameter(350, "ValueChanged", EventCallback.Factory.Create<double?>(this, value => SetDouble(propertyDouble, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyGuid guidProperty)
            {
                builder.OpenElement(351, "div");
                builder.AddAttribute(352, "class", "metaform-url");
                builder.OpenComponent<FluentTextInput>(353);
                builder.AddComponentParameter(354, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(355, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(356, "AutoComplete", "off");
                builder.AddComponentParameter(357, "Style", "flex: 1; font-family: var(--font-monospace, monospace);");
                builder.AddComponentParameter(358, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(359, "Value", guidProperty.Value?.ToString());
                // Text that does not parse as a Guid, including null, clears the value to null.
                // The bad text is not kept anywhere.
                builder.AddComponentParameter(360, "ValueChanged", EventCallback.Factory.Create<string>(this, value => guidProperty.Value = value != null && Guid.TryParse(value, out var guid) ? guid : (Guid?)null));
                builder.CloseComponent();

                // The generate button is hidden in read-only mode because it writes to the value
                // directly, bypassing the ReadOnly flag on the input.
                if (!IsReadOnly)
                {
                    builder.OpenComponent<FluentButton>(361);
                    builder.AddComponentParameter(362, "Appearance", ButtonAppearance.Subtle);
                    builder.AddComponentParameter(363, "Title", "Generate a new GUID");
                    builder.AddComponentParameter(364, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => guidProperty.Value = Guid.NewGuid()));
                    builder.AddAttribute(365, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<FluentIcon<Icons.Regular.Size16.ArrowRepeatAll>>(366);
                        content.AddComponentParameter(367, "Value", new Icons.Regular.Size16.ArrowRepeatAll());
                        content.CloseComponent();
                    }));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }
            else if (property is PropertyDataType dataTypeProp)
            {
                builder.OpenComponent<EnumSelectControl<DataType>>(367);
                // A null data type is shown as the enum's default member, so "unset" and the
                // default look the same in the select. Changes still go through SetDataType as a
                // nullable value.
                builder.AddComponentParameter(368, "Value", dataTypeProp.Value ?? default(DataType));
                builder.AddComponentParameter(369, "ValueChanged", EventCallback.Factory.Create<DataType?>(this, value => SetDataType(dataTypeProp, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyLevelOfMeasurement lomProp)
            {
                var defLevel = LevelOfMeasurementOptions;
                // With no level-of-measurement options, the field is read-only text. A null value
                // then reads "Derived from the data".
                if (defLevel != null && defLevel.Count > 0)
                {
                    builder.OpenComponent<EnumSelectControl<LevelOfMeasurement>>(370);
                    builder.AddComponentParameter(371, "Options", defLevel);
                    builder.AddComponentParameter(372, "NoneText", "Not set");
                    builder.AddComponentParameter(373, "Value", lomProp.Value);
                    builder.AddComponentParameter(374, "ValueChanged", EventCallback.Factory.Create<LevelOfMeasurement?>(this, value => SetLevelOfMeasurement(lomProp, value)));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(375, "div");
                    builder.AddAttribute(376, "class", "metaform-readonly");
                    builder.AddContent(377, lomProp.Value?.ToString() ?? "Derived from the data");
                    builder.CloseElement();
                }
            }
            else if (property is PropertyVariableRole roleProp)
            {
                builder.OpenComponent<EnumSelectControl<VariableRole>>(378);
                builder.AddComponentParameter(379, "NoneText", "Not set");
                builder.AddComponentParameter(380, "Value", roleProp.Value);
                builder.AddComponentParameter(381, "ValueChanged", EventCallback.Factory.Create<VariableRole?>(this, value => roleProp.Value = value));
                builder.CloseComponent();
            }
            else if (property is PropertyGeographicRole geoRoleProp)
            {
                builder.OpenComponent<EnumSelectControl<GeographicRole>>(382);
                // A null geographic role is labelled "Not geographic" rather than "Not set". Here
                // no choice means a positive statement about the field.
                builder.AddComponentParameter(383, "NoneText", "Not geographic");
                builder.AddComponentParameter(384, "Value", geoRoleProp.Value);
                builder.AddComponentParameter(385, "ValueChanged", EventCallback.Factory.Create<GeographicRole?>(this, value => SetGeographicRole(geoRoleProp, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyChecksum checksumProp)
            {
                var checksum = checksumProp.Value;
                if (checksum != null)
                {
                    builder.OpenElement(386, "div");
                    builder.AddAttribute(387, "class", "metaform-readonly metaform-mono");
                    builder.AddContent(388, $"{checksum.Algorithm} {checksum.Value}");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(391, "<div class=\"metaform-readonly-empty\">Not set</div>");
                }
            }
            else if (property is PropertyChecksumCollection checksumColl)
            {
                // The pattern match covers both null and empty collections, which share the "Not
                // set" placeholder.
                if (checksumColl.Values is { Count: > 0 } checksums)
                {
                    builder.OpenElement(392, "div");
                    builder.AddAttribute(393, "class", "metaform-readonly-list");
                    foreach (var checksum in checksums)
                    {
                        builder.OpenElement(394, "div");
                        builder.AddAttribute(395, "class", "metaform-readonly metaform-mono");
                        builder.AddContent(396, $"{checksum.Algorithm} {checksum.Value}");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(399, "<div class=\"metaform-readonly-empty\">Not set</div>");
                }
            }
            else if (property is PropertyInlineEntity inlineProp)
            {
                builder.OpenComponent<InlineEntityEditor>(400);
                // EnsureInline supplies the entity to edit. The Changed callback has no payload
                // and writes back inlineProp.Value, relying on the editor having changed that same
                // instance.
                builder.AddComponentParameter(401, "Entity", EnsureInline(inlineProp));
                builder.AddComponentParameter(402, "ConfiguredLanguages", ConfiguredLanguages);
                builder.AddComponentParameter(403, "Changed", EventCallback.Factory.Create(this, () => SetInlineEntity(inlineProp, inlineProp.Value)));
                builder.CloseComponent();
            }
            else if (property is PropertyInlineEntityCollection valueLabelItems && valueLabelItems.Uri == "https://datadocumentation.org/ns/datadoc#values")
            {
                builder.OpenComponent<ValueLabelItemsEditor>(404);
                builder.AddComponentParameter(405, "Entity", Entity);
                builder.AddComponentParameter(406, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(407, "Property", valueLabelItems);
                builder.AddComponentParameter(408, "ConfiguredLanguages", ConfiguredLanguages);
                builder.AddComponentParameter(409, "Changed", EventCallback.Factory.Create(this, () => SetInlineEntities(valueLabelItems, valueLabelItems.Values)));
                builder.CloseComponent();
            }
            else if (property is PropertyInlineEntityCollection inlineColl)
            {
                builder.OpenComponent<CollectionEditor<InlineEntity>>(410);
                builder.AddComponentParameter(411, "Items", inlineColl.Values);
                builder.AddComponentParameter(412, "NewItem", new Func<InlineEntity>(() => DefaultInlineItem(inlineColl)));
                builder.AddComponentParameter(413, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(414, "ItemsChanged", EventCallback.Factory.Create<List<InlineEntity>>(this, items => SetInlineEntities(inlineColl, items)));
                builder.AddAttribute(415, "ItemTemplate", new RenderFragment<CollectionItemContext<InlineEntity>>(context => InlineItemTemplate(inlineColl, context)));
                builder.CloseComponent();
            }
            else if (property is PropertyConcept conceptProp)
            {
                builder.OpenComponent<ConceptPicker>(420);
                builder.AddComponentParameter(421, "Multiple", false);
                builder.AddComponentParameter(422, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(423, "FieldLabel", propertyModel.Label);
                // A null or empty concept is sent as an empty list, so the picker shows no
                // selection rather than a blank entry.
                builder.AddComponentParameter(424, "Values", conceptProp.Value == null || conceptProp.Value.IsEmpty ? new List<ConceptValue>() : new List<ConceptValue> { conceptProp.Value });
                builder.AddComponentParameter(425, "SchemeUris", propertyModel.ConceptSchemeUris);
                builder.AddComponentParameter(426, "AllowFreeText", propertyModel.AllowsFreeText);
                builder.AddComponentParameter(427, "Languages", ConfiguredLanguages);
                builder.AddComponentParameter(428, "ValuesChanged", EventCallback.Factory.Create<List<ConceptValue>>(this, values => SetConcept(conceptProp, values)));
                builder.CloseComponent();
            }
            else if (property is PropertyConceptCollection conceptColl)
            {
                builder.OpenComponent<ConceptPicker>(429);
                builder.AddComponentParameter(430, "Multiple", true);
                builder.AddComponentParameter(431, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(432, "FieldLabel", propertyModel.Label);
                builder.AddComponentParameter(433, "Values", conceptColl.Values ?? new List<ConceptValue>());
                builder.AddComponentParameter(434, "SchemeUris", propertyModel.ConceptSchemeUris);
                builder.AddComponentParameter(435, "AllowFreeText", propertyModel.AllowsFreeText);
                builder.AddComponentParameter(436, "Languages", ConfiguredLanguages);
                builder.AddComponentParameter(437, "ValuesChanged", EventCallback.Factory.Create<List<ConceptValue>>(this, values => SetConcepts(conceptColl, values)));
                builder.CloseComponent();
            }
            else
            {
                // This fallback prints the property's type name for any type not handled above. An
                // unknown type stays visible instead of silently rendering nothing, and a null
                // property shows "()".
                builder.OpenComponent<FluentText>(438);
                builder.AddAttribute(439, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(440, $"({propertyModel.Property?.GetType().Name})");
                }));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();

        if (conflict != null)
        {
            builder.OpenElement(443, "div");
            // A conflict with no person adds no colour class. The avatar is likewise skipped
            // below.
            builder.AddAttribute(444, "class", "metaform-conflict " + conflict.Person?.ColorClass);
            builder.AddAttribute(445, "role", "alert");

            builder.OpenElement(446, "div");
            builder.AddAttribute(447, "class", "metaform-conflict-head");
            if (conflict.Person is { } theirPerson)
            {
                builder.OpenComponent<PersonAvatar>(448);
                builder.AddComponentParameter(449, "Person", theirPerson);
                builder.CloseComponent();
            }
            builder.OpenElement(450, "span");
            builder.AddContent(451, conflict.Sentence);
            builder.CloseElement();
            builder.CloseElement();

            if (conflict.Property is { } theirs)
            {
                // The incoming value is summarised as text. An empty summary shows "Empty" with an
                // "empty" class, so an incoming clear is not mistaken for a missing panel.
                var theirText = MetadataValueSummary.Text(theirs.Value);

                builder.OpenElement(452, "div");
                builder.AddAttribute(453, "class", "metaform-conflict-theirs");
                builder.OpenElement(454, "div");
                builder.AddAttribute(455, "class", "metaform-conflict-caption");
                builder.AddContent(456, conflict.TheirsCaption);
                builder.CloseElement();
                builder.OpenElement(458, "div");
                builder.AddAttribute(459, "class", "metaform-conflict-value " + (theirText.Length == 0 ? "empty" : string.Empty));
                builder.AddContent(460, theirText.Length == 0 ? "Empty" : theirText);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(461, "<div class=\"metaform-conflict-note\">Your text stays in the field until you choose.</div>");

            builder.OpenElement(462, "div");
            builder.AddAttribute(463, "class", "metaform-conflict-actions");

            builder.OpenComponent<FluentButton>(464);
            builder.AddComponentParameter(465, "Appearance", ButtonAppearance.Default);
            // "Keep mine" starts a manual save of the local text, the same action as Retry on the
            // label. Neither button clears the conflict itself.
            builder.AddComponentParameter(466, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartManualSave()));
            builder.AddAttribute(467, "ChildContent", (RenderFragment)(content => content.AddContent(468, "Keep mine and save")));
            builder.CloseComponent();

            builder.OpenComponent<FluentButton>(470);
            builder.AddComponentParameter(471, "Appearance", ButtonAppearance.Default);
            builder.AddComponentParameter(472, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptIncoming()));
            builder.AddAttribute(473, "ChildContent", (RenderFragment)(content => content.AddContent(474, "Use theirs")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        // This closes the row div opened at the top. The conflict panel sits inside the row, so it
        // shares the row's focus and input handlers.
        builder.CloseElement();
    };
}
