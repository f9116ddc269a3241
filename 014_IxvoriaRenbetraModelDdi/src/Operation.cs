/*
 * Describes an operation with a multilingual description and a list of organizations. Both are
 * fixed instances created with the object and registered for change tracking in WatchProperties.
 */
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class Operation : NotificationObject
    {
        private MultilingualString DescriptionField = new MultilingualString();
        /// <summary>
        /// Description.
        /// </summary>
        public MultilingualString Description
        {
            get
            {
                return this.DescriptionField;
            }
        }

        private ObservableCollection<Organization> OrganizationsField = new ObservableCollection<Organization>();
        /// <summary>
        /// Organizations.
        /// </summary>
        public ObservableCollection<Organization> Organizations
        {
           get { return this.OrganizationsField; }
        }

        public Operation()
        {

        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            // Description and Organizations are read-only, so the instances registered here are
            // the ones kept for the object's whole life.
            WatchProperty(Description, "Description");
            WatchCollection(Organizations, "Organizations");

            base.WatchProperties();
        }
    }
}
