using System;
using System.Collections.ObjectModel;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Ddi;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Identifies a group of logical records and the relationships between logical records.
    /// </summary>
    public class DataRelationship : DescribableBase, IVisitable
    {

        public override Guid ItemType { get { return DdiItemType.DataRelationship; } }
        public ObservableCollection<LogicalRecord> LogicalRecords
        {
            get
            {
                return LogicalRecordsField;
            }
        }
        public ObservableCollection<RecordRelationship> RecordRelationships
        {
            get
            {
                return RecordRelationshipsField;
            }
        }
        
        private ObservableCollection<LogicalRecord> LogicalRecordsField = new ObservableCollection<LogicalRecord>();
        private ObservableCollection<RecordRelationship> RecordRelationshipsField = new ObservableCollection<RecordRelationship>();

        public DataRelationship()
        {

        }

        
        /// <summary>
        /// Children of records and relationships are merged into one flat collection rather than
        /// added as nested items.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var collection = base.GetChildren();

            foreach (var logicalRecord in LogicalRecords)
                collection.Merge(logicalRecord.GetChildren());

            foreach (var recordRelationship in RecordRelationships)
                collection.Merge(recordRelationship.GetChildren());
            return collection;

        }

        /// <summary>
        /// A new collection is built on each read, so changes made to the returned list are not
        /// kept.
        /// </summary>
        public override System.Collections.ObjectModel.Collection<Guid> ChildTypesAccepted { get { return new Collection<Guid>() { DdiItemType.Variable }; } }

        public override void AddChild(IVersionable child)
        {
            var variable = child as Variable;
            if (variable != null)
            {
                // A Renbetra deficiency is that it cannot generate a DDI 3.2-complia nt Data Relationship
                // if there are more than one record group.  Accordingly, this code does not break out variables
                // into more than one logical record (group).  Instead it just adds them to the first record.

                // In the process of loading, we can have some variables that don't have references to LogicalRecords yet because the document
                // is still loading.  That means we want to create a new LogicalRecord here if AddChild is called before the LogicalRecord
                // is loaded.
                var logicalRecordToAddTo = LogicalRecords.FirstOrDefault();
                // Creating a record here means a variable is never dropped when no record exists
                // yet.
                if (logicalRecordToAddTo == null)
                {
                    logicalRecordToAddTo = new LogicalRecord();
                    LogicalRecords.Add(logicalRecordToAddTo);
                }

                // If the variable being added is a duplicated variable then the variables in each logical record
                // will have BasedOn properties that overlap.  Check whether the variable to add is already in the record
                // (either by being the variable itself or pointing at the variable from BasedOn) so we don't create
                // a second entry.
                if (variable.BasedOn?.Code?.Value == "DuplicateItem")
                {
                    // Only the first BasedOn item is taken as the original.
                    var originalVariableId = variable.BasedOn?.Items.FirstOrDefault()?.CompositeId;
                    if (originalVariableId != null)
                    {
                        var matchingLogicalRecord = LogicalRecords.FirstOrDefault(x =>
                            x.VariablesInRecord.Any(v =>
                                v.AgencyId == originalVariableId.AgencyId && v.Identifier == originalVariableId.Identifier
                            )
                        );

                        if (matchingLogicalRecord != null)
                        {
                            logicalRecordToAddTo = matchingLogicalRecord;
                        }
                    }
                }

                // Any other child type is ignored without error.
                logicalRecordToAddTo?.VariablesInRecord.Add(variable);
            }
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // The total counts replacements made by the base and by every record and relationship.
            int count = base.ReplaceChild(toReplace, child);

            foreach (var logicalRecord in LogicalRecords)
                count += logicalRecord.ReplaceChild(toReplace, child);

            foreach (var recordRelationship in RecordRelationships)
                count += recordRelationship.ReplaceChild(toReplace, child);

            return count;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // Removal is tried in every record and relationship, so the count can exceed one.
            var count = base.RemoveChild(child);
            foreach (var logicalRecord in LogicalRecords)
                count += logicalRecord.RemoveChild(child);

            foreach (var recordRelationship in RecordRelationships)
                count += recordRelationship.RemoveChild(child);
            return count;
        }

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }
            // Record and relationship changes are propagated before the base watchers are set up.
            PropagateChildChanges(LogicalRecords, "LogicalRecords");
            PropagateChildChanges(RecordRelationships, "RecordRelationships");
            base.WatchProperties();
        }
    }
}
