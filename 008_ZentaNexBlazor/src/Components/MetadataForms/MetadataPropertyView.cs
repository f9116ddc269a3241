/*
 * Presentation models for metadata fields: unsaved field text, a remote-edit marker with a
 * relative age, and a view model exposing one property's profile data. The view model takes label,
 * topic and description from the first profile entry's "en" value only. It returns an empty string
 * when the entry or the language is missing, and it forwards flags and lists from
 * MetapropertyInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using ZentaNex.Blazor.Services;

namespace ZentaNex.Blazor.Components.MetadataForms
{
    public sealed record UnsavedFieldText(string Uri, string Label, string Text);

    public sealed class RemoteEditInfo
    {
        public required Guid UserId { get; init; }
        public required string Name { get; init; }
        public required DateTime Timestamp { get; init; }
        public LivePerson? Person => UserId == Guid.Empty
            ? null
            : new LivePerson(UserId, Name);
        /// <summary>
        /// Null when the user id is empty, because no LivePerson is created then.
        /// </summary>
        public string? ColorClass => Person?.ColorClass;
        public string Age(DateTime nowUtc)
        {
            // Units are truncated, not rounded: 59.9 minutes gives "59 min ago", 90 minutes gives
            // "1 h ago" and 50 hours gives "2 d ago". A timestamp in the future gives a negative
            // elapsed time and so returns "just now".
            var elapsed = nowUtc - Timestamp;
            if (elapsed.TotalMinutes < 1) return "just now";
            if (elapsed.TotalMinutes < 60)
                return $"{(int)elapsed.TotalMinutes} min ago";
            if (elapsed.TotalHours < 24)
                return $"{(int)elapsed.TotalHours} h ago";
            return $"{(int)elapsed.TotalDays} d ago";
        }
    }

    public class MetadataPropertyViewModel
    {
        public MetadataPropertyViewModel(MetapropertyBase property, MetapropertyInfo info)
        {
            Property = property;
            Info = info;
            // Starts empty and is filled later through the settable property.
            ReferenceShapeUris = new List<string>();
        }
        public MetapropertyBase Property { get; }
        public MetapropertyInfo Info { get; }

        // English topic phrase from the first profile entry.
        public string Topic => Info.ProfileDetails.FirstOrDefault()?.Topic is { } topics
            ? (topics.TryGetValue("en", out var result) ? result : string.Empty)
            : string.Empty;

        // Profile-supplied label / description in English. For properties
        // without these profile fields, this returns string.Empty.
        public string Label => Info.ProfileDetails.FirstOrDefault()?.Label is { } labelDictionary
            ? (labelDictionary.TryGetValue("en", out var result) ? result : string.Empty)
            : string.Empty;

        /// <summary>
        /// Uses the same first-entry, English-only lookup as Label, so descriptions in other
        /// languages are ignored.
        /// </summary>
        public string Description => Info.ProfileDetails.FirstOrDefault()?.Description is { } descriptionDictionary
            ? (descriptionDictionary.TryGetValue("en", out var result) ? result : string.Empty)
            : string.Empty;
        public bool IsMandatory => Info.IsMandatory;
        public bool IsRecommended => Info.IsRecommended;
        public IReadOnlyList<string> PicklistValues => Info.PicklistValues;
        public IReadOnlyList<string> ConceptSchemeUris => Info.ConceptSchemeUris;
        public bool AllowsFreeText => Info.AllowsFreeText;
        /// <summary>
        /// The check is a case-sensitive substring test on the URI, so a URI containing
        /// "description" is multiline and one containing only "Description" is not.
        /// </summary>
        public bool IsMultiline =>
            Property.Uri.Contains("description") || Property.Uri.Contains("abstract");

        public List<string> ReferenceShapeUris { get; set; }
    }
}
