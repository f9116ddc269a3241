using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Comparison.Tests;

public class ComparisonTests
{
    private static readonly Guid CodeListId = new("6a3b6f9e-2d4c-4e8a-9a51-0d2f1c7b8e01");
    private static readonly Guid InstrumentId = new("6a3b6f9e-2d4c-4e8a-9a51-0d2f1c7b8e02");

    public ComparisonTests()
    {
        MultilingualString.CurrentCulture = "en";
        IdentifiableBase.DefaultAgencyId = "int.example";
    }

    private static Guid Id(int n) => new($"00000000-0000-0000-0000-{n:D12}");

    private static T Versioned<T>(T item, Guid id, long version) where T : IVersionable
    {
        item.Identifier = id;
        item.Version = version;
        return item;
    }

    private static CodeList CodeList(long version, params (string Value, string Label, long CategoryVersion)[] codes)
    {
        var codeList = Versioned(new CodeList(), CodeListId, version);
        codeList.ItemName["en"] = "Agreement";
        foreach (var (value, label, categoryVersion) in codes)
        {
            var category = Versioned(new Category(), Id(100 + int.Parse(value)), categoryVersion);
            category.Label["en"] = label;
            codeList.Codes.Add(new Code { Value = value, Category = category });
        }
        return codeList;
    }

    private static QuestionActivity Ask(int n, string text)
    {
        var question = Versioned(new Question(), Id(200 + n), 1);
        question.ItemName["en"] = "Q" + n;
        question.QuestionText["en"] = text;
        var activity = Versioned(new QuestionActivity(), Id(n), 1);
        activity.Question = question;
        return activity;
    }

    private static Instrument Survey(long version, params ActivityBase[] activities)
    {
        var instrument = Versioned(new Instrument(), InstrumentId, version);
        instrument.ItemName["en"] = "Household survey";
        instrument.Sequence = Versioned(new CustomSequenceActivity(), Id(900), version);
        foreach (var activity in activities)
        {
            instrument.Sequence.Activities.Add(activity);
        }
        return instrument;
    }

    private static CustomSequenceActivity Section(string name, params ActivityBase[] activities)
    {
        var section = Versioned(new CustomSequenceActivity(), Id(500), 1);
        section.ItemName["en"] = name;
        foreach (var activity in activities)
        {
            section.Activities.Add(activity);
        }
        return section;
    }

    private static StatementActivity Statement(int n, string text)
    {
        var statement = Versioned(new StatementActivity(), Id(n), 1);
        statement.ItemName["en"] = "S" + n;
        statement.StatementText["en"] = text;
        return statement;
    }

    private static ComparisonResult CompareSurveys()
    {
        var oldSurvey = Survey(1, Ask(1, "How old are you?"), Ask(2, "Where do you live?"), Statement(3, "Thank you."),
            Section("Work", Ask(4, "Do you work?")));
        var newSurvey = Survey(2, Ask(2, "Where do you live?"), Ask(1, "How old are you today?"), Section("Work"),
            Ask(4, "Do you work?"), Ask(5, "Do you study?"));
        return new ItemComparer().Compare(oldSurvey, newSurvey);
    }

    private static ChangeNode Node(ComparisonResult result, int n) => result.AllNodes.Single(x => x.Identifier == Id(n));

    [Fact]
    public void ComparingTwoInstrumentVersionsFindsEveryKindOfChange()
    {
        var result = CompareSurveys();

        Assert.True(result.HasChanges);
        Assert.Equal(ChangeKind.Added, Node(result, 5).Kind);
        Assert.Equal(ChangeKind.Removed, Node(result, 3).Kind);

        var reordered = Node(result, 2);
        Assert.Equal(ChangeKind.Moved, reordered.Kind);
        Assert.False(reordered.Move.IsReparent);
        var reparented = Node(result, 4);
        Assert.Equal(ChangeKind.Moved, reparented.Kind);
        Assert.True(reparented.Move.IsReparent);
        Assert.Equal("Work", reparented.Move.OldParentLabel);

        var edited = Node(result, 1);
        Assert.Equal(ChangeKind.Modified, edited.Kind);
        var text = Assert.Single(edited.FieldChanges);
        Assert.Equal(("Question text", FieldChangeKind.Modified, FieldChangeStyle.Text), (text.FieldName, text.Kind, text.Style));
        Assert.Equal("How old are you today?", text.NewValue);

        Assert.Equal((1, 1, 1, 2), (result.Summary.AddedCount, result.Summary.RemovedCount, result.Summary.ModifiedCount, result.Summary.MovedCount));
        Assert.True(result.Root.HasChangesInSubtree);
    }

