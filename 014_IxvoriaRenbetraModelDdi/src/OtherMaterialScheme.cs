/*
 * OtherMaterialScheme keeps two observable collections, one of other materials and one of their
 * groups, and presents both as its children to the generic item-tree operations. AddChild first
 * checks the child's ItemType against a static list of accepted type GUIDs, then places the object
 * by its runtime class. RemoveChild and ReplaceChild return counts: what the base class reports
 * plus what was found in these two lists. WatchProperties registers both collections for change
 * tracking, unless tracking is switched off globally.
 */
using System;
using System.Xml.Serialization;





using System.Collections.Generic;
using System.Collections.ObjectModel;

using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using System.ComponentModel;

using System.ComponentModel.DataAnnotations;


namespace Ixvoria.Renbetra.Model.Ddi {


    
        public class OtherMaterialScheme : DescribableBase, IVisitable {

        /// <summary>
        /// A Item that describes OtherMaterials that are outside the scope of DDI.
        /// </summary>
        /// <remarks>Parts: AccessPermissions, DateRange, Description, FormatDescription, 
        /// Label, LocationOfOtherMaterial, Name, OtherMaterialsInScheme, OtherMaterialGroups, 
        /// Time, and Type</remarks>
        public OtherMaterialScheme() {
        }

        public override Guid ItemType {
            get { return DdiItemType.OtherMaterialScheme; }
        }

        public ObservableCollection<OtherMaterial> OtherMaterialsInScheme {
            get { return this.OtherMaterialsField; }
        }

        public ObservableCollection<OtherMaterialGroup> OtherMaterialGroups {
            get { return this.OtherMaterialGroupsField; }
        }
        
        /// <summary>
        /// Both collections are created with the object and never reassigned here, so the instances
        /// WatchProperties watches are the same ones that AddChild fills.
        /// </summary>
        private ObservableCollection<OtherMaterial> OtherMaterialsField = new ObservableCollection<OtherMaterial>();
        private ObservableCollection<OtherMaterialGroup> OtherMaterialGroupsField = new ObservableCollection<OtherMaterialGroup>();

        /// <summary>
        /// Return the children of the current object
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            // The base children come first, then every material, then every group, each in
            // collection order.
            var children = base.GetChildren();
            foreach (var item in OtherMaterialsInScheme)
            {
                children.Add(item);
            }
            foreach (var item in OtherMaterialGroups)
            {
                children.Add(item);
            }

            return children;
        }

        /// <summary>
        /// Add a new child item, if the child type class is supported.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            // The acceptance test uses the ItemType GUID, so an unsupported child is rejected
            // before anything is added.
            if (!ChildTypesAccepted.Contains(child.ItemType))
            {
                throw new InvalidOperationException("Unsupported child accept type");
            }

            // Placement is by runtime class: an OtherMaterial goes into OtherMaterialsInScheme and
            // an OtherMaterialGroup into OtherMaterialGroups.
            var otherMaterial = child as OtherMaterial;
            if (otherMaterial != null)
            {
                OtherMaterialsInScheme.Add(otherMaterial);
            }

            var otherMaterialGroup = child as OtherMaterialGroup;
            if (otherMaterialGroup != null)
            {
                OtherMaterialGroups.Add(otherMaterialGroup);
            }

        }

        /// <summary>
        /// Remove the child from the scheme's collections.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            // The result is the total number of removals; for example, if the base removes 0 and
            // the helper finds one matching material, the result is 1.
            return base.RemoveChild(child) +
                IdentifiableBase.RemoveChildHelper(child, new System.Collections.IList[] { OtherMaterialsInScheme, OtherMaterialGroups });
        }

        /// <summary>
        /// Replace the child with another child object.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int toChange = base.ReplaceChild(toReplace, child);

            // The list is chosen by the new child's ItemType, so a replacement only touches the
            // list of its own type; toChange sums the base count with that list's count.
            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                toChange += OtherMaterialsInScheme.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.OtherMaterialGroup)
            {
                toChange += OtherMaterialGroups.ReplaceChild(toReplace, child);
            }

            return toChange;
        }

        /// <summary>
        /// Get the list of DDI Type GUIDs that OtherMaterialScheme will accept as children.
        /// </summary>
        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        #region Child type checking

    /// <summary>
    /// This list is static, so all instances share it; it holds the two GUIDs that AddChild checks
    /// against.
    /// </summary>
    private static Collection<Guid> childTypesAccepted = new Collection<Guid> { 
      DdiItemType.OtherMaterial
        , DdiItemType.OtherMaterialGroup
        
    };

        #endregion

        protected override void WatchProperties() {
            // Because base.WatchProperties sits inside this check, no base properties are watched
            // either when DisableChangeTracking is set.
            if (!VersionableBase.DisableChangeTracking) {
                this.WatchCollection(OtherMaterialsInScheme, "OtherMaterialsInScheme");
                this.WatchCollection(OtherMaterialGroups, "OtherMaterialGroups");
                base.WatchProperties();
            }
        }

    }
}
