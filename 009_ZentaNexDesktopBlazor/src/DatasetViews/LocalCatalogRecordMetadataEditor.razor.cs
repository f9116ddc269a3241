using System;
using System.Collections.Generic;
using System.Linq;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using ZentaNex.Blazor.Components.MetadataForms;
using ZentaNex.Blazor.Services;
using ZentaNex.Blazor.Utility;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;

namespace ZentaNex.DesktopBlazor.DatasetViews
{
    public partial class LocalCatalogRecordMetadataEditor : ComponentBase, IDisposable
    {
        /// <summary>
        /// The file view, listed after the topics in the rail. Not a field topic.
        /// </summary>
        public const string FileTopic = "File";

        private string? selectedTopic;
        private string? requestedPropertyUri;
        private string? fieldNotice;

        [Inject]
        public required DataFileService DataFileService { get; set; }

        [Inject]
        public required MetadataContext MetadataContext { get; set; }

        [Inject]
        public required ViewNavigationService ViewNavigation { get; set; }

        /// <summary>
        /// A field topic, or <see cref="FileTopic"/> for the file view.
        /// </summary>
        public string? SelectedTopic
        {
            get => selectedTopic;
            set
            {
                selectedTopic = value;
                // Any change of topic, including one the user makes, dismisses a field notice
                // shown for the previous topic.
                fieldNotice = null;
                StateHasChanged();
            }
        }

        /// <summary>
        /// The labels of the active profiles, joined for display.
        /// </summary>
        private string ActiveProfilesText =>
            string.Join(", ", FileSettingsDisplay.ActiveProfileLabels(MetadataContext));

        private string ProfilesAction =>
            FileSettingsDisplay.ProfilesAction(DataFileService.CanChooseMetadataProfiles);

        /// <summary>
        /// The profile count as a figure that says what there is, not just
        /// that there is something.
        /// </summary>
        private string ActiveProfilesCountText
        {
            get
            {
                int count = FileSettingsDisplay.ActiveProfileLabels(MetadataContext).Count;
                // Singular only for exactly one: 0 gives "0 profiles active", 1 gives "1 profile
                // active".
                return $"{count} profile{(count == 1 ? "" : "s")} active";
            }
        }

        protected override void OnInitialized()
        {
            DataFileService.FileSettingsChanged += OnFileSettingsChanged;
        }

        public void Dispose()
        {
            // Removing the handler stops the service from keeping a disposed editor alive and
            // re-rendering it.
            DataFileService.FileSettingsChanged -= OnFileSettingsChanged;
        }

        protected override void OnParametersSet()
        {
            if (DataFileService.CatalogRecord?.RootEntity == null)
            {
                // The markup reads the root entity without a null check, so a missing root is
                // reported here before rendering.
                throw new InvalidOperationException("DataFileService must have a CatalogRecord with a RootEntity set.");
            }

            MetadataContext.Apply(DataFileService.CatalogRecord.RootEntity);

            // Only the first pass picks a topic; later parameter sets keep the user's choice.
            selectedTopic ??= FirstTopic();
        }

        /// <summary>
        /// The file settings changed. The selected topic is kept while it still
        /// exists; otherwise the editor falls back to the first topic.
        /// </summary>
        private void OnFileSettingsChanged(object? sender, EventArgs args)
        {
            // The settings event may be raised off the render thread, so the check and the
            // re-render run through the component's dispatcher.
            InvokeAsync(() =>
            {
                // The record can lose its root between the event and the dispatch; then the
                // current selection is left alone.
                if (DataFileService.CatalogRecord?.RootEntity == null)
                {
                    return;
                }

                var topics = MetadataFormNavigator.GetTopicProgress(
                    entity: DataFileService.CatalogRecord.RootEntity,
                    metadataContext: MetadataContext);

                //The file view has nothing to count, so it is taken as failing
                //nothing.
                bool selectedTopicFailsNothing = selectedTopic == FileTopic
                    || (selectedTopic == "Required fields" && topics.Any(topic => topic.RequiredCount > 0));
                // Any selection that is neither the file view nor a listed topic is replaced, so a
                // topic removed by the new settings never stays selected with no form to show.
                if (!selectedTopicFailsNothing && !topics.Any(topic => topic.Topic == selectedTopic))
                {
                    selectedTopic = FirstTopic();
                }

                StateHasChanged();
            });
        }

