using System.Xml.Linq;
using Ixvoria.Renbetra.Commands.DifferenceDetection;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Sdmx.Converters;
using Ixvoria.Renbetra.Model.Ddi.Sdmx.Serialization;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.DifferenceDetection;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Tests;

public class DdiModelTests
{
    public DdiModelTests()
    {
        MultilingualString.CurrentCulture = "en";
        IdentifiableBase.DefaultAgencyId = "int.example";
    }

    private static QualityStatementItem Item(string name, string text, Concept parent = null, bool official = false)
    {
        var concept = new Concept();
        concept.ItemName["en"] = name;
        concept.Label["en"] = name + " label";
        if (parent == null)
        {
            concept.UserIds.Add(new UserId("SIMS-ID", name));
        }
        else
        {
            concept.SubclassOf.Add(parent);
        }

        if (official)
        {
            concept.CustomFields.Add(new CustomField { DefinedTypeId = new Guid("496a8253-4911-4334-b640-df3df8c1d1a0"), StringValue = "yes" });
        }

        var item = new QualityStatementItem { ComplianceConcept = concept };
        item.ComplianceDescription["en"] = text;
        return item;
    }

    [Fact]
    public void SimsReportNestsOfficialConceptsAndInlinesTheOthers()
    {
        var statement = new QualityStatement();
        var contact = Item("S_1", "Statistics office");
        statement.Items.Add(contact);
        statement.Items.Add(Item("S_1_1", "Central office", contact.ComplianceConcept, official: true));
        statement.Items.Add(Item("Note", "Open on weekdays", contact.ComplianceConcept));
        statement.Items.Add(Item("Unlisted", "Has no SIMS id", new Concept()));

        var metadata = new QualityStatementToSimsConverter().Convert(statement, "default");
        var xml = new Sdmx21Serializer().Serialize(metadata);

        Assert.Equal("SIMS_MSD", metadata.Header.Structure.Ref.Id);
        var root = Assert.Single(metadata.MetadataSet.Report.AttributeSet.ReportedAttributes);
        Assert.Equal("S_1", root.Id);
        Assert.StartsWith("Statistics office", root.Value);
        Assert.Contains("Note label\n----------\n\nOpen on weekdays", root.Value.Replace("\r\n", "\n"));
        Assert.Equal("S_1_1", Assert.Single(root.AttributeSet.ReportedAttributes).Id);
        XNamespace md = "http://www.SDMX.org/resources/SDMXML/schemas/v2_1/metadata";
        Assert.Equal(new[] { "S_1", "S_1_1" }, xml.Descendants(md + "ReportedAttribute").Select(e => (string)e.Attribute("id")));
        Assert.Equal(md + "Report", xml.Descendants(md + "AttributeSet").First().Parent.Name);
    }

    private static CodeList Codes(params (string Value, string Label)[] codes)
    {
        var codeList = new CodeList();
        codeList.Label["en"] = "Sex";
        foreach (var (value, label) in codes)
        {
            var category = new Category();
            category.Label["en"] = label;
            codeList.Codes.Add(new Code { Value = value, Category = category });
        }

        return codeList;
    }

    [Fact]
    public void CodeListDifferencesMatchCodesByValue()
    {
        var oldList = Codes(("1", "Male"), ("2", "Female"), ("9", "Unknown"));
        var newList = Codes(("1", "Male"), ("2", "Woman"), ("3", "Other"));

        var result = new VersionableDifferenceDetector().DetectDifferences(oldList, newList);

        Assert.Contains(result.Diffs, d => d.DifferenceType == DifferenceType.Removed && d.PropertyName == "Codes");
        var added = Assert.Single(result.Diffs, d => d.DifferenceType == DifferenceType.Added);
        Assert.Same(newList.Codes[2].Category, added.AddedItem);
        Assert.Contains(result.Diffs, d => d.DifferenceType == DifferenceType.Changed && d.NewValue == "Woman" && d.OldValue == "Female");
        Assert.DoesNotContain(result.Diffs, d => d.OldValue == "Male" || d.NewValue == "Male");
    }

    [Fact]
    public void ItemLabelsComeFromTheItemStrings()
    {
        Assert.Equal("Variable", DdiItemType.GetLabelForItemType(DdiItemType.Variable));
        Assert.Equal("Code Lists", DdiItemType.GetPluralLabelForItemType(DdiItemType.CodeList));
        Assert.Equal("Categories", DdiItemType.GetEnglishPluralLabelForItemType(DdiItemType.Category));
        Assert.Equal("Unnamed Code List", new CodeList().GetBaseFileNameForItem());
    }
}
