using System;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Extends ObservableCollection with methods to manipulate UserIds.
    /// </summary>
    public class UserIdCollection : ObservableCollection<UserId>
    {
        /// <summary>
        /// Adds a user id to the collection. If a user id with the same type
        /// exists, it replaces the existing id. This enforces strict 1 to 1
        /// mappings for UserId types.
        /// </summary>
        /// <param name="userId"></param>
        public void AddUserId(UserId userId)
        {
            for (int i = 0; i < Count; i++)
            {
                // Every entry with the same type is removed, not only the first, so any duplicates
                // already present are cleared. A null userId throws here.
                if (this[i].Type == userId.Type)
                {
                    RemoveAt(i);
                    // Stepping back keeps adjacent same-type entries from being skipped after
                    // RemoveAt shifts the list.
                    i--;
                }
            }
            // The replacement is appended at the end, so a replaced type loses its position.
            // Replacing the first UserId moves another entry to the front.
            Add(userId);
        }
        /// <summary>
        /// Adds a user id to the collection. If a user id with the same type
        /// exists, it replaces the existing id. This enforces strict 1 to 1
        /// mappings for UserId types.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="id"></param>
        public void AddUserId(string type, string id)
        {
            // A null type or id is ignored silently rather than throwing. An empty string is still
            // added.
            if(type == null || id == null) return;
            var to = new UserId(type, id);
            this.AddUserId(to);
        }
        /// <summary>
        /// Retrieves a user identifier based on the user identifier type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public UserId GetUserId(string type)
        {
            foreach (var item in this)
            {
                if (item.Type == type)
                {
                    // This returns the first match in order. AddUserId keeps at most one entry per
                    // type, but direct Add calls can bypass that.
                    return item;
                }
            }
            return null;
        }
    }
}
