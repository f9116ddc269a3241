using Ixvoria.Renbetra.Model.Ddi;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// A person or organization which has taken a certain role in connection with the item.
    /// </summary>
    public class ContributorWithRoles : Contributor
    {
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
                return;
            // Roles are watched before the base call so that changes to roles and to the name are
            // both reported.
            PropagateChildChanges(this.Roles, "Roles");

            base.WatchProperties();
        }

        /// <summary>
        /// The roles of this contributor.
        /// </summary>
        /// <example>
        /// Author, Creator, Editor, Photographer, Producer, Sponsor, Other
        /// </example>
        public ObservableCollection<CodeValue> Roles
        {
            get;
        } = new ObservableCollection<CodeValue>();
    }
}
