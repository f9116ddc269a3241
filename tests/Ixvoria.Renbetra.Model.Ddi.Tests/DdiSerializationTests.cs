using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Tests;

/// <summary>
/// Builds a small study (one data file, a coded and a numeric variable) and sends it through the
/// serializers and readers the program uses.
/// </summary>
public class DdiSerializationTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("ddi-tests").FullName;

    public DdiSerializationTests()
    {
        MultilingualString.CurrentCulture = "en";
        IdentifiableBase.DefaultAgencyId = "int.example";
    }

    public void Dispose() => Directory.Delete(directory, true);

    internal static StudyUnit BuildStudy()
    {
        var study = new StudyUnit();
        study.DublinCoreMetadata.Title["en"] = "Health survey";
        var physicalInstance = new PhysicalInstance();
        physicalInstance.DublinCoreMetadata.Title["en"] = "health.csv";
        study.PhysicalInstances.Add(physicalInstance);
        var relationship = new DataRelationship();
        physicalInstance.DataRelationships.Add(relationship);
        var record = new LogicalRecord();
        relationship.LogicalRecords.Add(record);

        var codeList = new CodeList();
        codeList.Label["en"] = "Sex";
        foreach (var (value, label) in new[] { ("1", "Male"), ("2", "Female") })
        {
            var category = new Category();
            category.Label["en"] = label;
            codeList.Codes.Add(new Code { Value = value, Category = category });
        }

        var sex = new Variable();
        sex.ItemName["en"] = "sex";
        sex.Label["en"] = "Sex of respondent";
        sex.CodeRepresentation = new CodeDomain { Codes = codeList };
        var age = new Variable();
        age.ItemName["en"] = "age";
        age.Label["en"] = "Age in years";
        age.NumericRepresentation = new NumericDomain();
        record.VariablesInRecord.Add(sex);
        record.VariablesInRecord.Add(age);
        return study;
    }

    private static void AssertSameStudy(StudyUnit expected, StudyUnit actual)
    {
        Assert.Equal(expected.Identifier, actual.Identifier);
        Assert.Equal("Health survey", actual.DublinCoreMetadata.Title["en"]);
        var record = actual.PhysicalInstances.Single().DataRelationships.Single().LogicalRecords.Single();
        Assert.Equal(new[] { "sex", "age" }, record.VariablesInRecord.Select(v => v.ItemName["en"]));
        Assert.Equal("Age in years", record.VariablesInRecord[1].Label["en"]);
        Assert.NotNull(record.VariablesInRecord[1].NumericRepresentation);
        var codes = record.VariablesInRecord[0].CodeRepresentation.Codes.Codes;
        Assert.Equal(new[] { "1", "2" }, codes.Select(c => c.Value));
        Assert.Equal(new[] { "Male", "Female" }, codes.Select(c => c.Category.Label["en"]));
    }

    private static StudyUnit FindStudy(FragmentInstance fragments, Guid id) =>
        fragments.Items.OfType<StudyUnit>().Single(s => s.Identifier == id);

    [Fact]
    public void Ddi33FragmentRoundTripsTheStudy()
    {
        var study = BuildStudy();
        var fragment = new Ddi33Serializer().SerializeAsFragment(study);
        Assert.Equal(XName.Get("FragmentInstance", "ddi:instance:3_3"), fragment.Name);

        var read = new Ddi33Deserializer().LoadFragments(new XDocument(fragment));

        AssertSameStudy(study, FindStudy(read, study.Identifier));
    }

    [Fact]
    public void Ddi33FragmentKeepsTheSizeOfOtherMaterialAboveTwoGigabytes()
    {
        var scheme = new OtherMaterialScheme();
        scheme.OtherMaterialsInScheme.Add(new OtherMaterial { SizeInBytes = 3_000_000_000 });
        var fragment = new Ddi33Serializer().SerializeAsFragment(scheme);

        var read = new Ddi33Deserializer().LoadFragments(new XDocument(fragment));

        Assert.Equal(3_000_000_000, read.Items.OfType<OtherMaterial>().Single().SizeInBytes);
    }

    [Fact]
    public void Ddi32FragmentRoundTripsTheStudy()
    {
        var study = BuildStudy();
        var fragment = new Ddi32Serializer().SerializeAsFragment(study);
        Assert.Equal(XName.Get("FragmentInstance", "ddi:instance:3_2"), fragment.Name);

        var read = new Ddi32Deserializer().LoadFragments(new XDocument(fragment));

        AssertSameStudy(study, FindStudy(read, study.Identifier));
    }

    [Fact]
    public void Ddi32FragmentWritesThePhysicalInstanceVariableGroupsOnceWithoutChangingTheItem()
    {
        var study = BuildStudy();
        var physicalInstance = study.PhysicalInstances[0];
        physicalInstance.VariableGroups.Add(new VariableGroup());
        new Ddi32Serializer().SerializeAsFragment(study);

        var read = new Ddi32Deserializer().LoadFragments(new XDocument(new Ddi32Serializer().SerializeAsFragment(study)));

        Assert.Empty(physicalInstance.CustomFields);
        Assert.Single(read.Items.OfType<PhysicalInstance>().Single().VariableGroups);
    }

    [Fact]
    public void RecordLayoutsKeepTheRegionOfACultureWithoutItsOwnLocaleId()
    {
        // "en-DE" has no locale id of its own, so its region is found from its name.
        var study = BuildStudy();
        var layout = new RecordLayout();
        layout.DataItems.Add(new DataItem { Variable = study.PhysicalInstances[0].DataRelationships[0].LogicalRecords[0].VariablesInRecord[1], CultureOfData = new CultureInfo("en-DE"), StorageFormat = "text" });
        var physicalProduct = new PhysicalProduct();
        physicalProduct.RecordLayoutSchemes.Add(new RecordLayoutScheme());
        physicalProduct.RecordLayoutSchemes[0].RecordLayouts.Add(layout);
        study.PhysicalProducts.Add(physicalProduct);

        var read = new Ddi32Deserializer().LoadFragments(new XDocument(new Ddi32Serializer().SerializeAsFragment(layout)));
        var instance = new DdiInstance();
        instance.StudyUnits.Add(study);
        var ddi31 = new DDIWorkflowSerializer { UseConciseBoundedDescription = false }.Serialize(instance);

        Assert.Equal("en-DE", read.Items.OfType<RecordLayout>().Single().DataItems.Single().CultureOfData.Name);
        Assert.Equal("DE", ddi31.GetElementsByTagName("LocaleOfData", "*").Cast<XmlElement>().Single().InnerText);
    }

    [Fact]
    public void Ddi31WritesAndReadsTheStudy()
    {
        // DDI 3.1 keeps variables, code schemes and categories in a logical product.
        var study = BuildStudy();
        var record = study.PhysicalInstances[0].DataRelationships[0].LogicalRecords[0];
        var codeList = record.VariablesInRecord[0].CodeRepresentation.Codes;
        var logical = new LogicalProduct();
        var variables = new VariableScheme();
        variables.Variables.Add(record.VariablesInRecord[0]);
        variables.Variables.Add(record.VariablesInRecord[1]);
        var categories = new CategoryScheme();
        foreach (var code in codeList.Codes)
        {
            categories.Categories.Add(code.Category);
        }

        logical.VariableSchemes.Add(variables);
        logical.CodeLists.Add(codeList);
        logical.CategorySchemes.Add(categories);
        study.LogicalProducts.Add(logical);
        var fileIdentification = new DataFileIdentification { Uri = new Uri("file:///data/health.csv") };
        study.PhysicalInstances[0].FileIdentifications.Add(fileIdentification);
        var instance = new DdiInstance();
        instance.StudyUnits.Add(study);
        var file = Path.Combine(directory, "study31.xml");
        new DDIWorkflowSerializer { UseConciseBoundedDescription = false }.Serialize(instance).Save(file);

        var read = new DDIWorkflowDeserializer().LoadDdiFile(file).StudyUnits.Single();

        Assert.Equal(study.Identifier, read.Identifier);
        Assert.Equal("Health survey", read.DublinCoreMetadata.Title["en"]);
        Assert.Equal(fileIdentification.Identifier, read.PhysicalInstances.Single().FileIdentifications.Single().Identifier);
        var readLogical = read.LogicalProducts.Single();
        var readVariables = readLogical.VariableSchemes.Single().Variables;
        Assert.Equal(new[] { "sex", "age" }, readVariables.Select(v => v.ItemName["en"]));
        Assert.Equal("Age in years", readVariables[1].Label["en"]);
        var codes = readVariables[0].CodeRepresentation.Codes.Codes;
        Assert.Equal(new[] { "1", "2" }, codes.Select(c => c.Value));
        Assert.Equal(new[] { "Male", "Female" }, codes.Select(c => c.Category.Label["en"]));
    }

    [Fact]
    public void Ddi31KeepsTheCountryOfAnOrganizationLocation()
    {
        var organization = new Organization();
        organization.Locations.Add(new Location { Country = new Country { CountryName = "Norway", Iso2LetterCountryCode = "NO" } });
        var scheme = new OrganizationScheme();
        scheme.Organizations.Add(organization);
        var package = new ResourcePackage();
        package.OrganizationSchemes.Add(scheme);
        var instance = new DdiInstance();
        instance.ResourcePackages.Add(package);
        var file = Path.Combine(directory, "organizations31.xml");
        new DDIWorkflowSerializer { UseConciseBoundedDescription = false }.Serialize(instance).Save(file);

        var read = new DDIWorkflowDeserializer().LoadDdiFile(file).ResourcePackages.Single().OrganizationSchemes.Single();

        var country = read.Organizations.Single().Locations.Single().Country;
        Assert.Equal(("Norway", "NO"), (country.CountryName, country.Iso2LetterCountryCode));
    }

    [Fact]
    public void Ddi31ReadsAFileIdentificationWithoutUri()
    {
        var instance = new DdiInstance();
        instance.StudyUnits.Add(BuildStudy());
        var document = new DDIWorkflowSerializer { UseConciseBoundedDescription = false }.Serialize(instance);
        var uri = document.GetElementsByTagName("URI", "ddi:physicalinstance:3_1")[0];
        uri.ParentNode.RemoveChild(uri);
        var file = Path.Combine(directory, "nouri31.xml");
        document.Save(file);

        var read = new DDIWorkflowDeserializer().LoadDdiFile(file).StudyUnits.Single();

        Assert.Null(read.PhysicalInstances.Single().FileIdentifications.Single().Uri);
    }

    [Fact]
    public void Ddi31ReadsTitlesHoldingCdataOrComments()
    {
        var instance = new DdiInstance();
        instance.StudyUnits.Add(BuildStudy());
        var document = new DDIWorkflowSerializer { UseConciseBoundedDescription = false }.Serialize(instance);
        var titles = document.GetElementsByTagName("Title", "ddi:reusable:3_1");
        titles[0].InnerXml = "<div class=\"multi-audience\"><!-- public --><div class=\"audience-public\"><![CDATA[Survey]]></div></div>";
        titles[1].InnerXml = "<![CDATA[Health & survey]]>";
        titles[2].InnerXml = "<!-- file -->health.csv";
        var file = Path.Combine(directory, "cdata31.xml");
        document.Save(file);

        var readInstance = new DDIWorkflowDeserializer().LoadDdiFile(file);
        var read = readInstance.StudyUnits.Single();

        Assert.Equal("Survey", readInstance.DublinCoreMetadata.Title.GetString("en", "public", false));
        Assert.Equal("Health & survey", read.DublinCoreMetadata.Title["en"]);
        Assert.Contains("health.csv", read.PhysicalInstances.Single().DublinCoreMetadata.Title["en"]);
    }

    [Fact]
    public void Ddi31PostProcessingWritesSchemeReferencesWithSourceIds()
    {
        var file = Path.Combine(directory, "sourceids31.xml");
        File.WriteAllText(file, """
            <ddi:DDIInstance id="instance" agency="int.example" version="1.0.0" xmlns:ddi="ddi:instance:3_1" xmlns:r="ddi:reusable:3_1" xmlns:l="ddi:logicalproduct:3_1">
              <l:VariableScheme id="variables" agency="int.example" version="1.0.0"><l:Variable id="age" /></l:VariableScheme>
              <l:VariableReference isReference="true"><r:ID>age</r:ID></l:VariableReference>
            </ddi:DDIInstance>
            """);

        new DDIWorkflowSerializer().PostProcessReferences(file);

        var scheme = XDocument.Load(file).Descendants(XName.Get("Scheme", "ddi:reusable:3_1")).Single();
        Assert.Equal("variables", scheme.Element(XName.Get("ID", "ddi:reusable:3_1")).Value);
    }

    [Fact]
    public void Codebook25WritesAndReadsTheStudy()
    {
        var instance = new DdiInstance();
        instance.StudyUnits.Add(BuildStudy());
        instance.StudyUnits[0].Coverage.TopicalCoverage.Subjects.Add(new CodeValue("Health"));
        var file = Path.Combine(directory, "codebook.xml");
        var document = new Ddi2Serializer().GetDdi2(instance);
        Assert.Equal(XName.Get("codeBook", "ddi:codebook:2_5"), document.Root.Name);
        document.Save(file);

        var read = new Ddi2Deserializer(file, "int.example", "en").Import();

        var study = read.StudyUnits.Single();
        Assert.Equal("Health survey", study.DublinCoreMetadata.Title["en"]);
        Assert.Equal("Health", Assert.Single(study.Coverage.TopicalCoverage.Subjects).Value);
        var variables = study.PhysicalInstances.Single().DataRelationships.Single().LogicalRecords.Single().VariablesInRecord;
        Assert.Equal(new[] { "sex", "age" }, variables.Select(v => v.ItemName["en"]));
        Assert.Equal("Sex of respondent", variables[0].Label["en"]);
        var codes = variables[0].CodeRepresentation.Codes.Codes;
        Assert.Equal(new[] { "1", "2" }, codes.Select(c => c.Value));
        Assert.Equal(new[] { "Male", "Female" }, codes.Select(c => c.Category.Label["en"]));
    }

    private string WriteStudy(DdiFileFormat format)
    {
        var study = BuildStudy();
        var file = Path.Combine(directory, format + ".xml");
        switch (format)
        {
            case DdiFileFormat.Ddi33Fragment:
                new Ddi33Serializer().SerializeFragments(file, study);
                break;
            case DdiFileFormat.Ddi32Fragment:
                new Ddi32Serializer().SerializeFragments(file, study);
                break;
            default:
                var instance = new DdiInstance();
                instance.StudyUnits.Add(study);
                new Ddi2Serializer().GetDdi2(instance).Save(file);
                break;
        }

        return file;
    }

    [Theory]
    [InlineData(DdiFileFormat.Ddi33Fragment)]
    [InlineData(DdiFileFormat.Ddi32Fragment)]
    [InlineData(DdiFileFormat.Ddi25)]
    public void DdiReaderOpensEachFormat(DdiFileFormat format)
    {
        using var reader = DdiReader.Create(WriteStudy(format));

        Assert.True(reader.Read(out var fragments, out var messages), string.Join("\n", messages.Select(m => m.Text)));

        Assert.Equal(format, reader.Format);
        Assert.DoesNotContain(messages, m => m.Type == MessageType.Error);
        Assert.Equal(new[] { "age", "sex" }, fragments.Items.OfType<Variable>().Select(v => v.ItemName["en"]).Order());
    }

    [Fact]
    public void ValidatorAcceptsWrittenDocumentsAndReportsBrokenOnes()
    {
        var file = WriteStudy(DdiFileFormat.Ddi33Fragment);
        var valid = new DdiValidator(file);
        Assert.True(valid.Validate());
        Assert.Equal(DdiFileFormat.Ddi33Fragment, valid.FileFormat);
        Assert.Empty(valid.Errors);
        Assert.Empty(valid.Warnings);

        var broken = XDocument.Load(file);
        var version = broken.Root.Element(XName.Get("TopLevelReference", "ddi:instance:3_3")).Element(XName.Get("Version", "ddi:reusable:3_3"));
        version.Value = "one";
        broken.Save(file);

        var validator = new DdiValidator(file);
        Assert.False(validator.Validate());
        var error = Assert.Single(validator.Errors);
        Assert.Contains("Version", error.Message);
        Assert.Contains(validator.ResultMessages, m => m.Type == MessageType.Error && m.Text.StartsWith("Error: at "));
    }

    [Fact]
    public void Codebook25KeepsTheValueRangeAndDecimalStatisticsUnderACommaCulture()
    {
        var study = BuildStudy();
        var physicalInstance = study.PhysicalInstances[0];
        var age = physicalInstance.DataRelationships[0].LogicalRecords[0].VariablesInRecord[1];
        age.NumericRepresentation.NumericType = "Decimal";
        age.NumericRepresentation.DecimalPositions = 1;
        var statistic = new VariableStatistic { VariableReference = age };
        foreach (var (type, value) in new[] { (SummaryStatisticType.Minimum, 18), (SummaryStatisticType.Maximum, 90), (SummaryStatisticType.Mean, 42.5) })
        {
            statistic.SummaryStatistics.Add(new SummaryStatistic { SummaryStatisticType = type.ToString(), Value = value });
        }

        physicalInstance.Statistics.Add(statistic);
        var instance = new DdiInstance();
        instance.StudyUnits.Add(study);
        var file = Path.Combine(directory, "statistics.xml");
        new Ddi2Serializer().GetDdi2(instance).Save(file);

        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var read = new Ddi2Deserializer(file, "int.example", "en").Import().StudyUnits.Single().PhysicalInstances.Single();

            var readAge = read.DataRelationships.Single().LogicalRecords.Single().VariablesInRecord[1];
            Assert.Equal(18m, readAge.NumericRepresentation.Low);
            Assert.Equal(90m, readAge.NumericRepresentation.High);
            Assert.Equal(1, readAge.NumericRepresentation.DecimalPositions);
            var readStatistics = read.Statistics.Single(s => s.VariableReference == readAge).SummaryStatistics;
            Assert.Equal(42.5, readStatistics.Single(s => s.SummaryStatisticType.Value == SummaryStatisticType.Mean.ToString()).Value);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Ddi33FragmentReadsATextWithAnEmptyLanguage()
    {
        var study = BuildStudy();
        var fragment = new Ddi33Serializer().SerializeAsFragment(study);
        var label = fragment.Descendants(XName.Get("Label", "ddi:reusable:3_3")).First(e => e.Value.Contains("Age in years"));
        label.Descendants().Single().SetAttributeValue(XNamespace.Xml + "lang", "");

        var read = new Ddi33Deserializer().LoadFragments(new XDocument(fragment));

        var age = read.Items.OfType<Variable>().Single(v => v.ItemName["en"] == "age");
        Assert.Equal("Age in years", age.Label[""]);
    }

    [Fact]
    public async Task StreamingFragmentReaderReportsADamagedFileInsteadOfWaiting()
    {
        var file = WriteStudy(DdiFileFormat.Ddi33Fragment);
        var text = File.ReadAllText(file);
        File.WriteAllText(file, text[..(text.Length / 2)]);
        using var reader = new StreamingFragmentReader(file);

        async Task ReadAll()
        {
            await foreach (var item in reader.GetItemStreamAsync(true))
            {
            }
        }

        await Assert.ThrowsAsync<XmlException>(() => ReadAll().WaitAsync(TimeSpan.FromSeconds(30)));
    }
}
