using System.Collections.Generic;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Base visitor: remembers the items visited (by instance) and keeps the path from the root to
    /// the item being visited in <see cref="depth"/>, the item on top.
    /// </summary>
    public abstract class VersionableVisitorBase : IVersionableVisitor
    {
        /// <summary>
        /// The items being visited, innermost on top. BeginVisitItem pushes, EndVisitItem pops.
        /// </summary>
        protected internal Stack<IVersionable> depth = new Stack<IVersionable>();

        private readonly HashSet<IVersionable> visited = new HashSet<IVersionable>(ReferenceEqualityComparer.Instance);

        public virtual bool HaveVisited(IVersionable item)
        {
            return visited.Contains(item);
        }

        public virtual void RegisterVisit(IVersionable item)
        {
            visited.Add(item);
        }

        public virtual void BeginVisitItem(IVersionable item)
        {
            depth.Push(item);
        }

        public virtual void EndVisitItem(IVersionable item)
        {
            // A subclass that did not push leaves nothing to pop.
            if (depth.Count > 0)
            {
                depth.Pop();
            }
        }
    }
}
