/*
 * Base for versionable items that carry a multilingual name, label and description, and derives a
 * display label from them. DisplayLabel is computed on each read, so the constructor subscribes to
 * the name and label and re-raises DisplayLabel whenever either changes. The description does not
 * feed the label and is not subscribed. WatchProperties separately registers all three strings
 * under their own property names before deferring to the base. Both hooks are skipped when change
 * tracking is disabled.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Something which has a label and description.
    /// </summary>
    public abstract class DescribableBase : VersionableBase, IDescribable
    {
        /// <summary>
        /// The name of the item. This can be referred to by code, and will appear in code lists, etc.
        /// </summary>
        [Display(Name = "Name", GroupName = "Basic", Order = 10)]
        public virtual MultilingualString ItemName
        {
            get
            {
                return ItemNameField;
            }

        }

        private MultilingualString ItemNameField = new MultilingualString();


        /// <summary>
        /// A brief label for the item.
        /// </summary>
        [Display(GroupName = "Basic", Order = 20)]
        public MultilingualString Label { get { return LabelField; } }
        private MultilingualString LabelField = new MultilingualString();

        /// <summary>
        /// A long description of the item.
        /// </summary>
        [Display(GroupName = "Basic", Order = 30)]
        public virtual MultilingualString Description { get { return DescriptionField; } }

        /// <summary>
        /// Only the description is created with SupportsFormatting set; the name and label are
        /// plain.
        /// </summary>
        private MultilingualString DescriptionField = new MultilingualString() { SupportsFormatting = true };

        [NoDiff]
        [Display(GroupName = "Basic", Order = 40)]
        public override string DisplayLabel
        {
            get
            {
                // The comparison ignores case. With name "Q1" and label "Age" the result is "Q1 -
                // Age". With name "age" and label "Age" the pair counts as equal, and the next
                // branch returns just "Age".
                if (!string.IsNullOrEmpty(Label.Best) && !string.IsNullOrEmpty(ItemName.Best) && string.Compare(Label.Best, ItemName.Best, true) != 0)
                    return string.Format("{0} - {1}", ItemName.Best, Label.Best);
                if (!string.IsNullOrEmpty(Label.Best))
                    return Label.Best;
                if (!string.IsNullOrEmpty(ItemName.Best))
                    return ItemName.Best;
                // This is the last resort before the empty string: the identifier stored under the
                // user-assigned id key is used when such an entry exists.
                if (UserIds.GetUserId("Renbetra:UserAssignedId") != null)
                    return UserIds.GetUserId("Renbetra:UserAssignedId").Identifier;

                return string.Empty;

            }
        }

        protected DescribableBase()
        {
            // Field initializers have already created the name and label strings before any
            // constructor body runs, so these subscriptions never see null.
            RegisterPropertyChanged();
        }

        private void RegisterPropertyChanged()
        {
            if (!DisableChangeTracking)
            {
                ItemName.PropertyChanged += mlString_PropertyChanged;
                Label.PropertyChanged += mlString_PropertyChanged;


            }
        }

        private void mlString_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("DisplayLabel");
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchProperty(ItemName, "ItemName");
            WatchProperty(Label, "Label");
            WatchProperty(Description, "Description");

            base.WatchProperties();
        }

    }



}
