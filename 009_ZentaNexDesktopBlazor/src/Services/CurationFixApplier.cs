/*
 * Turns a curation finding's fix into edits on the open data file. Apply checks that a file is
 * open, then dispatches on the fix's runtime type to a handler. Each handler finds the target
 * column, value label set or value label item, checks that the text the check captured still
 * matches where it applies, and runs the change through the edit service. A successful handler
 * returns an Applied result, a short summary for the user and a CurationUndoChange whose closures
 * can test, read and restore the changed value. Those undo closures capture the document
 * generation at fix time and report themselves inapplicable once it moves or the property or item
 * is detached. Lookups try the local entity store or the value label index first and fall back to
 * the data frame context's lists.
 */
using System.Text.Json;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.CurationChecks.Compute;
using Renbetra.Data.CommandContracts.Curation;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>Applies a curation fix to the open document as an ordinary edit.</summary>
/// <remarks>Changes go through <see cref="EditService.Execute"/>, so each fix is an
/// edit of the open document. A mismatch between the stored text and the fix’s
/// captured text is reported as stale and changes nothing, because overwriting a newer
/// manual edit would be worse than asking the user to run the check again.</remarks>
public sealed class CurationFixApplier(
    DataFileService dataFileService,
    IEditMetadataPropertyService edits,
    EditService editService)
{
    /// <summary>
    /// Property URIs the handlers search for and create. Entity-level lookups for label,
    /// description, name and variable role also accept equivalent URIs from the metadata context.
    /// Notation, and labels on value label items, are matched by exact URI.
    /// </summary>
    private static readonly string LabelUri = "https://datadocumentation.org/ns/datadoc#label";
    private static readonly string DescriptionUri = "https://datadocumentation.org/ns/datadoc#description";
    private static readonly string NameUri = "https://datadocumentation.org/ns/datadoc#name";
    private static readonly string NotationUri = "https://datadocumentation.org/ns/datadoc#notation";
    private static readonly string VariableRoleUri = "https://datadocumentation.org/ns/datadoc#variableRole";

    /// <summary>Applies <paramref name="fix"/> and reports the outcome.</summary>
    /// <remarks><paramref name="userInput"/> carries the label the user typed, or the
    /// corrected spelling for a spelling fix. It is ignored for fixes that need none.</remarks>
    public CurationFixApplication Apply(CurationFinding finding, CurationFix fix, string userInput)
    {
        // Every handler reads the data frame context, and several dereference it with the
        // null-forgiving operator, so this guard must stay ahead of the dispatch.
        if (dataFileService.DataFrameContext is null)
        {
            return Failed(CurationFixOutcome.TargetNotFound, "No file is open.");
        }

        // An unmatched fix type reaches the discard arm and becomes an InvalidInput result naming
        // the runtime type, rather than an exception.
        return fix switch
        {
            SetVariableLabelFix fixSetLabel => ApplySetVariableLabel(fixSetLabel, userInput),
            AddValueLabelFix fixAddLabel => ApplyAddValueLabel(fixAddLabel, userInput),
            ReplaceFieldTextFix fixReplace => ApplyFieldTextReplacement(finding, fixReplace.Field, fixReplace.OldText, fixReplace.NewText),
            ReplaceWordFix fixReplaceWord => ApplyReplaceWord(finding, fixReplaceWord, userInput),
            MarkIdentifierVariableFix fixIdentifier => ApplyMarkIdentifier(fixIdentifier),
            MarkValueAsMissingFix fixMissing => ApplyMarkValueAsMissing(fixMissing, userInput),
            _ => Failed(CurationFixOutcome.InvalidInput, "Unsupported fix type " + fix.GetType().Name + ".")
        };
    }

    /// <summary>
    /// Failure results carry an empty summary and no undo change, so a caller has nothing to add to
    /// undo history.
    /// </summary>
    private static CurationFixApplication Failed(CurationFixOutcome outcome, string message)
    {
        return new CurationFixApplication(new CurationFixResult(outcome, message), string.Empty, null);
    }

    private CurationFixApplication ApplySetVariableLabel(SetVariableLabelFix fix, string userInput)
    {
        // FindColumn returns null both for a null id and for a column removed since the check ran,
        // so both cases surface as TargetNotFound.
        EntityResponse? column = FindColumn(fix.ColumnId);
        if (column is null)
        {
            return Failed(CurationFixOutcome.TargetNotFound, "The variable no longer exists.");
        }

        // A proposed label from the check takes precedence, and typed input is used only when the
        // fix proposes none. Whitespace-only text trims to empty and is rejected below, so input
        // of "  " gives InvalidInput.
        string? label = (fix.ProposedLabel ?? userInput)?.Trim();
        if (string.IsNullOrEmpty(label))
        {
            return Failed(CurationFixOutcome.InvalidInput, "Enter a label first.");
        }

        // When the column has no label property yet, this helper adds one through its own edit
        // command before the value edit below, so the fix runs as two edits.
        PropertyLangStringCollection property = GetOrCreateLangStringProperty(column, LabelUri);
        // Captured before the edit. Null means the language had no label, and the undo change
        // restores that state by removing the language.
        string? before = property.Values?.GetValueOrDefault(fix.Language);

        // The edit receives a copied dictionary with one language set. For example, {en: Age} with
        // language de and label Alter becomes {en: Age, de: Alter}, and the other languages stay
        // intact.
        editService.Execute(edits.EditPropertyLangStringCollection(column, property,
            WithLanguage(property, fix.Language, label)));

        string name = column.GetName(dataFileService.MetadataContext);
        // Passing the same property instance lets the undo closures check that this exact property
        // is still attached to the column.
        CurationUndoChange undo = LanguageUndo(column, property, fix.Language, before, label);
        return new CurationFixApplication(new CurationFixResult(CurationFixOutcome.Applied, null), $"Labeled {name} \"{label}\"", undo);
    }

    private CurationFixApplication ApplyAddValueLabel(AddValueLabelFix fix, string userInput)
    {
        EntityResponse? set = FindValueLabelSet(fix.ValueLabelSetId);
        if (set is null)
        {
            return Failed(CurationFixOutcome.TargetNotFound, "The value label set no longer exists.");
        }

        // Value labels have no proposed text in this fix, so typed input is required.
        string? label = userInput?.Trim();
        if (string.IsNullOrEmpty(label))
        {
            return Failed(CurationFixOutcome.InvalidInput, "Enter a label first.");
        }

        // Apply has already ensured the context is non-null. The frame is the entity that item
        // edits and the add command run against.
        EntityResponse? frame = dataFileService.DataFrameContext!.Frame;
        string setName = CurationCheckDisplay.GetSetName(set, dataFileService.MetadataContext);
        // An item with this notation may already exist without a label. In that case only its
        // label is filled in and no new item is created.
        InlineEntity? item = FindValueLabelItem(set, fix.Notation);
        if (item is not null)
        {
            // Whitespace counts as unlabeled, so a blank label is overwritten rather than reported
            // as stale.
            string? existing = FindItemLabelProperty(item)?.Values?.GetValueOrDefault(fix.Language);
            if (!string.IsNullOrWhiteSpace(existing))
            {
                // Already labeled elsewhere; the check is stale.
                return Failed(CurationFixOutcome.StaleValue, "Value " + fix.Notation + " is already labeled.");
            }

            // SetItemLabel may attach a new label property to the item, so the property is looked
            // up again afterwards for the undo change.
            SetItemLabel(item, fix.Language, label);
            // The item is passed so the undo applicability check looks for the label property
            // among the item's properties, not the frame's.
            CurationUndoChange undo = LanguageUndo(frame, FindItemLabelProperty(item), fix.Language, existing, label, item);
            return new CurationFixApplication(new CurationFixResult(CurationFixOutcome.Applied, null), $"Labeled value {fix.Notation} \"{label}\" in {setName}", undo);
        }

        // The lookup after this command is how the handler gets hold of the newly added item. A
        // miss is reported as a failure instead of leaving the item unlabeled.
        editService.Execute(new AddValueLabelToValueLabelSet(frame, set, fix.Notation));
        item = FindValueLabelItem(set, fix.Notation);
        if (item is null)
        {
            return Failed(CurationFixOutcome.TargetNotFound, "The value label item could not be created.");
        }

        SetItemLabel(item, fix.Language, label);
        // Undo for a newly created item removes the whole item, which also drops the label just
        // set, so no separate label undo is recorded.
        CurationUndoChange added = AddedItemUndo(frame, set, item, fix.Notation);
        return new CurationFixApplication(new CurationFixResult(CurationFixOutcome.Applied, null), $"Labeled value {fix.Notation} \"{label}\" in {setName}", added);
    }

    private CurationFixApplication ApplyReplaceWord(CurationFinding finding, ReplaceWordFix fix, string userInput)
    {
        // The corrected spelling comes only from typed input. The fix itself supplies the word and
        // the text it was found in.
        string? replacement = userInput?.Trim();
        if (string.IsNullOrEmpty(replacement))
        {
            return Failed(CurationFixOutcome.InvalidInput, "Enter the corrected spelling first.");
        }

        // The replacement is computed against the text the check captured, not the current value,
        // so ApplyFieldTextReplacement can still detect a later change. If the helper returns the
        // text unchanged, nothing was replaced, and that is reported as stale.
        string newText = CurationCheckHelpers.ReplaceWholeWord(fix.OldText, fix.Word, replacement);
        if (newText == fix.OldText)
        {
            return Failed(CurationFixOutcome.StaleValue, "\"" + fix.Word + "\" no longer appears in the text. Run checks again.");
        }

        return ApplyFieldTextReplacement(finding, fix.Field, fix.OldText, newText);
    }

    private CurationFixApplication ApplyFieldTextReplacement(CurationFinding finding, CurationFieldRef field, string oldText, string newText)
    {
        // Builds the success summary from the finding. It quotes the highlighted text when there
        // is some, and otherwise gives a generic message that names only the location.
        CurationFixApplication Applied(CurationFinding appliedFinding, CurationUndoChange undo)
        {
            string what = appliedFinding.BodyHighlight is { Length: > 0 }
                ? "\"" + appliedFinding.BodyHighlight + "\" replaced in " + appliedFinding.Location
                : "Characters fixed in " + appliedFinding.Location;
            return new CurationFixApplication(new CurationFixResult(CurationFixOutcome.Applied, null), what, undo);
        }

        switch (field.Kind)
        {
            case CurationFieldKind.VariableLabel:
            case CurationFieldKind.RepresentationDescription:
            case CurationFieldKind.VariableName:
            {
                // Variable names are found through FindColumn, which also searches the frame's
                // columns. The other two kinds look up the entity in the local entity store only.
                EntityResponse? column = field.Kind == CurationFieldKind.VariableName
                    ? FindColumn(field.EntityId)
                    : dataFileService.LocalEntityStore.GetById(field.EntityId);
                if (column is null)
                {
                    return Failed(CurationFixOutcome.TargetNotFound, "The variable no longer exists.");
                }

                // Only representation descriptions use the description property. Variable labels
                // and variable names are both compared and edited through the label property.
                string uri = field.Kind == CurationFieldKind.RepresentationDescription ? DescriptionUri : LabelUri;
                // A field without a language is treated as English, so oldText must match the
                // English text.
                string language = field.Language ?? "en";
                PropertyLangStringCollection? property = FindLangStringProperty(column, uri);
                string? current = property?.Values?.GetValueOrDefault(language);
                // Stale-text guard: a missing property, a missing language (null) or any
                // difference from the captured text aborts without editing.
                if (property is null || current != oldText)
                {
                    return Failed(CurationFixOutcome.StaleValue, "The text changed since the checks ran. Run checks again.");
                }

                // Past the guard this equals oldText, and it becomes the value the undo restores.
                string? previous = property.Values?.GetValueOrDefault(language);
                editService.Execute(edits.EditPropertyLangStringCollection(column, property,
                    WithLanguage(property, language, newText)));
                CurationUndoChange undo = LanguageUndo(column, property, language, previous, newText);
                return Applied(finding, undo);
            }

            case CurationFieldKind.ValueLabelSetName:
            {
                // The set's own name property.
                EntityResponse? set = FindValueLabelSet(field.EntityId);
                if (set is null)
                {
                    return Failed(CurationFixOutcome.TargetNotFound, "The value label set no longer exists.");
                }

                // Also matches a name property stored under an equivalent URI. Finding none counts
                // as stale rather than creating one.
                PropertyString? name = FindStringProperty(set, NameUri);
                if (name is null || name.Value != oldText)
                {
                    return Failed(CurationFixOutcome.StaleValue, "The set name changed since the checks ran. Run checks again.");
                }

                // Equals oldText at this point and is kept as the value the undo restores.
                string id = name.Value;
                editService.Execute(edits.EditPropertyString(set, name, newText));
                CurationUndoChange undo = StringUndo(set, name, id, newText);
                return Applied(finding, undo);
            }

            case CurationFieldKind.ValueLabel:
            {
                EntityResponse? set = FindValueLabelSet(field.EntityId);
                if (set is null)
                {
                    return Failed(CurationFixOutcome.TargetNotFound, "The value label set no longer exists.");
                }

                InlineEntity? item = FindValueLabelItem(set, field.Notation ?? string.Empty);
                if (item is null)
                {
                    return Failed(CurationFixOutcome.TargetNotFound, "The value label item no longer exists.");
                }

                // Item labels are matched by exact URI only, unlike entity labels, which accept
                // equivalent URIs.
                PropertyLangStringCollection? label = item.Properties
                    .Select(entityProperty => entityProperty.Value)
                    .OfType<PropertyLangStringCollection>()
                    .FirstOrDefault(existing => existing.Uri == LabelUri);
                // An item with no label texts cannot hold the captured text, so this counts as
                // stale rather than as a missing target.
                if (label?.Values is null || label.Values.Count == 0)
                {
                    return Failed(CurationFixOutcome.StaleValue, "The label changed since the checks ran. Run checks again.");
                }

                // When the field has no language, or the item lacks it, the first key of the
                // dictionary is used instead. That text must still equal oldText, so a mismatch in
                // the fallback language fails as stale instead of editing another label.
                string? language = field.Language is not null && label.Values.ContainsKey(field.Language)
                    ? field.Language
                    : label.Values.Keys.First();
                if (label.Values[language] != oldText)
                {
                    return Failed(CurationFixOutcome.StaleValue, "The label changed since the checks ran. Run checks again.");
                }

                string before = label.Values[language];

                // EditPropertyValue takes a closure rather than a new value: the label is
                // mutable, so the edit runs against it directly.
                editService.Execute(edits.EditPropertyValue(set, label,
                    () => label.Values[language] = newText));
                // The item is passed so the undo checks that this label property is still attached
                // to this item.
                CurationUndoChange undo = LanguageUndo(set, label, language, before, newText, item);
                return Applied(finding, undo);
            }

            default:
                return Failed(CurationFixOutcome.InvalidInput, $"Unsupported field kind {field.Kind}.");
        }
    }

    private CurationFixApplication ApplyMarkIdentifier(MarkIdentifierVariableFix fix)
    {
        EntityResponse? column = FindColumn(fix.ColumnId);
        if (column is null)
        {
            return Failed(CurationFixOutcome.TargetNotFound, "The variable no longer exists.");
        }

        // Adds the role property through its own edit when the column has none, so this fix can
        // also run as two edits.
        PropertyString property = GetOrCreateStringProperty(column, VariableRoleUri);
        string? before = property.Value;
        // The role text written here is the same literal that the undo records as the after value.
        editService.Execute(edits.EditPropertyString(column, property, "Identifier"));

        string name = column.GetName(dataFileService.MetadataContext);
        CurationUndoChange undo = StringUndo(column, property, before, "Identifier");
        return new CurationFixApplication(new CurationFixResult(CurationFixOutcome.Applied, null), "Marked " + name + " as the identifier variable", undo);
    }

    private CurationFixApplication ApplyMarkValueAsMissing(MarkValueAsMissingFix fix, string userInput)
    {
        EntityResponse? set = FindValueLabelSet(fix.ValueLabelSetId);
        if (set is null)
        {
            return Failed(CurationFixOutcome.TargetNotFound, "The missing value label set no longer exists.");
        }

        // Any existing item with this notation, labeled or not, counts as stale here.
        // AddValueLabel, by contrast, fills in an unlabeled item.
        if (FindValueLabelItem(set, fix.Notation) is not null)
        {
            // Already a code, so the check is stale.
            return Failed(CurationFixOutcome.StaleValue, "Value " + fix.Notation + " is already a missing code.");
        }

        EntityResponse? frame = dataFileService.DataFrameContext!.Frame;
        editService.Execute(new AddValueLabelToValueLabelSet(frame, set, fix.Notation));
        InlineEntity? item = FindValueLabelItem(set, fix.Notation);
        if (item is null)
        {
            return Failed(CurationFixOutcome.TargetNotFound, "The missing code could not be created.");
        }

        // Blank or missing input falls back to a default label. The label is always written in
        // English, whatever the user's language.
        string label = string.IsNullOrWhiteSpace(userInput) ? "Missing" : userInput.Trim();
        SetItemLabel(item, "en", label);
        CurationUndoChange undo = AddedItemUndo(frame, set, item, fix.Notation);
        string setName = CurationCheckDisplay.GetSetName(set, dataFileService.MetadataContext);
        return new CurationFixApplication(new CurationFixResult(CurationFixOutcome.Applied, null), $"Marked value {fix.Notation} as missing in \"{setName}\"", undo);
    }

    /// <summary>A copy of a lang-string collection with a language added or changed, for
    /// the edit service to commit.</summary>
    private static Dictionary<string, string> WithLanguage(PropertyLangStringCollection property, string language, string text)
    {
        // The property's own dictionary is not modified here. A new copy is built, and a null
        // collection starts empty.
        Dictionary<string, string> values = property.Values is not null
            ? new Dictionary<string, string>(property.Values)
            : [];
        // Indexer assignment adds or overwrites, so any existing text in that language is
        // replaced.
        values[language] = text;
        return values;
    }

    /// <summary>Undo/redo support for a change to one language of a lang-string
    /// collection. Label properties are mutable, so the closures edit the collection
    /// itself rather than keeping a copy.</summary>
    /// <remarks>A <paramref name="before"/> of null means the language did not exist
    /// before the fix; restoring removes it rather than guessing a placeholder.</remarks>
    private CurationUndoChange LanguageUndo(EntityResponse entity, PropertyLangStringCollection property,
        string language, string? before, string after, InlineEntity? item = null)
    {
        // Captured once. If DocumentGeneration changes later, for example from 4 to 5, the
        // applicability closure returns false from then on.
        long generation = dataFileService.DocumentGeneration;
        return new CurationUndoChange(
            property,
            language,
            before,
            after,
            () => generation == dataFileService.DocumentGeneration
                  && (item?.Properties ?? entity.Properties).Any(entry => entry.Value == property),
            () => property.Values?.GetValueOrDefault(language),
            value => editService.Execute(edits.EditPropertyValue(entity, property,
                () =>
                {
                    // A null collection is replaced by an empty one so the restore below can write
                    // into it.
                    property.Values ??= new Dictionary<string, string>();
                    if (value is null)
                    {
                        // Restoring null removes the language, which matches a before value of
                        // null from a label that did not exist.
                        property.Values.Remove(language);
                    }
                    else
                    {
                        property.Values[language] = value;
                    }
                })));
    }

    /// <summary>Undo/redo support for a change to a plain string property.</summary>
    private CurationUndoChange StringUndo(EntityResponse entity, PropertyString property, string? before, string after)
    {
        // Same generation guard as LanguageUndo. A plain string has no language, so the language
        // argument is empty.
        long generation = dataFileService.DocumentGeneration;
        return new CurationUndoChange(
            property,
            string.Empty,
            before,
            after,
            () => generation == dataFileService.DocumentGeneration
                  && entity.Properties.Any(entry => entry.Value == property),
            () => property.Value,
            value => editService.Execute(edits.EditPropertyValue(entity, property, () => property.Value = value)));
    }

    /// <summary>Undo/redo for adding a value label item: <paramref name="item"/> is
    /// captured as JSON and removed again from <paramref name="set"/> by its notation.
    /// The change only applies while the document generation is unchanged and the set
    /// still holds this very item.</summary>
    private CurationUndoChange AddedItemUndo(EntityResponse frame, EntityResponse set, InlineEntity item, string notation)
    {
        long generation = dataFileService.DocumentGeneration;
        // The new item's JSON is the after value. The before value is null because no item
        // existed. The applicability check compares references, so a different item that later
        // takes the same notation does not count. Restoring ignores its argument and always
        // removes by notation.
        string addedJson = JsonSerializer.Serialize(item);
        return new CurationUndoChange(
            set,
            notation,
            null,
            addedJson,
            () => generation == dataFileService.DocumentGeneration
                  && FindValueLabelItem(set, notation) == item,
            () => JsonSerializer.Serialize(item),
            _ => editService.Execute(new RemoveValueLabelFromValueLabelSet(frame, set, notation)));
    }

    /// <summary>
    /// A null id short-circuits to null. Otherwise the local entity store is tried first, then the
    /// frame's column list.
    /// </summary>
    private EntityResponse? FindColumn(Guid? columnId)
    {
        if (columnId is null)
        {
            return null;
        }

        EntityResponse? column = dataFileService.LocalEntityStore.GetById(columnId.Value);
        return column ?? dataFileService.DataFrameContext?.Columns.FirstOrDefault(column => column.Id == columnId.Value);
    }

    private EntityResponse? FindValueLabelSet(Guid? setId)
    {
        if (setId is null)
        {
            return null;
        }

        // The by-id index may be null. In that case, and on an index miss, the frame's value label
        // list is scanned.
        if (dataFileService.ValueLabelsById is not null && dataFileService.ValueLabelsById.TryGetValue(setId.Value, out EntityResponse? set))
        {
            return set;
        }

        return dataFileService.DataFrameContext?.ValueLabels.FirstOrDefault(set => set.Id == setId.Value);
    }

    private static InlineEntity? FindValueLabelItem(EntityResponse valueLabelSet, string notation)
    {
        // Items live in the set's inline-entity collection under the values property, matched by
        // exact URI. A set without that collection yields null.
        PropertyInlineEntityCollection? collection = valueLabelSet.Properties
            .Select(property => property.Value)
            .OfType<PropertyInlineEntityCollection>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#values");
        // The first item whose notation equals the argument wins, so with duplicate notations the
        // earliest item is returned.
        return collection?.Values?.FirstOrDefault(item => GetItemNotation(item) == notation);
    }

    private static string? GetItemNotation(InlineEntity item)
    {
        // Items without a notation property yield null and so never match a non-null notation.
        return item.Properties
            .Select(property => property.Value)
            .OfType<PropertyString>()
            .FirstOrDefault(property => property.Uri == NotationUri)?.Value;
    }

    private static PropertyLangStringCollection? FindItemLabelProperty(InlineEntity item)
    {
        // Uses the exact label URI with no equivalents, matching the lookup used when editing item
        // labels.
        return item.Properties
            .Select(entityProperty => entityProperty.Value)
            .OfType<PropertyLangStringCollection>()
            .FirstOrDefault(existing => existing.Uri == "https://datadocumentation.org/ns/datadoc#label");
    }

    /// <summary>Sets a label on one value label item, adding the label property when the
    /// item has none yet.</summary>
    /// <remarks>Unlike <see cref="GetOrCreateLangStringProperty"/>, a missing label
    /// property is added to the item directly rather than through the edit service; the
    /// label change itself runs as an edit against the data frame.</remarks>
    private void SetItemLabel(InlineEntity item, string language, string label)
    {
        PropertyLangStringCollection? property = FindItemLabelProperty(item);
        if (property is null)
        {
            // The new property starts with an empty dictionary and is attached to the item
            // directly, not through the edit service.
            property = new PropertyLangStringCollection("https://datadocumentation.org/ns/datadoc#label")
            {
                Values = new Dictionary<string, string>()
            };
            item.Properties.Add(new EntityProperty
            {
                Etag = string.Empty,
                UserEditable = true,
                Value = property
            });
        }

        // The label write itself runs as an edit against the frame. Apply's guard makes the
        // null-forgiving access valid.
        EntityResponse? frame = dataFileService.DataFrameContext!.Frame;
        editService.Execute(edits.EditPropertyValue(frame, property,
            () =>
            {
                // Needed when an existing label property has a null collection.
                property.Values ??= [];

                property.Values[language] = label;
            }));
    }

    private PropertyLangStringCollection? FindLangStringProperty(EntityResponse entity, string uri)
    {
        // The URI is normalized and expanded to its equivalents, so a label stored under an alias
        // URI is found. The first matching lang-string property wins.
        string[] equivalents = dataFileService.MetadataContext.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return entity.Properties
            .Select(property => property.Value)
            .OfType<PropertyLangStringCollection>()
            .FirstOrDefault(property => equivalents.Contains(property.Uri));
    }

    private PropertyLangStringCollection GetOrCreateLangStringProperty(EntityResponse entity, string uri)
    {
        PropertyLangStringCollection? existing = FindLangStringProperty(entity, uri);
        if (existing is not null)
        {
            return existing;
        }

        // The new property is created with an empty collection and attached through the edit
        // service. The same instance is returned so the caller's value edit targets it.
        PropertyLangStringCollection property = new(uri) { Values = [] };
        editService.Execute(new GenericEditCommand(() => entity.Properties.Add(new EntityProperty
        {
            Etag = string.Empty,
            UserEditable = true,
            Value = property
        })));
        return property;
    }

    private PropertyString GetOrCreateStringProperty(EntityResponse entity, string uri)
    {
        string[] equivalentUris = dataFileService.MetadataContext.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        PropertyString? existing = entity.Properties
            .Select(entityProperty => entityProperty.Value)
            .OfType<PropertyString>()
            .FirstOrDefault(existing => equivalentUris.Contains(existing.Uri));
        if (existing is not null)
        {
            return existing;
        }

        // Created with only its URI and attached through the edit service. The same instance is
        // returned for the caller's edit and undo.
        PropertyString property = new(uri);
        editService.Execute(new GenericEditCommand(() => entity.Properties.Add(new EntityProperty
        {
            Etag = string.Empty,
            UserEditable = true,
            Value = property
        })));
        return property;
    }

    private PropertyString? FindStringProperty(EntityResponse entity, string uri)
    {
        // Same lookup as GetOrCreateStringProperty, but it returns null instead of adding a
        // property, which lets the set-name fix report stale text.
        string[] equivalentUris = dataFileService.MetadataContext.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return entity.Properties
            .Select(entityProperty => entityProperty.Value)
            .OfType<PropertyString>()
            .FirstOrDefault(existing => equivalentUris.Contains(existing.Uri));
    }
}
