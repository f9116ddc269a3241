using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Tests;

public class IdentifierTests
{
    [Fact]
    public void DdiIdentifiersAreNameBasedUuidsOfAgencyAndIdentifier()
    {
        // Expected values are RFC 4122 version 5 UUIDs computed independently of this code.
        Assert.Equal(Guid.Parse("ebc4bd51-b7eb-569a-9f1b-93b749ca47a1"), DeterministicDdiUuid.Create("int.example", "example-study-item"));
        // The agency is case-insensitive, the identifier is not.
        Assert.Equal(DeterministicDdiUuid.Create("int.example", "example-study-item"), DeterministicDdiUuid.Create("INT.Example", "example-study-item"));
        Assert.Equal(Guid.Parse("9b22ff5c-ea65-5d5b-ac4b-656ffbc27f93"), DeterministicDdiUuid.Create("int.example", "Example-Study-Item"));

        IdentifierService.UseDeterministicUuids = true;
        try
        {
            Assert.Equal(Guid.Parse("04e21596-81b9-5741-8536-f53d4d6190f1"), IdentifierService.GetNewIdentifier("survey_q_37"));
            Assert.Equal(DeterministicDdiUuid.Create("int.example", "x"), IdentifierService.GetNewIdentifier("int.example", "x"));
            Assert.NotEqual(IdentifierService.GetNewIdentifier(""), IdentifierService.GetNewIdentifier(""));
        }
        finally
        {
            IdentifierService.UseDeterministicUuids = false;
        }
    }

    [Fact]
    public void TypedIdentifierParsesWhatItWrites()
    {
        var id = new TypedIdTriple(new IdentifierTriple(Guid.NewGuid(), 3, "int.example"), OtherMaterial.OtherMaterialItemType);
        TypedIdTriple parsed = null;

        Assert.True(TypedIdTriple.TryParse(id.ToString(), ref parsed));
        Assert.True(parsed == id);
        Assert.Equal(3, parsed.Version);
        Assert.False(TypedIdTriple.TryParse("int.example:not-a-guid:3:" + Guid.Empty, ref parsed));
        Assert.True(parsed == id);
    }

    [Fact]
    public void NotesAreFoundByItemAndPredicate()
    {
        var item = new IdentifierTriple(Guid.NewGuid(), 1, "int.example");
        var notes = new[]
        {
            new Note(new IdentifierTriple(Guid.NewGuid(), 1, "int.example"), "renbetra:Source", "other item"),
            new Note(item, "renbetra:Target", "target"),
            new Note(item, "renbetra:Source", "source"),
        };

        Assert.Equal("source", notes.GetFirstNoteValue(item, "renbetra:Source"));
        Assert.Null(notes.GetFirstNoteValue(item, "renbetra:Missing"));
        // The DDI 3.1 writer puts Item3 in the relationship description.
        Assert.Equal("renbetra:Target", notes[1].Item3);
    }
}