    [Fact]
    public void ComparingTwoCodeListVersionsReportsOptionChanges()
    {
        var oldList = CodeList(1, ("1", "Agree", 1), ("2", "Disagree", 1), ("3", "Don't know", 1));
        var newList = CodeList(2, ("1", "Agree", 1), ("2", "Strongly disagree", 2), ("9", "Refused", 1));

        var result = new ItemComparer().Compare(oldList, newList);

        Assert.Equal(ChangeKind.Modified, result.Root.Kind);
        var codes = Assert.Single(result.Root.FieldChanges, x => x.FieldName == "Codes");
        Assert.Equal(FieldChangeStyle.Options, codes.Style);
        Assert.Null(codes.OldValue);
        Assert.Equal(new[] { (FieldChangeKind.Modified, "2"), (FieldChangeKind.Added, "9"), (FieldChangeKind.Removed, "3") },
            codes.OptionChanges.Select(x => (x.Kind, x.Value)));
        Assert.Equal("Strongly disagree", codes.OptionChanges[0].NewLabel);
    }

    [Fact]
    public void CodeListsDifferingOnlyInOrderReportAReordering()
    {
        var oldList = CodeList(1, ("1", "Agree", 1), ("2", "Disagree", 1));
        var newList = CodeList(2, ("2", "Disagree", 1), ("1", "Agree", 1));

        var change = Assert.Single(new ItemComparer().Compare(oldList, newList).Root.FieldChanges);

        Assert.Equal(("Codes order", FieldChangeStyle.Value), (change.FieldName, change.Style));
        Assert.Equal(("Agree, Disagree", "Disagree, Agree"), (change.OldValue, change.NewValue));
    }

    [Fact]
    public void ComparingTwoOtherMaterialSchemeVersionsFindsAnAddedMaterial()
    {
        OtherMaterialScheme Scheme(long version, int materials)
        {
            var scheme = Versioned(new OtherMaterialScheme(), Id(600), version);
            for (var n = 1; n <= materials; n++)
            {
                scheme.OtherMaterialsInScheme.Add(Versioned(new OtherMaterial(), Id(600 + n), 1));
            }
            return scheme;
        }

        var result = new ItemComparer().Compare(Scheme(1, 1), Scheme(2, 2));

        Assert.Equal(ChangeKind.Added, Node(result, 602).Kind);
    }

    [Fact]
    public void ItemsOfDifferentTypesAreNotCompared()
    {
        Assert.Throws<InvalidOperationException>(() => new ItemComparer().Compare(CodeList(1), Survey(1)));
    }

    [Fact]
    public async Task TwoVersionsLoadedFromARepositoryAreCompared()
    {
        var client = new InMemoryRepositoryClient();
        var oldList = CodeList(1, ("1", "Agree", 1), ("2", "Disagree", 1));
        var newList = CodeList(2, ("1", "Agree", 1), ("2", "Strongly disagree", 2));
        var stored = new Collection<IVersionable> { oldList, newList };
        foreach (var code in oldList.Codes.Concat(newList.Codes))
        {
            if (!stored.Any(x => x.CompositeId == code.Category.CompositeId))
            {
                stored.Add(code.Category);
            }
        }
        client.RegisterItems(stored, new CommitOptions());

        // The later version given first is still loaded as the new side.
        var pair = await ItemComparisonLoader.LoadAsync(client, newList.CompositeId, oldList.CompositeId, null, CancellationToken.None);

        Assert.Empty(pair.MissingItems);
        Assert.Equal((1L, 2L), (pair.OldItem.Version, pair.NewItem.Version));
        var codes = Assert.Single(new ItemComparer().Compare(pair.OldItem, pair.NewItem).Root.FieldChanges, x => x.FieldName == "Codes");
        var reworded = Assert.Single(codes.OptionChanges);
        Assert.Equal(("Disagree", "Strongly disagree"), (reworded.OldLabel, reworded.NewLabel));
    }

    [Fact]
    public void LoadingAnItemTheRepositoryLacksFails()
    {
        var missing = new IdentifierTriple(CodeListId, 7, "int.example");

        Assert.Throws<InvalidOperationException>(() => ItemComparisonLoader.LoadItem(new InMemoryRepositoryClient(), missing, false, null));
    }

    [Fact]
    public void ChangesAreAttributedToTheItemsTheyTouch()
    {
        var result = CompareSurveys();
        var index = ChangeAttributionIndex.Build(result);

        // The question item behind an activity leads to the activity's change.
        Assert.Contains(Node(result, 1), index.NodesFor(Id(201), false));
        // Additions and removals also count against the sequence that holds them.
        var underTopSequence = index.NodesFor(Id(900), false);
        Assert.Contains(Node(result, 5), underTopSequence);
        Assert.Contains(Node(result, 3), underTopSequence);
        Assert.DoesNotContain(Node(result, 1), underTopSequence);

        var unattributed = index.UnattributedChangedNodes(new HashSet<Guid> { Id(900) });
        Assert.Equal(new[] { Node(result, 1) }, unattributed);
    }
}
