using System;
using System.Collections.Generic;
using System.Linq;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Reporting.Typst.Structure;

/// <summary>A reference to one condition, including DDI's distinguished "otherwise".</summary>
public sealed class ConditionRef
{
    /// <summary>The condition itself, absent for an "otherwise" reference.</summary>
    public Condition Condition { get; set; }
    /// <summary>For an "otherwise" reference, the condition it negates.</summary>
    public Condition OtherwiseOf { get; set; }
    public MultilingualString Label { get; set; }

    /// <summary>
    /// Otherwise-ness is decided only by OtherwiseOf; Condition is ignored when it is set.
    /// </summary>
    public bool IsOtherwise => OtherwiseOf != null;
}

/// <summary>One node of the survey's flow structure. <para>Every node carries the conditions that gate it,
/// including those inherited from enclosing sequences and loops, so a reader can be told
/// not only that a question may be skipped but why.</para></summary>
public sealed class SurveyItem
{
    public SurveyItemKind Kind { get; set; }
    public ActivityBase Activity { get; set; }
    public int Depth { get; set; }
    public string Number { get; set; }
    public int Ordinal { get; set; }
    /// <summary>The sequence or loop that contains this item, for cross-references.</summary>
    public SurveyItem Parent { get; set; }

    /// <summary>
    /// These are null whenever Activity is a different activity type.
    /// </summary>
    public Question Question => (Activity as QuestionActivity)?.Question;
    public QuestionGrid Grid => (Activity as QuestionActivity)?.QuestionGrid;
    public ActionActivity Action => Activity as ActionActivity;
    public StatementActivity Statement => Activity as StatementActivity;
    public List<SurveyItem> Children { get; } = new List<SurveyItem>();
    public List<ConditionRef> OwnConditions { get; } = new List<ConditionRef>();
    /// <summary>
    /// Filled from enclosing sequences and loops, outermost first, to match the order
    /// GatingConditions promises.
    /// </summary>
    public List<ConditionRef> InheritedConditions { get; } = new List<ConditionRef>();

    /// <summary>All gating conditions, outermost first.</summary>
    public IEnumerable<ConditionRef> GatingConditions()
    {
        foreach (var condition in InheritedConditions)
        {
            yield return condition;
        }

        foreach (var condition in OwnConditions)
        {
            yield return condition;
        }
    }
}
