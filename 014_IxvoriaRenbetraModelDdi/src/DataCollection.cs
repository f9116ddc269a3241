/*
 * Models a data collection that owns lists of instruments, schemes, collection events and
 * processing events, plus an optional methodology and a coverage object. WatchProperties attaches
 * change tracking to these members before handing over to the base class. GetChildren,
 * ReplaceChild and RemoveChild all cover the same lists, including each collection event's
 * organizations, instruments, quality statements and data-source citations, then the methodology
 * and coverage. Each starts from the base class's result and adds its own. AddChild places a new
 * item into a list chosen by its ItemType, and ChildTypesAccepted lists the seven types it
 * handles.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
namespace Ixvoria.Renbetra.Model.Ddi;

public class DataCollection : DescribableBase, Ixvoria.Renbetra.Model.Utility.IVisitable, IHasCoverage
{
    #region Constructor
    public DataCollection()
    {
    }

    #endregion

    #region VersionableBase Members

    /// <summary>
    /// Fixed type GUID. Containers compare ItemType against DdiItemType values to pick a list, as
    /// ReplaceChild and AddChild do below.
    /// </summary>
    public override Guid ItemType => DdiItemType.DataCollection;

    /// <summary>
    /// Called by the base class to set up Property Change Tracking.
    /// </summary>
    protected override void WatchProperties()
    {
        // Returning here skips every watcher, including those the base class would attach. Edits
        // made while tracking is disabled therefore propagate no change events.
        if (DisableChangeTracking)
        {
            return;
        }

        WatchCollection(Instruments, "Instruments");
        WatchCollection(InstrumentSchemes, "InstrumentSchemes");
        WatchCollection(QuestionSchemes, "QuestionSchemes");
        WatchCollection(MeasurementSchemes, "MeasurementSchemes");
        WatchCollection(ControlConstructSchemes, "ControlConstructSchemes");
        // Watches the Coverage instance present when this runs. The Coverage setter raises
        // PropertyChanged but attaches no watcher to a new value.
        WatchProperty(Coverage, "Coverage");

        // Collection events go through PropagateChildChanges rather than WatchCollection, which is
        // used for every other list watched here.
        PropagateChildChanges(CollectionEvents, "CollectionEvents");

        WatchCollection(ProcessingEvents, "ProcessingEvents");
        WatchCollection(ProcessingEventSchemes, "ProcessingEventSchemes");
        WatchCollection(ProcessingInstructionSchemes, "ProcessingInstructionSchemes");

        // The base class's watchers are attached only after this class's own.
        base.WatchProperties();
    }

    /// <summary>
    /// Each list field is created inline and exposed by a getter-only property. The list instance
    /// never changes, so watchers attached in WatchProperties stay bound to it.
    /// </summary>
    private ObservableCollection<Instrument> instrumentsField = new ObservableCollection<Instrument>();

    /// <summary>
    /// GroupName and Order are DataAnnotations display hints. Lists marked UIHint "hidden" carry no
    /// Display group.
    /// </summary>
    [Display(GroupName = "Basic:Instruments", Order = 400)]
    public ObservableCollection<Instrument> Instruments => instrumentsField;

    private ObservableCollection<InstrumentScheme> instrumentSchemes = new ObservableCollection<InstrumentScheme>();

    [UIHint("hidden")]
    public ObservableCollection<InstrumentScheme> InstrumentSchemes => instrumentSchemes;

    private ObservableCollection<QuestionScheme> questionSchemes = new ObservableCollection<QuestionScheme>();

    [Display(GroupName = "Basic:Questions", Order = 400)]
    public ObservableCollection<QuestionScheme> QuestionSchemes => questionSchemes;

    private ObservableCollection<MeasurementScheme> measurementSchemes = new ObservableCollection<MeasurementScheme>();

    [Display(GroupName = "Basic:Measurements", Order = 450)]
    public ObservableCollection<MeasurementScheme> MeasurementSchemes => measurementSchemes;

    private ObservableCollection<ControlConstructScheme> ccSchemes = new ObservableCollection<ControlConstructScheme>();

    [UIHint("hidden")]
    public ObservableCollection<ControlConstructScheme> ControlConstructSchemes => ccSchemes;

    /// <summary>
    /// Coverage starts as a new instance, but the setter accepts null. That is why GetChildren,
    /// ReplaceChild and RemoveChild check it before use.
    /// </summary>
    private Coverage coverageField = new Coverage();

    /// <summary>
    /// Gets or sets the coverage.
    /// </summary>
    /// <value>The coverage.</value>
    public Coverage Coverage
    {
        get { return coverageField;

        }
        set
        {
            // Assigning the same or an equal value returns early, so no PropertyChanged is raised.
            if (Equals(coverageField, value))
            {
                return;
            }
            coverageField = value;
            RaisePropertyChanged(nameof(Coverage));
        }
    }

    /// <summary>
    /// Methodology starts null and stays null until set, so every walk below tests it first.
    /// </summary>
    private DataCollectionMethodology methodologyField;

    [Display(GroupName = "Basic:Methodology", Order = 2000)]
    public DataCollectionMethodology Methodology
    {
        get
        {
            return methodologyField;
        }
        set
        {
            if (Equals(methodologyField, value))
            {
                return;
            }
            methodologyField = value;
            RaisePropertyChanged(nameof(Methodology));
        }
    }

    private ObservableCollection<CollectionEvent> CollectionEventsField = new ObservableCollection<CollectionEvent>();

    [Display(GroupName = "Collection Events", Order = 1000)]
    public ObservableCollection<CollectionEvent> CollectionEvents => CollectionEventsField;

    private ObservableCollection<ProcessingEvent> ProcessingEventsField = new ObservableCollection<ProcessingEvent>();

    [UIHint("hidden")]
    public ObservableCollection<ProcessingEvent> ProcessingEvents => ProcessingEventsField;

    private ObservableCollection<ProcessingEventScheme> ProcessingEventSchemesField =
        new ObservableCollection<ProcessingEventScheme>();

    [UIHint("hidden")]
    public ObservableCollection<ProcessingEventScheme> ProcessingEventSchemes => ProcessingEventSchemesField;

    private ObservableCollection<ProcessingInstructionScheme> ProcessingInstructionSchemesField =
        new ObservableCollection<ProcessingInstructionScheme>();

    [UIHint("hidden")]
    public ObservableCollection<ProcessingInstructionScheme> ProcessingInstructionSchemes =>
        ProcessingInstructionSchemesField;

    #region IVersionable Members

    /// <summary>
    /// Returns a collection of items that can nest inside this one.
    /// </summary>
    public override Ixvoria.Renbetra.Model.Utility.ChildItemCollection GetChildren()
    {
        // The base class's collection is the one everything below merges into and returns.
        var children = base.GetChildren();
        children.Merge(Instruments);
        children.Merge(InstrumentSchemes);
        children.Merge(QuestionSchemes);
        children.Merge(MeasurementSchemes);
        children.Merge(ControlConstructSchemes);

        // From each collection event, only its data collector organizations, instruments, quality
        // statements and data-source citation children are gathered.
        foreach (var cev in CollectionEvents)
        {
            foreach (var org in cev.DataCollectorOrganizations)
            {
                // Null entries in DataCollectorOrganizations are skipped. The other lists go
                // through Merge instead.
                if (org != null)
                {
                    children.Add(org);
                }
            }

            children.Merge(cev.Instruments);
            children.Merge(cev.QualityStatements);

            foreach (DataSource dataSource in cev.DataSources)
            {
                // A data source without a citation contributes nothing. A cited one supplies its
                // citation's children, with this data collection passed in.
                if (dataSource.Citation is not null)
                {
                    children.Merge(dataSource.Citation.GetChildren(this));
                }
            }
        }

        children.Merge(ProcessingEvents);
        children.Merge(ProcessingEventSchemes);
        children.Merge(ProcessingInstructionSchemes);

        // Methodology is added as one item. Its own quality statements and weighting methodologies
        // are not merged here.
        if (Methodology is not null)
        {
            children.Add(Methodology);
        }

        // Only the coverage's children are merged, not the coverage object itself.
        if (Coverage is not null)
        {
            children.Merge(this.Coverage.GetChildren());
        }


        return children;
    }

    /// <summary>
    /// Given an item, attempt to replace it, anywhere it's being referenced,
    /// with the new item.
    /// </summary>
    /// <returns>
    /// The number of replaced references.
    /// </returns>
    /// <param name="toReplace">The item to replace.</param>
    /// <param name="child">The new item to use in substitution.</param>
    public override int ReplaceChild(Ixvoria.Renbetra.Model.Utility.IdentifierTriple toReplace, IVersionable child)
    {
        // A null child throws before any replacement is attempted. toReplace is not checked here.
        if (child is null)
        {
            throw new ArgumentNullException("child");
        }

        // The base count comes first, and the matching branch adds to it. For example, an
        // instrument referenced once in Instruments and once in each of two collection events
        // yields the base count plus 3.
        int count = base.ReplaceChild(toReplace, child);

        // Dispatch on child.ItemType means only the lists able to hold that type are searched. A
        // type matching no branch reaches only the base class and the coverage.
        if (child.ItemType == DdiItemType.Instrument)
        {
            count += Instruments.ReplaceChild(toReplace, child);

            foreach (CollectionEvent cevt in CollectionEvents)
            {
                count += cevt.Instruments.ReplaceChild(toReplace, child);
            }
        }
        else if (child.ItemType == DdiItemType.QualityStatement)
        {
            // Quality statements are replaced only inside collection events. The Methodology's
            // quality statements are not reached from this branch.
            foreach (CollectionEvent cevt in CollectionEvents)
            {
                count += cevt.QualityStatements.ReplaceChild(toReplace, child);
            }
        }
        else if (child.ItemType == DdiItemType.InstrumentScheme)
        {
            count += InstrumentSchemes.ReplaceChild(toReplace, child);
        }
        else if (child.ItemType == DdiItemType.QuestionScheme)
        {
            count += QuestionSchemes.ReplaceChild(toReplace, child);
        }
        else if (child.ItemType == DdiItemType.MeasurementScheme)
        {
            count += MeasurementSchemes.ReplaceChild(toReplace, child);
        }
        else if (child.ItemType == DdiItemType.ControlConstructScheme)
        {
            count += ControlConstructSchemes.ReplaceChild(toReplace, child);
        }
        else if (child.ItemType == DdiItemType.Organization || child.ItemType == DdiItemType.Individual)
        {
            // Organizations and individuals share one branch. It covers each event's data
            // collectors and each cited data source.
            foreach (CollectionEvent cevt in CollectionEvents)
            {
                count += cevt.DataCollectorOrganizations.ReplaceChild(toReplace, child);

                foreach (DataSource dataSource in cevt.DataSources)
                {
                    if (dataSource.Citation is not null)
                    {
                        count += dataSource.Citation.ReplaceChild(toReplace, child);
                    }
                }
            }
        }
        else if (child.ItemType == DdiItemType.ProcessingEvent)
        {
            count += ProcessingEvents.ReplaceChild(toReplace, child);
        }
        else if (child.ItemType == DdiItemType.DataCollectionMethodology)
        {
            // Methodology is a single property, not a list, so it is handed over as a getter and
            // setter pair. Any count returned is added.
            count += TryReplaceChild(() => Methodology, value => Methodology = value, toReplace, child);
        }
        else if (child.ItemType == DdiItemType.ProcessingEventScheme)
        {
            count += ProcessingEventSchemes.ReplaceChild(toReplace, child);
        }
        else if (child.ItemType == DdiItemType.ProcessingInstructionScheme)
        {
            count += ProcessingInstructionSchemes.ReplaceChild(toReplace, child);
        }

        // Coverage is consulted for every item type, outside the type dispatch above.
        if (this.Coverage is not null)
        {
            count += this.Coverage.ReplaceChild(toReplace, child);
        }

        return count;
    }

    /// <summary>
    /// Search the owned items of the container for the given item, and remove any references to it.
    /// </summary>
    /// <param name="child">The item to remove.</param>
    /// <returns>
    /// The number of removed references (can be any integer greater than 0).
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="child"/> is null.</exception>
    public override int RemoveChild(Ixvoria.Renbetra.Model.Utility.IdentifierTriple child)
    {
        if (child == null)
        {
            throw new ArgumentNullException("child");
        }

        int count = base.RemoveChild(child);
        // Unlike ReplaceChild, removal searches every owned list regardless of the item's type.
        count += RemoveChildHelper(child, Instruments, InstrumentSchemes, QuestionSchemes, MeasurementSchemes, ControlConstructSchemes, ProcessingEvents);
        count += RemoveChildHelper(child, ProcessingEventSchemes, ProcessingInstructionSchemes);

        foreach (CollectionEvent cevt in CollectionEvents)
        {
            // Each event is searched in its collectors, instruments and quality statements, then
            // in each cited data source.
            count += RemoveChildHelper(child, cevt.DataCollectorOrganizations, cevt.Instruments, cevt.QualityStatements);
            foreach (DataSource dataSource in cevt.DataSources)
            {
                if (dataSource.Citation is not null)
                {
                    count += dataSource.Citation.RemoveChild(child);
                }
            }
        }

        // Methodology matches when its CompositeId equals child. It is then cleared through the
        // setter, which raises PropertyChanged, and counts as one removal.
        if (Methodology != null && Methodology.CompositeId == child)
        {
            Methodology = null;
            count++;
        }

        if (this.Coverage is not null)
        {
            count += this.Coverage.RemoveChild(child);
        }

        return count;
    }

    /// <summary>
    /// A static list shared by all instances through ChildTypesAccepted. It holds exactly the seven
    /// types AddChild routes into a list.
    /// </summary>
    private static Collection<Guid> childTypesAccepted =
    [
        DdiItemType.QuestionScheme,
        DdiItemType.MeasurementScheme,
        DdiItemType.ControlConstructScheme,
        DdiItemType.InstrumentScheme,
        DdiItemType.Instrument,
        DdiItemType.ProcessingEventScheme,
        DdiItemType.ProcessingInstructionScheme
    ];


    public override Collection<Guid> ChildTypesAccepted
    {
        get { return childTypesAccepted; }
    }

    /// <summary>
    /// Adds the child.
    /// </summary>
    /// <param name="child">The child.</param>
    /// <exception cref="ArgumentNullException"><paramref name="child"/> is null.</exception>
    public override void AddChild(IVersionable child)
    {
        // A null child throws before any dispatch.
        if (child == null)
        {
            throw new ArgumentNullException("child");
        }

        // A type not named in this chain falls through every branch. Nothing is added and no error
        // is raised.
        if (child.ItemType == DdiItemType.QuestionScheme)
        {
            this.QuestionSchemes.Add(child as QuestionScheme);
        }
        else if (child.ItemType == DdiItemType.MeasurementScheme)
        {
            this.MeasurementSchemes.Add(child as MeasurementScheme);

        }
        else if (child.ItemType == DdiItemType.Instrument)
        {
            this.Instruments.Add(child as Instrument);
        }
        else if (child.ItemType == DdiItemType.InstrumentScheme)
        {
            this.InstrumentSchemes.Add(child as InstrumentScheme);
        }
        else if (child.ItemType == DdiItemType.ProcessingEventScheme)
        {
            this.ProcessingEventSchemes.Add(child as ProcessingEventScheme);
        }
        else if (child.ItemType == DdiItemType.ProcessingInstructionScheme)
        {
            this.ProcessingInstructionSchemes.Add(child as ProcessingInstructionScheme);
        }
        else if (child.ItemType == DdiItemType.ControlConstructScheme)
        {
            this.ControlConstructSchemes.Add(child as ControlConstructScheme);
        }
    }

    #endregion IVersionable Members

    #endregion VersionableBase Members

}