        private string? FirstTopic()
        {
            if (DataFileService.CatalogRecord?.RootEntity == null)
            {
                return null;
            }

            // Entries with a null topic are skipped; with no named topic the result is null and
            // the main pane shows nothing.
            return MetadataFormNavigator.GetTopicProgress(
                entity: DataFileService.CatalogRecord.RootEntity,
                metadataContext: MetadataContext).FirstOrDefault(topic => topic.Topic is not null)?.Topic;
        }

        private void ShowRequiredField(RequiredFieldViewModel field)
        {
            // Set before the topic so the form opened by the topic change can scroll to this
            // field.
            requestedPropertyUri = field.Uri;
            SelectedTopic = field.Topic;
        }

        /// <summary>
        /// Opens the topic holding the editable field that matches the given
        /// property or one of its equivalents. When the record has no such
        /// editable field, opens the first topic and shows a notice naming the
        /// profile that declares the field, if any.
        /// </summary>
        public void ShowField(string propertyUri)
        {
            var root = DataFileService.CatalogRecord?.RootEntity;
            if (root == null)
            {
                return;
            }

            string normalizedUri = Namespaces.NormalizeUrl(propertyUri);

            //The equivalence the forms match properties with — asking for an
            //equivalent of a field the record uses finds that field.
            var equivalents = new HashSet<string>(
                    MetadataContext.GetEquivalentProperties(normalizedUri).Select(uri => Namespaces.NormalizeUrl(uri)),
                    StringComparer.Ordinal)
                { normalizedUri };

            // Only fields that are both user-editable and editable by the form count; a declared
            // but read-only field falls through to the notice path.
            var property = root.Properties
                .Where(candidate => candidate.UserEditable)
                .Select(candidate => candidate.Value)
                .Where(MetadataForm.IsFormEditable)
                .FirstOrDefault(candidate => equivalents.Contains(Namespaces.NormalizeUrl(candidate.Uri)));

            if (property is not null)
            {
                // The first profile detail decides the topic; with none, the first topic opens
                // instead.
                string? topic = MetadataContext.GetMetapropertyInfo(root.ShapeUri, property.Uri)
                    .ProfileDetails.FirstOrDefault()?.Topic?.GetFirstLanguage();
                requestedPropertyUri = property.Uri;
                // SelectedTopic also clears fieldNotice, so a notice from an earlier request never
                // stays over the found field.
                SelectedTopic = topic ?? FirstTopic();
                return;
            }

            var declared = MetadataContext.GetMetapropertyInfo(root.ShapeUri, normalizedUri)
                .ProfileDetails.FirstOrDefault();
            string fieldLabel = declared?.Label.GetFirstLanguage() ?? propertyUri;
            // Done before the notice is set, because the setter clears the notice.
            SelectedTopic = FirstTopic();
            // Without profile choice the notice cannot point at File settings, so it explains the
            // default profiles instead.
            if (!DataFileService.CanChooseMetadataProfiles)
            {
                fieldNotice = declared is null
                    ? $"No field profile in effect declares {fieldLabel}. This edition uses the default profiles for every file."
                    : $"The {fieldLabel} field belongs to the {declared.ProfileTitle} profile, which is not one of the default profiles this edition uses.";
                return;
            }
            fieldNotice = declared is null
                ? $"No field profile in effect declares {fieldLabel}. Change the field profiles in File settings to add one that does."
                : $"The {fieldLabel} field belongs to the {declared.ProfileTitle} profile, which is not active. Change the field profiles in File settings to edit it.";
        }

        private void DismissFieldNotice()
        {
            fieldNotice = null;
        }

        private void ShowFileSettings()
        {
            ViewNavigation.RequestFileSettings();
        }

        private void OnPropertyEdited()
        {
            StateHasChanged();
        }
    }
}
