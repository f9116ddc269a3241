using Ixvoria.Renbetra.Model.DifferenceDetection;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Tests;

public class VersionableTests
{
    [Fact]
    public void EditsMarkTheItemDirtyAndTheGathererCollectsItWithItsAncestors()
    {
        var root = new OtherMaterial();
        var child = new OtherMaterial();
        var grandchild = new OtherMaterial();
        var other = new OtherMaterial();
        // The clean sibling comes first, so a visitor that kept it on its path would mark it too.
        root.AddChild(other);
        root.AddChild(child);
        child.AddChild(grandchild);
        root.Accept(new GraphDirtyMarker(false));
        Assert.False(root.IsDirty || child.IsDirty || grandchild.IsDirty);

        // Publishing is bookkeeping: it neither marks the item dirty nor gets undone by it.
        grandchild.IsPublished = true;
        Assert.True(grandchild.IsPublished && !grandchild.IsDirty);
        grandchild.Version = 2;
        Assert.False(grandchild.IsDirty);
        grandchild.MimeType = "text/plain";
        Assert.True(grandchild.IsDirty);
        Assert.False(root.IsDirty);

        var gatherer = new DirtyItemGatherer(false, true);
        root.Accept(gatherer);

        Assert.Equal(new IVersionable[] { grandchild, child, root }, gatherer.DirtyItems);
        Assert.True(root.IsDirty);
        Assert.False(other.IsDirty);
    }

    [Fact]
    public void AVisitEndsOnAGraphThatReferencesItself()
    {
        var root = new OtherMaterial();
        var child = new OtherMaterial();
        root.AddChild(child);
        child.AddChild(root);

        var gatherer = new DirtyItemGatherer(true);
        root.Accept(gatherer);

        Assert.Equal(2, gatherer.DirtyItems.Count);
        Assert.Throws<InvalidOperationException>(() => root.AddChild(new DublinCoreHolder()));
    }

    [Fact]
    public void AChangedTranslationIsReportedBetweenTwoVersions()
    {
        var first = new OtherMaterial { MimeType = "text/plain" };
        first.Description["en"] = "<p>Codebook</p>";
        first.Description["fr"] = "Livre de codes";
        var second = new OtherMaterial { CompositeId = new IdentifierTriple(first.Identifier, 2, first.AgencyId), MimeType = "text/plain" };
        second.Description["en"] = "<p>Codebook, revised</p>";
        second.Description["de"] = "Codebuch";

        var diffs = new GenericDifferenceDetector().DetectDifferences(first, second).Diffs;

        var changed = Assert.Single(diffs, x => x.DifferenceType == DifferenceType.Changed);
        Assert.Equal("Description (en)", changed.PropertyName);
        Assert.Equal("Codebook, revised", changed.NewValue);
        Assert.Contains(diffs, x => x.DifferenceType == DifferenceType.Removed && x.PropertyName == "Description (fr)");
        Assert.Contains(diffs, x => x.DifferenceType == DifferenceType.Added && x.PropertyName == "Description (de)");
        Assert.Equal(3, diffs.Count);
    }

    [Fact]
    public void AChangedUserIdIsReportedWhenAnItemHoldsTwoOfOneType()
    {
        var first = new OtherMaterial();
        first.UserIds.Add(new UserId("DOI", "10.1/a"));
        first.UserIds.Add(new UserId("DOI", "10.1/b"));
        var second = new OtherMaterial { CompositeId = new IdentifierTriple(first.Identifier, 2, first.AgencyId) };
        second.UserIds.Add(new UserId("DOI", "10.1/a"));
        second.UserIds.Add(new UserId("DOI", "10.1/c"));

        var diffs = new GenericDifferenceDetector().DetectDifferences(first, second).Diffs;

        var changed = Assert.Single(diffs, x => x.PropertyName.StartsWith("UserIDs"));
        Assert.Equal(DifferenceType.Changed, changed.DifferenceType);
        Assert.Equal("10.1/c", changed.NewValue);
    }

    /// <summary>
    /// A versionable that the base AddChild does not accept.
    /// </summary>
    private sealed class DublinCoreHolder : VersionableBase
    {
        public override Guid ItemType => Guid.Empty;
    }
}
