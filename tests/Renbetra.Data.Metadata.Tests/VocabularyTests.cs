using System.Text;
using Renbetra.Data.Metadata.Vocabularies;

namespace Renbetra.Data.Metadata.Tests;

public class VocabularyTests
{
    [Fact]
    public void SkosRdfXmlIsReadIntoAHierarchy()
    {
        const string rdf = """
            <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#" xmlns:skos="http://www.w3.org/2004/02/skos/core#" xmlns:dct="http://purl.org/dc/terms/">
              <skos:ConceptScheme rdf:about="https://example.org/modes">
                <dct:title xml:lang="en">Collection modes</dct:title>
                <skos:hasTopConcept rdf:resource="https://example.org/modes/interview"/>
              </skos:ConceptScheme>
              <skos:Concept rdf:about="https://example.org/modes/phone">
                <skos:prefLabel xml:lang="en">Telephone interview</skos:prefLabel>
                <skos:notation>T</skos:notation>
                <skos:broader rdf:resource="https://example.org/modes/interview"/>
                <skos:inScheme rdf:resource="https://example.org/modes"/>
              </skos:Concept>
              <skos:Concept rdf:about="https://example.org/modes/interview">
                <skos:prefLabel xml:lang="en">Interview</skos:prefLabel>
                <skos:prefLabel xml:lang="de">Befragung</skos:prefLabel>
                <skos:inScheme rdf:resource="https://example.org/modes"/>
              </skos:Concept>
            </rdf:RDF>
            """;

        var scheme = SkosRdfXmlReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(rdf)));

        Assert.Equal("https://example.org/modes", scheme.Uri);
        Assert.Equal("Collection modes", scheme.DisplayTitle("en"));
        // Each parent is followed by its subtree, whatever the document order.
        Assert.Equal(["https://example.org/modes/interview", "https://example.org/modes/phone"], scheme.Concepts.Select(concept => concept.Uri));
        var phone = scheme.FindByNotation("T");
        Assert.NotNull(phone);
        Assert.Equal(1, phone.Depth);
        Assert.Equal("Befragung", scheme.FindParent(phone)!.Label["de"]);
    }

    [Fact]
    public void CsvVocabularyIsReadWithLocalizedColumns()
    {
        const string csv = """
            notation,label,label [locale=fr],parent
            1,Employed,Employé,
            11,Full time,Temps plein,1
            """;

        var scheme = VocabularyCsvReader.Read(new StringReader(csv), "https://example.org/work", "Work status");

        Assert.Equal(2, scheme.Concepts.Count);
        Assert.Equal("Temps plein", scheme.FindByNotation("11")!.Label["fr"]);
        Assert.Equal("1", scheme.FindByNotation("11")!.Broader);
    }

    [Fact]
    public void CsvVocabularyWithoutAKeyColumnIsRejected()
    {
        Assert.Throws<InvalidDataException>(() => VocabularyCsvReader.Read(new StringReader("label\nEmployed\n"), "https://example.org/work", "Work"));
    }
}
