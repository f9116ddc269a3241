using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// A statement attached to an item: the item's identifier, a predicate naming the kind of note
    /// and the note's value. Item3 holds the predicate, Item2 the value.
    /// </summary>
    [Serializable]
    public sealed class Note : Tuple<IdentifierTriple, string, string>
    {
        public Note(IdentifierTriple objectId, string predicate, string value)
            : base(objectId, value, predicate)
        {
        }

        public IdentifierTriple ObjectId
        {
            get { return this.Item1; }
        }

        public string Predicate
        {
            get { return this.Item3; }
        }

        public string Value
        {
            get { return this.Item2; }
        }
    }

    public static class NoteExtensions
    {
        /// <summary>
        /// The value of the first note on <paramref name="objectId"/> with the given predicate, or
        /// null when there is none.
        /// </summary>
        public static string GetFirstNoteValue(this IEnumerable<Note> notes, IdentifierTriple objectId, string predicate)
        {
            if (notes == null) return null;
            return notes.FirstOrDefault(x => x != null && x.ObjectId == objectId && x.Predicate == predicate)?.Value;
        }
    }
}
