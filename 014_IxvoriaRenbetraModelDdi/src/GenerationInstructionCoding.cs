/*
 * Models a generation instruction that points at source questions, source variables, input
 * measurements and external material, carries a command collection and a derivation flag, and may
 * hold an aggregation whose variable set adds dependent and independent variables. GetChildren,
 * ReplaceChild and RemoveChild walk the same four lists plus those aggregation variables, so
 * traversal, replacement and removal agree on what counts as a child. WatchProperties sets up
 * change tracking once, and the Command and Aggregation setters register any later value
 * themselves. Attachments adds an entry for each external material whose link uses the repository
 * scheme.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// A DDI Generation Instruction. This may be associated with, for example, a
/// specific question in Renbetra's Question Designer tool, or with a variable
/// or another element of DDI metadata in the Instrument Documentation Manager.
/// </summary>
public class GenerationInstructionCoding : DescribableBase
{
    /// <summary>
    /// The list properties have no setters, so each list instance lives as long as the object and
    /// is the same one that WatchProperties registers and the child methods walk.
    /// </summary>
    private ObservableCollection<Question> SourceQuestionsField = new ObservableCollection<Question>();

    /// <summary>
    /// References to other question items.
    /// </summary>
    public ObservableCollection<Question> SourceQuestions
    {
        get
        {
            return this.SourceQuestionsField;
        }
    }

    private ObservableCollection<Variable> SourceVariablesField = new ObservableCollection<Variable>();
    /// <summary>
    /// Source Variables
    /// </summary>
    public ObservableCollection<Variable> SourceVariables
    {
        get
        {
            return this.SourceVariablesField;
        }
    }

    private ObservableCollection<Measurement> inputMeasurements = new ObservableCollection<Measurement>();

    /// <summary>
    /// Input Measurements
    /// </summary>
    public ObservableCollection<Measurement> InputMeasurements
    {
        get { return this.inputMeasurements; }
    }

    /// <summary>
    /// External material feeds both the child list and the Attachments getter.
    /// </summary>
    private ObservableCollection<OtherMaterial> ExternalInformationField = new ObservableCollection<OtherMaterial>();
    /// <summary>
    /// External information
    /// </summary>
    public ObservableCollection<OtherMaterial> ExternalInformation
    {
        get
        {
            return this.ExternalInformationField;
        }
    }

    /// <summary>
    /// External Information attachment type
    /// </summary>
    public static string AttachmentTypeExternalInformation { get { return "ExternalInformation"; } }

    /// <summary>
    /// Gets attachments of this object.
    /// </summary>
    public override ObservableCollection<Attachment> Attachments
    {
        get
        {
            // Attachments are rebuilt on every read: the base result is taken and one new entry is
            // appended per qualifying material, so two reads give separate Attachment objects for
            // those entries.
            ObservableCollection<Attachment> result = base.Attachments;
            foreach (OtherMaterial material in this.ExternalInformation)
            {
                // The absolute check must come first, since Uri.Scheme throws
                // InvalidOperationException on a relative Uri; null and relative links are
                // skipped.
                if (material.UrlReference != null && material.UrlReference.IsAbsoluteUri)
                {
                    // Example: a material whose absolute URL uses Attachment.RepositoryScheme
                    // yields an attachment typed "ExternalInformation"; an absolute URL with any
                    // other scheme adds nothing.
                    if (material.UrlReference.Scheme == Attachment.RepositoryScheme)
                    {
                        Attachment item = new Attachment() { Location = material.UrlReference, AttachmentType = AttachmentTypeExternalInformation };
                        result.Add(item);
                    }
                }
            }
            return result;
        }
    }

    private SourceCodeCollection command = new SourceCodeCollection();

    /// <summary>
    /// Command
    /// </summary>
    public SourceCodeCollection Command
    {
        get
        {
            return this.command;
        }
        set
        {
            // object.Equals treats two nulls or the same instance as equal, so reassigning the
            // current collection raises no event and registers nothing again.
            if (Equals(this.command, value))
            {
                return;
            }
            this.command = value;
            this.RaisePropertyChanged(nameof(this.Command));
            // A newly assigned Command is watched at once, because WatchProperties only
            // watches the value present when it runs.
            this.PropagateChildChanges(this.Command, nameof(this.Command));
        }
    }

    private bool isDerivation;

    /// <summary>
    /// IsDerivation
    /// </summary>
    public bool IsDerivation
    {
        get
        {
            return this.isDerivation;
        }
        set
        {
            if (this.isDerivation == value)
            {
                return;
            }
            this.isDerivation = value;
            this.RaisePropertyChanged(nameof(this.IsDerivation));
        }
    }

    private Aggregation aggregation;

    /// <summary>
    /// Gets or sets the Aggregation.
    /// </summary>
    public Aggregation Aggregation
    {
        get
        {
            return this.aggregation;
        }
        set
        {
            if (Equals(this.aggregation, value))
            {
                return;
            }
            this.aggregation = value;
            this.RaisePropertyChanged(nameof(this.Aggregation));
            // As with Command, the new aggregation is registered here because WatchProperties only
            // registers the aggregation present when it ran.
            this.WatchProperty(this.Aggregation, nameof(this.Aggregation));
        }
    }

    /// <summary>
    /// Get Children of this object for traversal.
    /// </summary>
    public override ChildItemCollection GetChildren()
    {
        // Children come in a fixed order: base children, external material, questions, variables,
        // measurements, then aggregation variables.
        ChildItemCollection result = base.GetChildren();
        foreach (OtherMaterial om in this.ExternalInformation) { result.Add(om); }
        foreach (Question q in this.SourceQuestions) { result.Add(q); }
        foreach (Variable v in this.SourceVariables) { result.Add(v); }
        foreach (Measurement m in this.InputMeasurements) { result.Add(m); }

        // Aggregation variables are included only when both the aggregation and its VariableSet
        // are set; either being null adds nothing and throws nothing.
        if (this.Aggregation != null)
        {
            if (this.Aggregation.VariableSet != null)
            {
                foreach (Variable av in this.Aggregation.VariableSet.DependentVariables)
                {
                    result.Add(av);
                }
                foreach (Variable av in this.Aggregation.VariableSet.IndependentVariables)
                {
                    result.Add(av);
                }
            }                
        }

        return result;
    }

    /// <summary>
    /// Replace the child with a different instance or version.
    /// </summary>
    /// <returns>The number of children replaced.</returns>
    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
        if (child == null)
        {
            throw new ArgumentNullException("child");
        }
        // Base and ExternalInformation are tried whatever the child's type; the typed lists below
        // are tried only when the replacement's ItemType matches, so a question is never put into
        // a variable list.
        int replaced = base.ReplaceChild(toReplace, child);
        replaced += this.ExternalInformation.ReplaceChild(toReplace, child);

        // The result is the sum of every step's count. Example: if SourceVariables and
        // DependentVariables each report one replacement and every other step reports none, the
        // method returns 2.
        if (child.ItemType == DdiItemType.Variable)
        {
            replaced += this.SourceVariables.ReplaceChild(toReplace, child);

            if (this.Aggregation != null)
            {
                if(this.Aggregation.VariableSet != null)
                {
                    replaced += this.Aggregation.VariableSet.DependentVariables.ReplaceChild(toReplace, child);
                    replaced += this.Aggregation.VariableSet.IndependentVariables.ReplaceChild(toReplace, child);
                }            
            }
        }

        if (child.ItemType == DdiItemType.QuestionItem)
        {
            replaced += this.SourceQuestions.ReplaceChild(toReplace, child);
        }
        if (child.ItemType == DdiItemType.MeasurementItem)
        {
            replaced += this.InputMeasurements.ReplaceChild(toReplace, child);
        }
        return replaced;
    }

    /// <summary>
    /// Remove child
    /// </summary>
    /// <param name="child">Child to remove.</param>
    /// <returns>Number removed.</returns>
    public override int RemoveChild(IdentifierTriple child)
    {
        if (child == null)
        {
            throw new ArgumentNullException("child");
        }
        // Removal goes by identifier alone, so unlike ReplaceChild it applies to every list
        // without a type test, and the returned count sums all of them.
        int removed = base.RemoveChild(child);
        
        removed += IdentifiableBase.RemoveChildHelper(child, this.SourceVariables, this.SourceQuestions, this.InputMeasurements, this.ExternalInformation);
        if (this.Aggregation != null)
        {
            if (this.Aggregation.VariableSet != null)
            {
                removed += IdentifiableBase.RemoveChildHelper(child, this.Aggregation.VariableSet.DependentVariables, this.Aggregation.VariableSet.IndependentVariables);
            }
        }
        return removed;
    }

    /// <summary>
    /// Get the item type.
    /// </summary>
    public override Guid ItemType
    {
        get
        {
            return DdiItemType.GenerationInstruction;
        }
    }

    /// <summary>
    /// Gets the display label from the Description.
    /// </summary>
    public override string DisplayLabel
    {
        get
        {
            // The label comes from the Description's Best value, not from Label or ItemName.
            return this.Description.Best;
        }
    }

    /// <summary>
    /// Watch properties for change.
    /// </summary>
    protected override void WatchProperties()
    {
        // With tracking disabled nothing is registered, including whatever base.WatchProperties
        // would add, because the early return also skips the base call.
        if (DisableChangeTracking)
        {
            return;
        }

        this.WatchProperty(this.ItemName, nameof(this.ItemName));
        this.WatchProperty(this.Label, nameof(this.Label));
        this.WatchProperty(this.Description, nameof(this.Description));

        this.WatchCollection(this.SourceQuestions, nameof(this.SourceQuestions));
        this.WatchCollection(this.SourceVariables, nameof(this.SourceVariables));
        this.WatchCollection(this.ExternalInformation, nameof(this.ExternalInformation));
        this.WatchCollection(this.InputMeasurements, nameof(this.InputMeasurements));

        // The Attachments value registered here is the one built by this read of the getter.
        this.PropagateChildChanges(this.Attachments, nameof(this.Attachments));
        this.PropagateChildChanges(this.Command, nameof(this.Command));
        // Only the aggregation present now is registered here; later assignments rely on the
        // setter.
        this.WatchProperty(this.Aggregation, nameof(this.Aggregation));

        base.WatchProperties();
    }
}
