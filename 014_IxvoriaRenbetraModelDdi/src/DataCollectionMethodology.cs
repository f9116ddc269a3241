using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.ComponentModel;
namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// Contains all DataCollection Methodology Information, including Quality Statement
/// and Weighting Methodology information.
/// </summary>
public class DataCollectionMethodology : DescribableBase
{
    /// <summary>
    /// Determines whether all properties are empty (whitespace).
    /// </summary>
    [Browsable(false)]
    public bool IsEmpty
    {
        // Quality statements are not checked, so a methodology holding only quality statements
        // still counts as empty.
        get
        {
            if (!ItemName.IsEmpty)
            {
                return false;
            }
            if (!Label.IsEmpty)
            {
                return false;
            }
            if (!Description.IsEmpty)
            {
                return false;
            }
            if (this.Methodology.Count > 0)
            {
                return false;
            }
            if (this.TimeMethod.Count > 0)
            {
                return false;
            }
            if (this.SamplingProcedure.Count > 0)
            {
                return false;
            }
            if (this.DeviationFromSampleDesign.Count > 0)
            {
                return false;
            }
            if (this.WeightingMethodologies.Count > 0)
            {
                return false;
            }
            if (this.Software.Count > 0)
            {
                return false;
            }

            return true;
        }
    }

    #region QualityStatements

    private ObservableCollection<QualityStatement> QualityStatementsField = new ObservableCollection<QualityStatement>();

    public ObservableCollection<QualityStatement> QualityStatements => QualityStatementsField;

    #endregion QualityStatements

    #region WeightingMethodologies

    private ObservableCollection<WeightingMethodology> WeightingMethodologyField = new ObservableCollection<WeightingMethodology>();

    public ObservableCollection<WeightingMethodology> WeightingMethodologies => WeightingMethodologyField;
    #endregion WeightingMethodologies

    #region Methodology

    private ObservableCollection<MethodologyItem> MethodologyField = new ObservableCollection<MethodologyItem>();

    public ObservableCollection<MethodologyItem> Methodology => MethodologyField;
    #endregion Methodology

    /// <summary>
    /// Gets an updatable collection of time method information in this methodology element.
    /// </summary>
    private ObservableCollection<MethodologyItem> TimeMethodField = new ObservableCollection<MethodologyItem>();

    public ObservableCollection<MethodologyItem> TimeMethod => TimeMethodField;

    private ObservableCollection<MethodologyItem> SamplingProcedureField = new ObservableCollection<MethodologyItem>();

    /// <summary>
    /// Gets an updatable collection of sampling procedures in this methodology element.
    /// </summary>
    public ObservableCollection<MethodologyItem> SamplingProcedure => SamplingProcedureField;

    private ObservableCollection<MethodologyItem> DeviationFromSampleDesignField = new ObservableCollection<MethodologyItem>();

    /// <summary>
    /// Gets an updatable collection of deviations from the sample design in this methodology element.
    /// </summary>
    public ObservableCollection<MethodologyItem> DeviationFromSampleDesign => DeviationFromSampleDesignField;

    private ObservableCollection<Software> software = new ObservableCollection<Software>();

    #region Constructor

    public DataCollectionMethodology()
    {
    }

    #endregion Constructor

    /// <summary>
    /// Gets an updatable collection of software packages in this methodology element.
    /// </summary>
    public ObservableCollection<Software> Software => software;


    public override Guid ItemType => DdiItemType.DataCollectionMethodology;


    /// <summary>
    /// Only quality statements and weighting methodologies are searched, matching the items that
    /// GetChildren reports; the counts from base and both collections are summed.
    /// </summary>
    public override int ReplaceChild(Ixvoria.Renbetra.Model.Utility.IdentifierTriple toReplace, IVersionable child)
    {
        return base.ReplaceChild(toReplace, child) + QualityStatements.ReplaceChild(toReplace, child) + WeightingMethodologies.ReplaceChild(toReplace, child);
    }

    #region IVersionable Members

    /// <summary>
    /// Returns a collection of items that can nest inside this one.
    /// </summary>
    public override Ixvoria.Renbetra.Model.Utility.ChildItemCollection GetChildren()
    {
        var children = base.GetChildren();

        foreach (var q in this.QualityStatements)
        {
            children.Add(q);
        }

        foreach (var w in this.WeightingMethodologies)
        {
            children.Add(w);
        }

        return children;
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

        return base.RemoveChild(child) + RemoveChildHelper(child, QualityStatements, WeightingMethodologies);
    }

    #endregion IVersionable Members

    #region VersionableBase Members

    protected override void WatchProperties()
    {
        if (VersionableBase.DisableChangeTracking)
        {
            return;
        }

        // Quality statements and weighting methodologies are watched as collections, while the
        // item lists and software are propagated, so edits inside each of their entries also raise
        // change notifications.
        WatchCollection(this.QualityStatements, "QualityStatements");
        WatchCollection(this.WeightingMethodologies, "WeightingMethodologies");
        PropagateChildChanges(Methodology, "Methodology");
        PropagateChildChanges(TimeMethod, "TimeMethod");
        PropagateChildChanges(SamplingProcedure, "SamplingProcedure");
        PropagateChildChanges(DeviationFromSampleDesign, "DeviationFromSampleDesign");
        PropagateChildChanges(this.Software, "Software");
        base.WatchProperties();
    }

    #endregion VersionableBase Members
}
