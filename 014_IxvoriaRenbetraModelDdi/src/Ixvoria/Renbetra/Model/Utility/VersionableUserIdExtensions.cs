/*
 * Adds an extension that records a typed user ID on an IVersionable. A null or whitespace ID is
 * ignored, the first existing entry of the same type is updated in place, and otherwise a new
 * UserId is appended.
 */
using Ixvoria.Renbetra.Model;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Utility
{
    public static class VersionableUserIdExtensions
    {
        public static void SetUserId(this IVersionable item, string type, string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return;

            var existingId = item.UserIds.FirstOrDefault(x => x.Type == type);
            if (existingId == null)
            {
                existingId = new UserId(type, id);
                item.UserIds.Add(existingId);
            }
            else if (existingId.Identifier != id)
            {
                existingId.Identifier = id;
            }
        }
    }
}
