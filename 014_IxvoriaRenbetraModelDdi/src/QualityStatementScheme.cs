using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents a QualityStatementScheme (DDI 3.4 Quality Profile Module).
    /// </summary>
    public class QualityStatementScheme : DescribableBase
    {
        private ObservableCollection<QualityStatement> QualityStatementsField = new ObservableCollection<QualityStatement>();
        private ObservableCollection<QualityStandard> QualityStandardsField = new ObservableCollection<QualityStandard>();
        private ObservableCollection<QualityStatementGroup> QualityStatementGroupsField = new ObservableCollection<QualityStatementGroup>();

        /// <summary>
        /// Gets the quality statements.
        /// </summary>
        public ObservableCollection<QualityStatement> QualityStatements
        {
            get { return QualityStatementsField; }
        }

        /// <summary>
        /// Gets Quality Standards
        /// </summary>
        public ObservableCollection<QualityStandard> QualityStandards
        {
            get { return QualityStandardsField; }
        }

        /// <summary>
        /// Gets QualityStatementGroup
        /// </summary>
        public ObservableCollection<QualityStatementGroup> QualityStatementGroups
        {
            get { return QualityStatementGroupsField; }
        }



        /// <summary>
        /// Instantiates a new QualityStatementScheme.
        /// </summary>
        public QualityStatementScheme()
            : base()
        { }

        /// <summary>
        /// Returns the item type that is represented.
        /// </summary>
        public override Guid ItemType
        {
            get { return DdiItemType.QualityStatementScheme; }
        }

        /// <summary>
        /// Gets children within this instance.
        /// </summary>
        public override Ixvoria.Renbetra.Model.Utility.ChildItemCollection GetChildren()
        {
            // Children are listed in order: base children, statements, standards, then groups.
            var children = base.GetChildren();
            foreach (var item in this.QualityStatements)
            {
                children.Add(item);
            }

            foreach (var item in this.QualityStandards)
            {
                children.Add(item);
            }
            foreach (var item in this.QualityStatementGroups)
            {
                children.Add(item);
            }

            return children;
        }

        /// <summary>
        /// Replaces a child that matches the specified identifier.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null) throw new ArgumentNullException("child");

            // The replacement's item type selects the collection searched, so a child is only ever
            // swapped into the list that matches its own type.
            int rc = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.QualityStatement)
            {
                // Adds the number of replaced entries, so duplicates of toReplace in the list each
                // count.
                rc += QualityStatements.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.QualityStandard)
            {
                rc += QualityStandards.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.QualityStatementGroup)
            {
                rc += QualityStatementGroups.ReplaceChild(toReplace, child);
            }


            return rc;
        }

        /// <summary>
        /// Removes a child that matches the specified identifier.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) throw new ArgumentNullException("child");
            // The result is the total number of removals across base children and the three lists;
            // zero means no match anywhere.
            return base.RemoveChild(child)
                + RemoveChildHelper(child,
                this.QualityStatements,
                this.QualityStandards,
                this.QualityStatementGroups);
        }

        /// <summary>
        /// Adds a child to this instance.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child == null) throw new ArgumentNullException("child");
            // Checks are independent rather than else-if, so a child matching more than one type
            // would be added to each matching list.
            if (child is QualityStatement)
            {
                QualityStatements.Add(child as QualityStatement);
            }

            if (child is QualityStandard)
            {
                QualityStandards.Add(child as QualityStandard);
            }

            if (child is QualityStatementGroup)
            {
                // Child types not in these three are ignored without error.
                QualityStatementGroups.Add(child as QualityStatementGroup);
            }
        }

        /// <summary>
        /// One shared static list serves every instance; changes made through ChildTypesAccepted
        /// affect all schemes.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>()
        {
            DdiItemType.QualityStatement,
            DdiItemType.QualityStandard,
            DdiItemType.QualityStatementGroup,

        };

        /// <summary>
        /// Gets a list of item types that can be added to this instance.
        /// </summary>
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return childTypesAccepted;
            }
        }

        protected override void WatchProperties()
        {
            // When change tracking is off, nothing is watched, including the base class
            // properties.
            if (DisableChangeTracking)
                return;

            // All three lists are watched, so changes to any of them raise a notification from
            // this scheme.
            this.WatchCollection(QualityStatements, "QualityStatements");
            this.WatchCollection(QualityStandards, "QualityStandards");
            this.WatchCollection(QualityStatementGroups, "QualityStatementGroups");


            base.WatchProperties();
        }
    }


}
