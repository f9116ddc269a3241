/*
 * Holds the save indicator for one field and the details of an edit conflict, and turns the
 * conflicting user's id, name and property into the wording the form shows. A conflict with an
 * empty user id has no person, so its sentence and captions fall back to anonymous wording. A null
 * Property means the field was removed rather than changed.
 */
using System;
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Services;

namespace ZentaNex.Blazor.Components.MetadataForms
{
    public sealed class FieldSaveState
    {
        public FieldSaveStatus Status { get; set; }
        public bool Slow { get; set; }
    }

    public sealed class ConflictInfo
    {
        public required Guid UserId { get; init; }
        public required string Name { get; init; }
        public LivePerson? Person => UserId == Guid.Empty
            ? null
            : new LivePerson(UserId, Name);
        public string Sentence => Person is null
            ? (Property is null
                ? "This field was removed while you were editing it."
                : "This field was changed while you were editing it.")
            : Property is null
                ? $"{Name} removed this field while you were editing it."
                : $"{Name} changed this field while you were editing it.";
        public string TheirsCaption => Person is null
            ? "The saved version" : $"{Name}'s version";
        /// <summary>
        /// The removal label takes priority when Property is null, whether or not a person is
        /// known.
        /// </summary>
        public string UseTheirsLabel => Property is null
            ? "Remove it here too"
            : Person is null ? "Use the saved version" : $"Use {Name}'s version";
        public EntityProperty? Property { get; init; }
        public Action? Mine { get; set; }
    }
}
