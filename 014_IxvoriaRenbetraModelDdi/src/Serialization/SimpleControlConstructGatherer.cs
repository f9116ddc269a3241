/*
 * Gathers activities of eight kinds into one ControlConstructScheme whose agency ID is fixed at
 * construction. BeginVisitItem checks each item's runtime type and passes it to a matching helper.
 * Every helper appends the item to ControlConstructs only when an equal item is not already there,
 * so repeated visits leave one entry. Items of any other type are ignored.
 */
using System.Xml.XPath;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public class SimpleControlConstructGatherer : VersionableVisitorBase
{
    /// <summary>
    /// Returns the same scheme that is being filled, not a copy, so reading it during visiting
    /// shows only the items gathered so far.
    /// </summary>
    public ControlConstructScheme Constructs { get { return constructs; } }
    private ControlConstructScheme constructs = new();

    /// <summary>
    /// The agency ID is set on the scheme as given, before any item is added.
    /// </summary>
    public SimpleControlConstructGatherer(string agencyId)
    {
        constructs.AgencyId = agencyId;
    }

    /// <summary>
    /// Branches are tested in order and only the first match runs. Every helper performs the same
    /// duplicate-checked add, so which branch catches an item does not change the result.
    /// </summary>
    public override void BeginVisitItem(IVersionable item)
    {
        if (item is ActionActivity)
        {
            BeginVisitAction((ActionActivity)item);
        }
        else if (item is QuestionActivity)
        {
            BeginVisitQuestionActivity((QuestionActivity)item);
        }
        else if (item is CustomIfElseActivity)
        {
            BeginVisitIfElse((item as CustomIfElseActivity)!);
        }
        else if (item is CustomSequenceActivity)
        {
            BeginVisitSequence((item as CustomSequenceActivity)!);
        }
        else if (item is StatementActivity)
        {
            BeginVisitStatement((item as StatementActivity)!);
        }
        else if (item is CustomWhileActivity)
        {
            BeginVisitWhile((item as CustomWhileActivity)!);
        }
        else if (item is CustomUntilActivity)
        {
            BeginVisitUntil((item as CustomUntilActivity)!);
        }
        else if (item is CustomLoopActivity)
        {
            BeginVisitLoop((item as CustomLoopActivity)!);
        }
    }


    private void BeginVisitAction(ActionActivity action)
    {
        // Checking before adding keeps entries unique: visiting the same action twice leaves one
        // entry in ControlConstructs, not two.
        if (!constructs.ControlConstructs.Contains(action))
        {
            constructs.ControlConstructs.Add(action);
        }
    }

    private void BeginVisitQuestionActivity(QuestionActivity question)
    {
        if (!constructs.ControlConstructs.Contains(question))
        {
            constructs.ControlConstructs.Add(question);
        }
    }

    private void BeginVisitIfElse(CustomIfElseActivity ifElse)
    {
        if (!constructs.ControlConstructs.Contains(ifElse))
        {
            constructs.ControlConstructs.Add(ifElse);
        }
    }

    private void BeginVisitSequence(CustomSequenceActivity sequence)
    {
        if (!constructs.ControlConstructs.Contains(sequence))
        {
            constructs.ControlConstructs.Add(sequence);
        }
    }


    private void BeginVisitStatement(StatementActivity statement)
    {
        if (!constructs.ControlConstructs.Contains(statement))
        {
            constructs.ControlConstructs.Add(statement);
        }
    }

    private void BeginVisitWhile(CustomWhileActivity whileActivitiy)
    {
        if (!constructs.ControlConstructs.Contains(whileActivitiy))
        {
            constructs.ControlConstructs.Add(whileActivitiy);
        }
    }

    private void BeginVisitUntil(CustomUntilActivity untilActivity)
    {
        if (!constructs.ControlConstructs.Contains(untilActivity))
        {
            constructs.ControlConstructs.Add(untilActivity);
        }
    }
    /// <summary>
    /// This uses the same duplicate check as the other helpers, so a loop item already present
    /// stays at its first position.
    /// </summary>
    private void BeginVisitLoop(CustomLoopActivity loopActivity)
    {
        if (!constructs.ControlConstructs.Contains(loopActivity))
        {
            constructs.ControlConstructs.Add(loopActivity);
        }
    }
}
