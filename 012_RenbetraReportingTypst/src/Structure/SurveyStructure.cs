/*
 * Builds an intermediate model of an Instrument for report export: a pre-order list and a tree of
 * survey items, each carrying the conditions that gate it, plus numbered questions and,
 * optionally, expanded output columns. BuildCore settles the language list, creates a synthetic
 * Root and walks the activity tree through WalkChildren, ProcessActivity and ProcessIfElse, with a
 * visited set so that each activity yields at most one item. As the walk goes, RegisterBindable
 * and RegisterOwners fill shared parameter maps. ResolveSourceItem, ResolveSource and
 * ParameterAlias later read these maps to trace a parameter back through bindings to the item that
 * emits it. AssignNumbers runs only after the walk, so question numbers follow the final item
 * order. For questions in a full build, a nested InstrumentOutputProcessorBase subclass appends
 * rows to Outputs, and text helpers resolve multilingual strings against the requested language,
 * then the source language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.Localization;

namespace Renbetra.Reporting.Typst.Structure;

/// <summary>
/// The intermediate representation the export paths read from: the authored
/// tree, enriched with numbers, chosen-language resolution and expanded
/// output columns.
/// </summary>
public sealed class SurveyStructure
{
    /// <summary>
    /// Maps a parameter identifier to the item that emits it. An entry is written only when an
    /// owner is supplied: question parameters, response-domain out parameters and action out
    /// parameters. A later registration of the same identifier replaces the earlier one.
    /// </summary>
    private readonly Dictionary<Guid, SurveyItem> parameterOwners = new();
    /// <summary>
    /// Maps a binding's target parameter identifier to its source parameter identifier, so each
    /// target has one source and the last binding registered wins; the resolve methods follow these
    /// links upstream.
    /// </summary>
    private readonly Dictionary<Guid, Guid> bindingSources = new();
    /// <summary>
    /// Every registered in or out parameter by identifier, read by ParameterAlias and by
    /// ResolveSource to return the parameter object where a chain ends.
    /// </summary>
    private readonly Dictionary<Guid, Parameter> parametersById = new();
    /// <summary>
    /// Activities already handled; ProcessActivity drops any activity already in this set, together
    /// with its whole subtree, and container sequences are added here so they never become items of
    /// their own.
    /// </summary>
    private readonly HashSet<Guid> visitedActivities = new();
    /// <summary>
    /// Filled by AssignNumbers with the first question item for each activity identifier.
    /// </summary>
    private readonly Dictionary<Guid, SurveyItem> questionsByActivityId = new();
    /// <summary>
    /// False for outline builds, which keeps ProcessActivity from calling GatherOutputs.
    /// </summary>
    private bool includeOutputs = true;

    /// <summary>
    /// Empty until AssignNumbers runs at the end of BuildCore.
    /// </summary>
    public IReadOnlyDictionary<Guid, SurveyItem> QuestionsByActivityId => this.questionsByActivityId;

    public Instrument Instrument { get; private set; }

    public SurveyItem Root { get; private set; }

    /// <summary>
    /// Every item except Root, in pre-order walk order; AssignNumbers and ScopedItems both rely on
    /// this order.
    /// </summary>
    public List<SurveyItem> Items { get; } = new();

    /// <summary>
    /// Rows appended by SpecOutputsProcessor in question walk order; stays empty for BuildOutline.
    /// </summary>
    public List<SpecOutputRow> Outputs { get; } = new();

    public IReadOnlyList<string> Languages { get; private set; }

    public string Requested { get; private set; }

    public string Source { get; private set; }

    /// <summary>
    /// Instances come only from Build and BuildOutline, which set the private-setter properties in
    /// BuildCore.
    /// </summary>
    private SurveyStructure()
    {
    }

    /// <summary>
    /// Full build with output expansion; a null or all-blank language list falls back to the
    /// current culture as described in BuildCore.
    /// </summary>
    public static SurveyStructure Build(Instrument instrument, IReadOnlyList<string> languages, string requestedLanguage)
    {
        return BuildCore(instrument, languages, requestedLanguage, includeOutputs: true);
    }

    /// <summary>The same walk with the output expansion skipped.</summary>
    public static SurveyStructure BuildOutline(Instrument instrument)
    {
        return BuildCore(instrument, null, null, includeOutputs: false);
    }

    /// <summary>
    /// Order matters here: languages are fixed before the walk because GatherOutputs formats text
    /// through Text during the walk, and numbering runs after the walk over the finished Items.
    /// </summary>
    private static SurveyStructure BuildCore(
        Instrument instrument, IReadOnlyList<string> languages,
        string requestedLanguage, bool includeOutputs)
    {
        // The instrument is required; its Sequence may be null, which leaves an empty Root with no
        // items.
        if (instrument == null)
        {
            throw new ArgumentNullException(nameof(instrument));
        }

        var structure = new SurveyStructure
        {
            Instrument = instrument,
            includeOutputs = includeOutputs
        };

        // Blank entries are dropped but order is kept, so ["", "fr", "en"] gives Source "fr".
        var languageList = languages != null
            ? languages.Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
            : new List<string>();
        if (languageList.Count == 0)
        {
            // The fallback keeps the list from ever being empty, which makes the languageList[0]
            // reads below safe; a blank current culture becomes "en".
            var current = MultilingualString.CurrentCulture;
            languageList.Add(string.IsNullOrWhiteSpace(current) ? "en" : current);
        }

        structure.Languages = languageList;

        // The first language is the source; the requested language defaults to it.
        structure.Source = languageList[0];
        // A requested language that is not in the list is kept as given; Text then simply falls
        // back to Source for every lookup.
        structure.Requested = string.IsNullOrWhiteSpace(requestedLanguage)
            ? languageList[0]
            : requestedLanguage;

        var sequence = instrument.Sequence;

        // Root is a synthetic section at depth -1 wrapping the top sequence; it never enters
        // Items, and its direct children get depth 0.
        structure.Root = new SurveyItem
        {
            Kind = SurveyItemKind.Section,
            Activity = sequence,
            Depth = -1
        };

        if (sequence != null)
        {
            // Marking the top sequence visited first stops any nested reference back to it from
            // being walked again as a section.
            structure.visitedActivities.Add(sequence.Identifier);
            // The root sequence's out parameters are registered without an owner, so resolving to
            // them yields null rather than an item.
            structure.RegisterBindable(sequence, outputOwner: null);

            // The ancestor list starts with the top sequence and grows per section or roster;
            // GatherOutputs receives it for output naming.
            structure.WalkChildren(sequence, structure.Root, new List<ConditionRef>(), 0, new List<ActivityBase> { sequence });
        }

        // Questions are numbered only after the walk so numbers follow final Items order, not the
        // order of processing calls.
        structure.AssignNumbers();

        return structure;
    }

    /// <summary>
    /// Each child gets a fresh empty own-condition list; the inherited list is passed through to
    /// every child unchanged.
    /// </summary>
    private void WalkChildren(
        CustomSequenceActivity sequence, SurveyItem parent, List<ConditionRef> inherited,
        int depth, List<ActivityBase> parents)
    {
        if (sequence?.Activities == null)
        {
            return;
        }

        // Iterates over a snapshot of the activity collection.
        foreach (var child in sequence.Activities.ToList())
        {
            // Own conditions are empty here; only ProcessIfElse passes non-empty own lists into
            // ProcessActivity.
            ProcessActivity(child, parent, new List<ConditionRef>(), inherited, depth, parents);
        }
    }

    /// <summary>
    /// Dispatches on runtime type and the first matching check wins, so the order of the checks
    /// decides the kind of any activity that matches more than one.
    /// </summary>
    private void ProcessActivity(
        ActivityBase activity, SurveyItem parent, List<ConditionRef> own,
        List<ConditionRef> inherited, int depth, List<ActivityBase> parents)
    {
        if (activity == null)
        {
            return;
        }

        // HashSet.Add returns false for an identifier already seen, so a repeated or cyclic
        // reference is skipped with its subtree and produces no second item.
        if (!this.visitedActivities.Add(activity.Identifier))
        {
            return;
        }

        // If-else connectors produce no item; their branches are folded into the surrounding
        // level.
        if (activity is CustomIfElseActivity ifElse)
        {
            ProcessIfElse(ifElse, parent, own, inherited, depth, parents);
            return;
        }

        if (activity is CustomSequenceActivity section)
        {
            var item = AddItem(SurveyItemKind.Section, section, parent, depth);
            // Sections and rosters merge inherited and own conditions into OwnConditions, unlike
            // questions and other leaves, which keep the two apart.
            item.OwnConditions.AddRange(inherited);
            item.OwnConditions.AddRange(own);

            RegisterBindable(section, outputOwner: null);

            // A copy is extended so siblings never see this section in their ancestor list.
            var parentsWithSelf = new List<ActivityBase>(parents) { section };

            // Children start with no inherited conditions; the section's conditions sit on the
            // section item itself and are not repeated below it.
            WalkChildren(section, item, new List<ConditionRef>(), depth + 1, parentsWithSelf);
            return;
        }

        if (activity is CompositeWithSingleChildActivityBase composite)
        {
            // Any single-child composite becomes a roster item.
            var item = AddItem(SurveyItemKind.Roster, composite, parent, depth);
            item.OwnConditions.AddRange(inherited);
            item.OwnConditions.AddRange(own);

            RegisterBindable(composite, outputOwner: null);

            if (composite.ChildSequence != null)
            {
                // The child sequence is marked visited and registered but gets no item, so its
                // activities become direct children of the roster item one level deeper.
                this.visitedActivities.Add(composite.ChildSequence.Identifier);
                RegisterBindable(composite.ChildSequence, outputOwner: null);

                var parentsWithSelf = new List<ActivityBase>(parents) { composite };

                WalkChildren(composite.ChildSequence, item, new List<ConditionRef>(), depth + 1, parentsWithSelf);
            }

            return;
        }

        if (activity is QuestionActivity question)
        {
            var item = AddItem(SurveyItemKind.Question, question, parent, depth);
            // Questions keep conditions from their own if-else separate from conditions inherited
            // through untitled branches.
            item.OwnConditions.AddRange(own);
            item.InheritedConditions.AddRange(inherited);

            // Question parameters are registered with this item as owner, making it the answer of
            // later ResolveSourceItem calls.
            RegisterQuestionParameters(question, item);

            if (this.includeOutputs)
            {
                // Must run after AddItem because GatherOutputs climbs item.Parent to find an
                // enclosing roster.
                GatherOutputs(question, item, parents);
            }

            return;
        }

        if (activity is ActionActivity action)
        {
            // Parameters and bindings are registered even for actions that then produce no item.
            RegisterBindable(action, outputOwner: null);

            // Goto and data-lookup actions are left out of the item list entirely.
            if (action.IsGoto || action.IsBlaise5DataLookup)
            {
                return;
            }

            var kind = action.IsEditCheck ? SurveyItemKind.EditCheck : SurveyItemKind.Computation;
            var item = AddItem(kind, action, parent, depth);
            item.OwnConditions.AddRange(own);
            item.InheritedConditions.AddRange(inherited);

            // The computation or edit-check item owns the action's out parameters.
            RegisterOwners(action.OutParameters, item);

            return;
        }

        if (activity is StatementActivity statement)
        {
            // A note requires the attribute value to equal "Note" exactly (ordinal,
            // case-sensitive); a missing attribute or any other value gives a statement.
            bool isNote = statement.GetUserAttribute("extension:TypeOfStatement")?.Value == "Note";
            var item = AddItem(isNote ? SurveyItemKind.Note : SurveyItemKind.Statement, statement, parent, depth);
            item.OwnConditions.AddRange(own);
            item.InheritedConditions.AddRange(inherited);

            // Statement parameters are registered without an owner.
            RegisterBindable(statement, outputOwner: null);
        }
    }

    /// <summary>
    /// Handles two shapes: a first branch whose child sequence is a grouping container, or a list
    /// of branches that are titled sections or untitled containers.
    /// </summary>
    private void ProcessIfElse(
        CustomIfElseActivity ifElse, SurveyItem parent, List<ConditionRef> own,
        List<ConditionRef> inherited, int depth, List<ActivityBase> parents)
    {
        RegisterBindable(ifElse, outputOwner: null);

        // Only the first branch's condition is ever used; later branches are expressed as the
        // otherwise of that condition.
        var firstBranch = ifElse.Branches?.FirstOrDefault();
        if (firstBranch == null)
        {
            return;
        }

        // A null TypeOfSequence compares as false, so such a branch is not treated as a container.
        var isContainer = firstBranch.ChildSequence?.TypeOfSequence?
            .Any(x => x?.Value == CustomSequenceActivity.TypeChildContainer) == true;

        // A grouping container is invisible in the walk: its children sit at the
        // connector's level and carry the first branch's condition as their own.
        if (isContainer)
        {
            this.visitedActivities.Add(firstBranch.ChildSequence.Identifier);
            RegisterBindable(firstBranch.ChildSequence, outputOwner: null);

            // Copied so the caller's list and sibling lists are not changed.
            var childOwn = new List<ConditionRef>(own);

            // A condition with no code or description adds nothing, and the children carry only
            // the incoming own conditions.
            if (HasContent(firstBranch.Condition))
            {
                childOwn.Add(new ConditionRef
                {
                    Condition = firstBranch.Condition,
                    Label = ifElse.Label
                });
            }

            // Children land under the connector's parent at the connector's depth; branches after
            // the first are not visited in this shape.
            foreach (var child in firstBranch.ChildSequence.Activities?.ToList()
                                 ?? new List<ActivityBase>())
            {
                ProcessActivity(child, parent, childOwn, inherited, depth, parents);
            }

            return;
        }

        // Cleared only after a branch with a child sequence, so the first such branch gets the
        // condition and later ones get its otherwise. Example: branches A (condition c), B, C give
        // A the condition c, while B and C each get OtherwiseOf c, and their own conditions are
        // not read.
        bool isFirst = true;

        foreach (var branch in ifElse.Branches)
        {
            if (branch?.ChildSequence == null)
            {
                continue;
            }

            ConditionRef contribution = null;

            if (HasContent(firstBranch.Condition))
            {
                contribution = isFirst
                    ? new ConditionRef { Condition = firstBranch.Condition, Label = ifElse.Label }
                    : new ConditionRef { OtherwiseOf = firstBranch.Condition };
            }

            isFirst = false;

            // A titled branch becomes a section item through ProcessActivity, carrying the branch
            // contribution as an own condition.
            if (IsTitled(branch.ChildSequence))
            {
                var branchOwn = new List<ConditionRef>(own);
                if (contribution != null)
                {
                    branchOwn.Add(contribution);
                }

                ProcessActivity(branch.ChildSequence, parent, branchOwn, inherited, depth, parents);
            }
            else
            {
                // An untitled branch sequence is only a container; its children
                // receive the branch's condition as an inherited one.
                this.visitedActivities.Add(branch.ChildSequence.Identifier);
                RegisterBindable(branch.ChildSequence, outputOwner: null);

                // Untitled branch children inherit incoming inherited, then own, then the branch
                // contribution, in that order, and stay at the if-else's parent and depth.
                var childInherited = new List<ConditionRef>(inherited);
                childInherited.AddRange(own);
                if (contribution != null)
                {
                    childInherited.Add(contribution);
                }

                WalkChildren(branch.ChildSequence, parent, childInherited, depth, parents);
            }
        }
    }

    /// <summary>
    /// A sequence counts as titled when its label or item name has a non-blank Best value.
    /// </summary>
    private static bool IsTitled(CustomSequenceActivity sequence)
    {
        return !string.IsNullOrWhiteSpace(sequence.Label?.Best)
               || !string.IsNullOrWhiteSpace(sequence.ItemName?.Best);
    }

    /// <summary>
    /// True when any source code expression has non-blank code, or when the description has any
    /// non-blank value; a null condition has no content.
    /// </summary>
    private static bool HasContent(Condition condition)
    {
        if (condition == null)
        {
            return false;
        }

        if (condition.SourceCodeExpressions.Any(x => !string.IsNullOrWhiteSpace(x?.Code)))
        {
            return true;
        }

        return condition.Description is { Count: > 0 }
            && condition.Description.Values.Any(x => !string.IsNullOrWhiteSpace(x));
    }

    /// <summary>
    /// Items under Root get Parent null, so climbing Parent stops below Root; the item is still
    /// added to Root.Children, and a null parent also means Root.
    /// </summary>
    private SurveyItem AddItem(SurveyItemKind kind, ActivityBase activity, SurveyItem parent, int depth)
    {
        var item = new SurveyItem
        {
            Kind = kind,
            Activity = activity,
            Depth = depth,
            Parent = parent == Root ? null : parent
        };

        this.Items.Add(item);

        (parent ?? Root).Children.Add(item);

        return item;
    }

    /// <summary>
    /// Numbers only questions, in Items order. Example: Items [Section, Question, Note, Question]
    /// gives Q1 (ordinal 1) and Q2 (ordinal 2); only the first question per activity identifier
    /// enters the lookup.
    /// </summary>
    private void AssignNumbers()
    {
        int number = 0;

        foreach (var item in this.Items)
        {
            if (item.Kind != SurveyItemKind.Question)
            {
                continue;
            }

            number++;
            item.Ordinal = number;
            item.Number = "Q" + number.ToString(CultureInfo.InvariantCulture);

            if (item.Activity != null && !this.questionsByActivityId.ContainsKey(item.Activity.Identifier))
            {
                this.questionsByActivityId[item.Activity.Identifier] = item;
            }
        }
    }


    /// <summary>
    /// In parameters are only indexed, never owned; out parameters get the given owner (null means
    /// unowned); bindings overwrite any earlier source for the same target.
    /// </summary>
    private void RegisterBindable(IBindable bindable, SurveyItem outputOwner)
    {
        if (bindable == null)
        {
            return;
        }

        foreach (var parameter in bindable.InParameters)
        {
            if (parameter != null)
            {
                this.parametersById[parameter.Identifier] = parameter;
            }
        }

        RegisterOwners(bindable.OutParameters, outputOwner);

        foreach (var binding in bindable.Bindings)
        {
            if (binding?.SourceParameter != null && binding.TargetParameter != null)
            {
                this.bindingSources[binding.TargetParameter.Identifier] = binding.SourceParameter.Identifier;
            }
        }
    }

    /// <summary>
    /// Every non-null parameter is indexed, so any owned parameter is also present in
    /// parametersById.
    /// </summary>
    private void RegisterOwners(IEnumerable<Parameter> parameters, SurveyItem owner)
    {
        if (parameters == null)
        {
            return;
        }

        foreach (var parameter in parameters)
        {
            if (parameter == null)
            {
                continue;
            }

            this.parametersById[parameter.Identifier] = parameter;

            if (owner != null)
            {
                this.parameterOwners[parameter.Identifier] = owner;
            }
        }
    }

    /// <summary>
    /// The activity, its question, grid and block all register with the same item as owner, so any
    /// of their out parameters resolve to this question.
    /// </summary>
    private void RegisterQuestionParameters(QuestionActivity activity, SurveyItem item)
    {
        RegisterBindable(activity, item);

        if (activity.Question != null)
        {
            RegisterBindable(activity.Question, item);

            foreach (var domain in activity.Question.ResponseDomains)
            {
                if (domain?.OutParameter != null)
                {
                    RegisterOwners(new[] { domain.OutParameter }, item);
                }
            }
        }

        if (activity.QuestionGrid != null)
        {
            RegisterBindable(activity.QuestionGrid, item);

            foreach (var domain in activity.QuestionGrid.ResponseDomains)
            {
                if (domain?.OutParameter != null)
                {
                    RegisterOwners(new[] { domain.OutParameter }, item);
                }
            }
        }

        if (activity.QuestionBlock != null)
        {
            RegisterBindable(activity.QuestionBlock, item);
        }
    }

    /// <summary>The item that emits this parameter, following bindings upstream.</summary>
    public SurveyItem ResolveSourceItem(IdentifierTriple parameterId)
    {
        if (parameterId == null)
        {
            return null;
        }

        return ResolveSourceItem(parameterId.Identifier);
    }

    /// <summary>The item that emits this parameter, following bindings upstream.
    /// Null for unowned parameters and for a cycle in the bindings.</summary>
    public SurveyItem ResolveSourceItem(Guid parameterId)
    {
        // Follows target-to-source links until an owned parameter is found. Example: A bound from
        // B, and B owned by Q3, returns Q3. A cycle such as A to B to A ends when A repeats,
        // giving null. Ownership is checked before bindings at each step.
        var seen = new HashSet<Guid>();
        var current = parameterId;

        while (seen.Add(current))
        {
            if (this.parameterOwners.TryGetValue(current, out var owner))
            {
                return owner;
            }

            if (!this.bindingSources.TryGetValue(current, out var next))
            {
                return null;
            }

            current = next;
        }

        return null;
    }

    /// <summary>
    /// The item that emits this parameter, following bindings upstream, with the
    /// parameter for alias lookup. Null for unowned parameters and for a cycle
    /// in the bindings.
    /// </summary>
    public SurveyItem ResolveSource(IdentifierTriple parameterId, out Parameter terminalParameter)
    {
        terminalParameter = null;

        if (parameterId == null)
        {
            return null;
        }

        // Same chain as ResolveSourceItem; because RegisterOwners indexes every owned parameter,
        // terminalParameter is set whenever an owner is returned.
        var seen = new HashSet<Guid>();
        var current = parameterId.Identifier;

        while (seen.Add(current))
        {
            if (this.parameterOwners.TryGetValue(current, out var owner))
            {
                this.parametersById.TryGetValue(current, out var parameter);
                terminalParameter = parameter;
                return owner;
            }

            if (!this.bindingSources.TryGetValue(current, out var next))
            {
                return null;
            }

            current = next;
        }

        return null;
    }

    /// <summary>
    /// The parameter's Alias, then its Name.
    /// </summary>
    public string ParameterAlias(IdentifierTriple parameterId)
    {
        if (parameterId == null)
        {
            return null;
        }

        // Looks up the exact identifier only and does not follow bindings; unregistered parameters
        // give null.
        if (!this.parametersById.TryGetValue(parameterId.Identifier, out var parameter))
        {
            return null;
        }

        // A non-blank Alias wins; otherwise the name goes through Text, then falls back to its
        // Best value.
        if (!string.IsNullOrWhiteSpace(parameter.Alias))
        {
            return parameter.Alias;
        }

        var name = this.Text(parameter.Name) ?? parameter.Name?.Best;
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// The requested language, then the source language, else null - never a
    /// value from some other language.
    /// </summary>
    public string Text(MultilingualString values)
    {
        // Null or empty input gives null.
        if (values == null || values.Count == 0)
        {
            return null;
        }

        // Whitespace-only values are treated as missing at both steps.
        if (this.Requested != null && values.TryGetValue(this.Requested, out var value)
            && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (this.Source != null && values.TryGetValue(this.Source, out value)
            && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// The requested/source value, else any non-empty value. For identifiers and
    /// labels that are language-independent indicators (choice codes) rather than
    /// translated prose.
    /// </summary>
    public string TextAnyLanguage(MultilingualString values)
    {
        // The fallback takes the first non-blank value in the dictionary's enumeration order, else
        // null.
        return this.Text(values)
               ?? values?.Values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
    }

    /// <summary>The item name shown for an item: the question's, grid's or
    /// block's, else the activity's. Falls back to empty.</summary>
    public string NameOf(SurveyItem item)
    {
        if (item?.Activity == null)
        {
            return string.Empty;
        }

        // Non-question activities skip straight to the activity's own item name.
        var question = item.Activity as QuestionActivity;
        string itemName = question?.Question?.ItemName?.Best;

        if (string.IsNullOrWhiteSpace(itemName))
        {
            itemName = question?.QuestionGrid?.ItemName?.Best;
        }

        if (string.IsNullOrWhiteSpace(itemName))
        {
            itemName = question?.QuestionBlock?.ItemName?.Best;
        }

        if (string.IsNullOrWhiteSpace(itemName))
        {
            itemName = item.Activity.ItemName?.Best;
        }

        return string.IsNullOrWhiteSpace(itemName) ? string.Empty : itemName;
    }

    /// <summary>The title of a section or roster: the activity's label in any
    /// language, else its item name, else a generic title.</summary>
    public string SectionTitle(SurveyItem item)
    {
        if (item?.Activity == null)
        {
            return ReportingStrings.Section;
        }

        // Labels accept any language, so a title shows even when neither the requested nor the
        // source text exists.
        string label = this.TextAnyLanguage(item.Activity.Label);
        if (!string.IsNullOrWhiteSpace(label))
        {
            return label;
        }

        var itemName = item.Activity.ItemName?.Best;

        if (!string.IsNullOrWhiteSpace(itemName))
        {
            return itemName;
        }

        // Generic fallback titles differ for rosters and for sections.
        return item.Kind == SurveyItemKind.Roster ? ReportingStrings.RepeatingGroup : ReportingStrings.Section;
    }

    /// <summary>
    /// How an item is named in text: a question by its number, optionally
    /// followed by its name; a section or roster by its title; anything else by
    /// its name.
    /// </summary>
    public string Cite(SurveyItem item, bool includeName)
    {
        // Only numbered questions cite by number. Example: number "Q3" with name "age" gives "Q3
        // (age)" when includeName is set, else "Q3".
        if (item is not null && item.Kind == SurveyItemKind.Question && !string.IsNullOrWhiteSpace(item.Number))
        {
            string name = this.NameOf(item);

            return includeName && name.Length > 0 ? item.Number + " (" + name + ")" : item.Number;
        }

        if (item is not null && (item.Kind == SurveyItemKind.Section || item.Kind == SurveyItemKind.Roster))
        {
            return this.SectionTitle(item);
        }

        // A null item also ends here: NameOf returns empty, giving the earlier-answer wording.
        string fallback = this.NameOf(item);

        return fallback.Length > 0 ? fallback : ReportingStrings.AnEarlierAnswer;
    }

    /// <summary>
    /// The label of the response-domain code matching an identifier, else the
    /// code's value.
    /// </summary>
    public string FindChoiceLabel(SurveyItem source, IdentifierTriple codeId)
    {
        if (source == null || codeId == null)
        {
            return null;
        }

        // Only code domains are searched, and the question's domains are preferred over the
        // grid's.
        IEnumerable<CodeDomain> domains = Enumerable.Empty<CodeDomain>();

        if (source.Question != null)
        {
            domains = source.Question.ResponseDomains.OfType<CodeDomain>();
        }
        else if (source.Grid != null)
        {
            domains = source.Grid.ResponseDomains.OfType<CodeDomain>();
        }

        foreach (var domain in domains)
        {
            if (domain.Codes == null)
            {
                continue;
            }

            // Searches flattened codes and stops at the first code whose identifier matches.
            foreach (var code in domain.Codes.GetFlattenedCodes())
            {
                if (code == null || code.Identifier != codeId.Identifier)
                {
                    continue;
                }

                // The code's label; a code with no label shows its value.
                string label = this.TextAnyLanguage(code.Category?.Label);
                if (!string.IsNullOrWhiteSpace(label))
                {
                    return label;
                }

                // A matching code with a blank value gives null without searching further.
                return string.IsNullOrWhiteSpace(code.Value) ? null : code.Value;
            }
        }

        return null;
    }

    /// <summary>The effective yes/no for a flag: the activity's own value when it
    /// overrides the instrument's attributes, else the instrument's. Missing or
    /// unparsable means no.</summary>
    public bool ResolveFlag(ActivityBase activity, string key)
    {
        // The activity overrides only when its attribute is exactly "true"; a null activity or any
        // other value uses the instrument's attribute.
        if (activity is not null
            && activity.GetUserAttribute("OverrideInstrumentAttributes")?.Value == "true")
        {
            return activity.GetUserAttribute(key)?.Value == "true";
        }

        return this.Instrument.GetUserAttribute(key)?.Value == "true";
    }

    /// <summary>The item whose Activity is this exact object, falling back to a
    /// match by identifier.</summary>
    public SurveyItem FindItem(ActivityBase activity)
    {
        if (activity == null)
        {
            return null;
        }

        // Both passes are linear scans over Items; a match by reference is preferred over a match
        // by identifier.
        return this.Items.FirstOrDefault(x => x.Activity == activity)
               ?? this.Items.FirstOrDefault(x => x.Activity != null && x.Activity.Identifier == activity.Identifier);
    }

    /// <summary>Only the items inside a scope's subtree, in walk order. No scope
    /// or the Root means every item.</summary>
    public List<SurveyItem> ScopedItems(SurveyItem scope)
    {
        // Returns the live Items list itself for no scope or for Root, and a new filtered list
        // otherwise.
        if (scope == null || scope == this.Root)
        {
            return this.Items;
        }

        // The set includes the scope itself, so a scope that is in Items appears in its own
        // result.
        var set = new HashSet<SurveyItem>();
        CollectDescendants(scope, set);

        return this.Items.Where(set.Contains).ToList();
    }

    private static void CollectDescendants(SurveyItem item, HashSet<SurveyItem> set)
    {
        // Stops if an item is reached twice.
        if (!set.Add(item))
        {
            return;
        }

        foreach (var child in item.Children)
        {
            CollectDescendants(child, set);
        }
    }

    private void GatherOutputs(QuestionActivity activity, SurveyItem item, List<ActivityBase> parents)
    {
        SurveyItem rosterItem = null;

        // Finds the nearest enclosing roster; top-level items have a null Parent, so the climb
        // ends without one.
        for (var p = item.Parent; p != null; p = p.Parent)
        {
            if (p.Kind == SurveyItemKind.Roster)
            {
                rosterItem = p;
                break;
            }
        }

        // A new processor per question writes rows straight into this structure's Outputs.
        var processor = new SpecOutputsProcessor(this, item, rosterItem);

        // Rows added before an exception stay in Outputs, because each row is appended as soon as
        // it is produced.
        try
        {
            // A single question takes precedence over a grid; a question with only a block
            // produces no rows.
            if (activity.Question != null)
            {
                processor.ProcessQuestion(activity, activity.Question, parents);
            }
            else if (activity.QuestionGrid != null)
            {
                processor.ProcessQuestionGrid(activity, activity.QuestionGrid, parents);
            }
        }
        catch (Exception)
        {
            // Output expansion is best-effort context; an unreadable domain should
            // never fail the whole report.
        }
    }

    /// <summary>Expands one question into its output column names, delegating the
    /// names themselves to the canonical <see cref="InstrumentOutputProcessorBase"/>
    /// - this class only adds type labels, readable rule text, and the roster a
    /// column lives in. Constructed per question, then discarded.</summary>
    private sealed class SpecOutputsProcessor : InstrumentOutputProcessorBase
    {
        /// <summary>
        /// Shared structure used for text lookup and as the destination of rows.
        /// </summary>
        private readonly SurveyStructure structure;
        private readonly SurveyItem sourceItem;
        /// <summary>
        /// Nearest enclosing roster, or null, copied onto every row this processor adds.
        /// </summary>
        private readonly SurveyItem rosterItem;

        public SpecOutputsProcessor(SurveyStructure structure, SurveyItem sourceItem, SurveyItem rosterItem)
        {
            this.structure = structure;
            this.sourceItem = sourceItem;
            this.rosterItem = rosterItem;
        }

        /// <summary>
        /// A question without response domains still yields one row, typed Unknown and without
        /// detail.
        /// </summary>
        protected override void ActOnNoResponseDomains(
            Question question, string source, string automaticName, string finalName)
        {
            this.Add(RepresentationType.Unknown, automaticName, finalName, null, ReportingStrings.RuleNoResponseDomain);
        }

        protected override void ActOnBasicResponseDomain(
            Question question, Ixvoria.Renbetra.Model.Ddi.ResponseDomain domain, string source,
            string automaticName, string finalName)
        {
            // An automatic name ending "_other" (ordinal) gets the other-suffix rule, e.g.
            // "q5_other"; any other name takes the question-name rule.
            string rule = automaticName != null && automaticName.EndsWith("_other", StringComparison.Ordinal)
                ? ReportingStrings.RuleOtherSuffix
                : ReportingStrings.RuleTakesQuestionName;

            this.Add(domain.RepresentationType, automaticName, finalName, null, rule);
        }

        protected override void ActOnSelectManyMultipleChoice(
            Question question, Ixvoria.Renbetra.Model.Ddi.Code code, string source,
            string automaticName, string finalName)
        {
            this.Add(
                RepresentationType.MultipleChoice,
                automaticName,
                finalName,
                string.Format(ReportingStrings.Choice0, this.Describe(code)),
                ReportingStrings.RuleMultiSelect);
        }

        protected override void ActOnChoiceGridOutput(
            Ixvoria.Renbetra.Model.Ddi.QuestionGrid choiceGrid, Ixvoria.Renbetra.Model.Ddi.CodeDomain responseDomain,
            Ixvoria.Renbetra.Model.Ddi.Code row, string source, string automaticName, string finalName)
        {
            this.Add(
                RepresentationType.Code,
                automaticName,
                finalName,
                string.Format(ReportingStrings.Row0, this.Describe(row)),
                ReportingStrings.RuleChoiceGrid);
        }

        protected override void ActOnSelectManyChoiceGridOutput(
            Ixvoria.Renbetra.Model.Ddi.QuestionGrid choiceGrid, Ixvoria.Renbetra.Model.Ddi.Code dimensionRow,
            Ixvoria.Renbetra.Model.Ddi.Code responseCode, string source, string automaticName, string finalName)
        {
            this.Add(
                RepresentationType.MultipleChoice,
                automaticName,
                finalName,
                string.Format(ReportingStrings.Row0Choice1, this.Describe(dimensionRow), this.Describe(responseCode)),
                ReportingStrings.RuleMultiSelectChoiceGrid);
        }

        protected override void ActOnQuestionGridOutput(
            Ixvoria.Renbetra.Model.Ddi.QuestionGrid questionGrid, Ixvoria.Renbetra.Model.Ddi.Code row, int columnIndex,
            Ixvoria.Renbetra.Model.Ddi.ResponseDomain columnDomain, string source,
            string automaticName, string finalName)
        {
            string column = columnDomain.Label?.Best;
            if (string.IsNullOrWhiteSpace(column))
            {
                // A blank column label is replaced by the column index written with invariant
                // digits.
                column = columnIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            this.Add(
                columnDomain.RepresentationType,
                automaticName,
                finalName,
                string.Format(ReportingStrings.Row0Column1, this.Describe(row), column),
                ReportingStrings.RuleQuestionGrid);
        }

        /// <summary>
        /// The row name prefers the final name, then the automatic name, then empty.
        /// </summary>
        private void Add(
            RepresentationType type,
            string automaticName,
            string finalName,
            string detail,
            string baseRule)
        {
            var item = new SpecOutputRow
            {
                Name = finalName ?? automaticName ?? string.Empty,
                SourceItem = this.sourceItem,
                RosterItem = this.rosterItem,
                Detail = detail,
                TypeLabel = GetTypeLabel(type),
                Rule = BuildRule(automaticName, finalName, baseRule)
            };

            this.structure.Outputs.Add(item);
        }

        /// <summary>
        /// Differing names, compared ordinally, report an override of the automatic name. When both
        /// are equal and a dot sits past the start, the text before the first dot is named as the
        /// roster: "hh.age" appends the roster prefix with "hh", while two null names just give
        /// baseRule.
        /// </summary>
        private static string BuildRule(string automaticName, string finalName, string baseRule)
        {
            if (!string.Equals(automaticName, finalName, StringComparison.Ordinal))
            {
                return string.Format(ReportingStrings.RuleOverridden0, automaticName);
            }

            int roster = automaticName?.IndexOf('.') ?? -1;
            if (roster > 0)
            {
                return baseRule + " " + string.Format(ReportingStrings.TheRoster0Prefix, automaticName.Substring(0, roster));
            }

            return baseRule;
        }

        private string Describe(Ixvoria.Renbetra.Model.Ddi.Code code)
        {
            if (code == null)
            {
                return string.Empty;
            }

            string label = this.structure.TextAnyLanguage(code.Category?.Label);

            // A code with a label reads as value then label, e.g. "1 Yes"; without a label only
            // the value is used, or empty if that is null.
            return string.IsNullOrWhiteSpace(label) ? code.Value ?? string.Empty : code.Value + " " + label;
        }

        private static string GetTypeLabel(RepresentationType type)
        {
            // Unmapped representation types fall back to the enum member name.
            return type switch
            {
                RepresentationType.Text => ReportingStrings.Text,
                RepresentationType.Numeric => ReportingStrings.Numeric,
                RepresentationType.Code => ReportingStrings.SingleChoice,
                RepresentationType.MultipleChoice => ReportingStrings.YesNoFlag,
                RepresentationType.DateTime => ReportingStrings.DateTimeShort,
                RepresentationType.Category => ReportingStrings.Category,
                RepresentationType.Unknown => ReportingStrings.NoneLabel,
                _ => type.ToString()
            };
        }
    }
}
