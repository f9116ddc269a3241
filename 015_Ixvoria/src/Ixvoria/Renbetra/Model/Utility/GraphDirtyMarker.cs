/*
 * A visitor that sets IsDirty on every item it begins visiting to the one value given at
 * construction, so a single traversal marks a whole graph dirty or clean.
 */
#region


#endregion

namespace Ixvoria.Renbetra.Model.Utility
{
    public class GraphDirtyMarker : VersionableVisitorBase
    {
        #region Fields

        /// <summary>
        /// Assigned only in the constructor, so every visited item receives the same value.
        /// </summary>
        private bool markDirty;

        #endregion

        #region Constructors and Destructors

        public GraphDirtyMarker(bool markDirty)
        {
            this.markDirty = markDirty;
        }

        #endregion

        #region Public Methods

        public override void BeginVisitItem(IVersionable item)
        {
            item.IsDirty = markDirty;
            base.BeginVisitItem(item);
        }

        public override void EndVisitItem(IVersionable item)
        {
            base.EndVisitItem(item);
        }

        #endregion
    }
}
