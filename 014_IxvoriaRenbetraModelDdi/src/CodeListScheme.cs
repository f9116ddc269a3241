/*
 * Holds code lists and code list groups as two observable collections of one scheme. GetChildren
 * returns both as direct children, lists first. ReplaceChild and RemoveChild route to those
 * collections and add their counts to the base result. AddChild picks the collection by the
 * child's runtime type. ChildTypesAccepted advertises exactly those two item types.
 * WatchProperties registers both collections for change tracking.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// A collection of CodeLists.
    /// </summary>
    public class CodeListScheme : DescribableBase
    {

        /// <summary>
        /// Gets a list of CodeList objects which are part of the codelist scheme.
        /// </summary>
        public
ObservableCollection<CodeList> CodeLists
        {
            get
            {
                return codeLists;
            }
            // The setter is protected, so outside callers change the contents of the collection
            // and cannot swap the instance.
            protected set
            {
                // Assigning the same collection again raises no "CodeLists" notification.
                if (Object.Equals(this.codeLists, value))
                {
                    return;
                }
                this.codeLists = value;
                this.RaisePropertyChanged("CodeLists");
            }
        }

        /// <summary>
        /// Gets the CodeListGroups that are in this scheme.
        /// </summary>
        public
ObservableCollection<CodeListGroup> CodeListGroups
        {
            get
            {
                return this.codeListGroups;
            }
            protected set
            {
                if (Object.Equals(this.codeListGroups, value))
                {
                    return;
                }
                this.codeListGroups = value;
                this.RaisePropertyChanged("CodeListGroups");
            }
        }

        /// <summary>
        /// Both backing collections start empty, so the getters return a usable collection without
        /// any setup.
        /// </summary>
        private ObservableCollection<CodeList> codeLists = new ObservableCollection<CodeList>();

        private ObservableCollection<CodeListGroup> codeListGroups = new ObservableCollection<CodeListGroup>();

        /// <inheritdoc />
        public override ChildItemCollection GetChildren()
        {
            var result = base.GetChildren();
            foreach (var codeList in this.CodeLists)
            {
                result.Add(codeList);
            }

            foreach (var codeListGroup in this.CodeListGroups)
            {
                result.Add(codeListGroup);
            }
            return result;
        }

        /// <inheritdoc />
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if(child == null)
                throw new ArgumentNullException("child");
            int count = base.ReplaceChild(toReplace, child);

            // The two checks are independent. A child is routed only to the collection matching
            // its ItemType, and any other type adds nothing beyond the base count.
            if (child.ItemType == DdiItemType.CodeList)
            {
                count += CodeLists.ReplaceChild(toReplace, child);
            }
            if (child.ItemType == DdiItemType.CodeListGroup)
            {
                count += CodeListGroups.ReplaceChild(toReplace, child);
            }

            return count;
        }

        /// <inheritdoc />
        public override void AddChild(IVersionable child)
        {
            if(child == null)
                throw new ArgumentNullException("child");
            // Dispatch is by runtime type. A child that is neither a CodeList nor a CodeListGroup
            // is ignored, and base.AddChild is not called.
            if (child is CodeList)
            {
                this.CodeLists.Add(child as CodeList);
            }
            else if (child is CodeListGroup)
            {
                this.CodeListGroups.Add(child as CodeListGroup);
            }
        }

        /// <inheritdoc />
        public bool RemoveChild(IVersionable child)
        {
            // This overload removes an object instance from either collection and reports success
            // as a bool. The IdentifierTriple overload below returns a count.
            return RemoveChildHelper(child, CodeLists, CodeListGroups);
        }

        /// <inheritdoc />
        public override int RemoveChild(IdentifierTriple child)
        {
            if(child == null)
                throw new ArgumentNullException("child");
            // Base removals plus removals from both collections. For example, one code list
            // matched in the base and once here gives 2.
            return base.RemoveChild(child) 
                + RemoveChildHelper(child, CodeLists, CodeListGroups);
        }

        /// <inheritdoc />
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                // Every CodeListScheme returns the same static collection instance.
                return CodeListScheme.childTypesAccepted;
            }
        }

        /// <inheritdoc />
        public override Guid ItemType
        {
            get
            {
                return DdiItemType.CodeListScheme;
            }
        }

        /// <summary>
        /// Registers change watches.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;
            WatchCollection(CodeLists, "CodeLists");
            WatchCollection(this.CodeListGroups, "CodeListGroups");
            base.WatchProperties();
        }

        /// <summary>
        /// Lists the two item types that AddChild and ReplaceChild handle.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.CodeList,
            DdiItemType.CodeListGroup,
        };
    }
}
