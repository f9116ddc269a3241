/*
 * Holds the response domains that can stand for a variable's missing values, and exposes the code
 * lists and statistical classifications those domains reference as children of this item. The
 * collection accepts only text, code and numeric domains, because MissingRepresentationCollection
 * rejects any other kind on insert or set. GetChildren, ReplaceChild and RemoveChild walk the
 * CodeDomain entries of that one collection, so a reference reached through GetChildren can be
 * replaced or removed by the other two. Each of these methods calls the base class first and then
 * adds its own work on the domains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Ddi;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// A complex value that captures the possible missing values for a variable and the types of representations for those missing values.
    /// </summary>
    public class ManagedMissingValuesRepresentation : ManagedRepresentationBase
    {
        /// <summary>
        /// Initialized here and exposed without a setter, so callers change the contents and not
        /// the collection instance itself.
        /// </summary>
        private MissingRepresentationCollection MissingRepresentationsField = new MissingRepresentationCollection();

        /// <summary>
        /// This defines the representation of the missing value.
        /// </summary>
        public MissingRepresentationCollection MissingRepresentations
        {
            get { return MissingRepresentationsField; }
        }

        /// <summary>
        /// The type for this object
        /// </summary>
        public override Guid ItemType
        {
            get { return DdiItemType.ManagedMissingValuesRepresentation; }
        }

        /// <summary>
        /// Get a list of children
        /// </summary>
        /// <returns></returns>
        public override Ixvoria.Renbetra.Model.Utility.ChildItemCollection GetChildren()
        {
            var list = base.GetChildren();

            // Only CodeDomain entries carry references, so text and numeric domains add nothing. A
            // domain that holds both a code list and a classification contributes both, with the
            // code list first.
            foreach (var codeDomain in MissingRepresentations.OfType<CodeDomain>())
            {
                if (codeDomain.Codes != null)
                    list.Add(codeDomain.Codes);

                if (codeDomain.Classification != null)
                    list.Add(codeDomain.Classification);
            }

            return list;
        }

        /// <summary>
        /// Replace a referenced item
        /// </summary>
        /// <param name="toReplace"></param>
        /// <param name="child"></param>
        /// <returns></returns>
        public override int ReplaceChild(Ixvoria.Renbetra.Model.Utility.IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // The base class's replacement count is the starting total, and the per-domain counts
            // below are added to it.
            int num = base.ReplaceChild(toReplace, child);

            // The child's item type decides which reference slot is tried, so a code list is never
            // written into a Classification slot, and a classification is never written into a
            // Codes slot.
            if (child.ItemType == DdiItemType.CodeList)
            {
                foreach (var codeDomain in MissingRepresentations.OfType<CodeDomain>())
                {
                    if (codeDomain.Codes != null)
                    {
                        // TryReplaceChild receives a getter and a setter for this domain's Codes,
                        // so it can swap the reference in place. Its result is added to the total.
                        num += TryReplaceChild<CodeList>(() => codeDomain.Codes,
                            x => codeDomain.Codes = x, toReplace, child);
                    }
                }
            }

            if (child.ItemType == DdiItemType.StatisticalClassification)
            {
                foreach (var codeDomain in MissingRepresentations.OfType<CodeDomain>())
                {
                    if (codeDomain.Classification != null)
                    {
                        num += TryReplaceChild<StatisticalClassification>(() => codeDomain.Classification,
                            x => codeDomain.Classification = x, toReplace, child);
                    }
                }
            }

            return num;
        }

        /// <summary>
        /// Add a child
        /// </summary>
        /// <param name="child"></param>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // A code list or classification is wrapped in a new CodeDomain because the collection
            // holds response domains, not the referenced items. Children of any other kind are
            // ignored without error.
            if (child is CodeList)
            {
                var codeDomain = new CodeDomain();
                codeDomain.Codes = child as CodeList;
                this.MissingRepresentations.Add(codeDomain);
            }

            if (child is StatisticalClassification)
            {
                var codeDomain = new CodeDomain();
                codeDomain.Classification = child as StatisticalClassification;
                this.MissingRepresentations.Add(codeDomain);
            }
        }

        /// <summary>
        /// Remove a child
        /// </summary>
        /// <param name="child"></param>
        /// <returns></returns>
        public override int RemoveChild(Ixvoria.Renbetra.Model.Utility.IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int num = base.RemoveChild(child);
            ResponseDomain toRemove = null;

            // Both references of every CodeDomain are checked against the identifier. If several
            // domains match, only the last one seen is removed.
            foreach (var codeDomain in this.MissingRepresentations.OfType<CodeDomain>())
            {
                if (codeDomain.Codes != null && codeDomain.Codes.CompositeId == child)
                    toRemove = codeDomain;
                if (codeDomain.Classification != null && codeDomain.Classification.CompositeId == child)
                    toRemove = codeDomain;
            }

            if (toRemove != null)
            {
                MissingRepresentations.Remove(toRemove);
                // When a domain is removed, the result becomes 1, whatever the base call returned.
                num = 1;
            }

            return num;
        }

        /// <summary>
        /// This static collection is shared by all instances and returned by ChildTypesAccepted. It
        /// lists CodeList only.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>() { DdiItemType.CodeList };

        /// <summary>
        /// The types of child this class can accept.
        /// </summary>
        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        /// <summary>
        /// Watch for property changes
        /// </summary>
        protected override void WatchProperties()
        {
            // When tracking is off, the method returns early, so neither this collection nor the
            // base properties get watched.
            if (DisableChangeTracking)
                return;

            this.PropagateChildChanges(MissingRepresentations, "MissingRepresentations");

            base.WatchProperties();
        }
    }
}
