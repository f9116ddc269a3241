/*
 * Versionable item that holds a weighting methodology as a formatted multilingual description and
 * an optional type code. IsEmpty reports whether either one is set, and both properties are
 * registered through WatchProperty for change tracking.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class WeightingMethodology : VersionableBase
    {
        [Browsable(false)]
        public bool IsEmpty
        {
            get
            {
                // Empty only when the description has no value and no type code is set; either one
                // alone makes the item non-empty.
                if (this.Description.HasValue) { return false; }
                if (this.TypeOfWeightingMethodology != null) { return false; }
                return true;
            }
        }

        public WeightingMethodology()
        {
            this.DescriptionField.SupportsFormatting = true;
        }

        public override Guid ItemType
        {
            get { return DdiItemType.WeightingMethodology; }
        }

        CodeValue TypeOfWeightingMethodologyField;
        public CodeValue TypeOfWeightingMethodology
        {
            get { return this.TypeOfWeightingMethodologyField; }
            set
            {
                if (object.Equals(this.TypeOfWeightingMethodologyField, value)) { return; }
                this.TypeOfWeightingMethodologyField = value;
                // IsEmpty depends on this value, so its change is raised too; the new value is
                // then passed to WatchProperty.
                this.RaisePropertyChanged("IsEmpty");
                this.RaisePropertyChanged("TypeOfWeightingMethodology");
                this.WatchProperty(this.TypeOfWeightingMethodology, "TypeOfWeightingMethodology");
            }
        }

        MultilingualString DescriptionField = new MultilingualString();
        public virtual MultilingualString Description
        {
            get { return this.DescriptionField; }
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            return base.ReplaceChild(toReplace, child);
        }
        public override ChildItemCollection GetChildren()
        {
            return base.GetChildren();
        }
        public override int RemoveChild(IdentifierTriple child)
        {
            // A null id throws here before base.RemoveChild is reached.
            if (child == null) { throw new ArgumentNullException("child"); }
            return base.RemoveChild(child);
        }

        protected override void WatchProperties()
        {
            // When change tracking is disabled globally, neither these properties nor the base
            // ones are registered.
            if (VersionableBase.DisableChangeTracking) { return; }
            this.WatchProperty(this.TypeOfWeightingMethodology, "TypeOfWeightingMethodology");
            this.WatchProperty(this.Description, "Description");
            base.WatchProperties();
        }
    }
}
