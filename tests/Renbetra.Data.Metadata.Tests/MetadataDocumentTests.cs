using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.Metadata.Tests;

public class MetadataDocumentTests
{
    [Fact]
    public void DocumentRoundTripRebuildsTheEntityGraph()
    {
        var column = new DataColumn("sex") { Label = new() { ["en"] = "Sex of respondent" }, DataType = DataType.Int32 };
        var labels = new ValueLabels(DataType.Int32) { Name = "sexes" };
        labels.Values.Add(new ValueLabel(DataType.Int32) { IntValue = 1, Label = new() { ["en"] = "Female" } });
        var frame = new DataFrameEntity { Label = new() { ["en"] = "Wave 1" }, RecordCount = 120 };
        frame.Columns.Add(column);
        frame.ValueLabels.Add(labels);
        var dataset = new DatasetEntity { Label = new() { ["en"] = "Survey" } };
        dataset.DataFrames.Add(frame);

        var json = MetadataDocumentSerializer.Serialize(dataset);
        var root = MetadataDocumentSerializer.Deserialize<DatasetEntity>(json);

        Assert.Equal(dataset.Uuid, root.Uuid);
        Assert.Equal("Survey", root.Label["en"]);
        var readFrame = Assert.Single(root.DataFrames);
        Assert.Equal(120, readFrame.RecordCount);
        var readColumn = Assert.Single(readFrame.Columns);
        Assert.Equal("sex", readColumn.Name);
        Assert.Equal(DataType.Int32, readColumn.DataType);
        var readLabel = Assert.Single(Assert.Single(readFrame.ValueLabels).Values);
        Assert.Equal("Female", readLabel.Label["en"]);
        Assert.Equal("1", readLabel.Notation);
    }

    [Fact]
    public void AnInlineEntityCannotBeADocumentRoot()
    {
        Assert.Throws<InvalidOperationException>(() => MetadataDocumentSerializer.Serialize(new ValueLabel(DataType.String)));
    }

    [Fact]
    public void ValuesAreReadFromAnEntityResponseThroughEquivalentProperties()
    {
        var context = new MetadataContext();
        context.LoadEmbedded();
        var column = new EntityResponse
        {
            ShapeUri = "https://datadocumentation.org/ns/datadoc#DataColumn",
            Properties =
            [
                Stored(new PropertyLangStringCollection("https://datadocumentation.org/ns/datadoc#label") { Values = new() { ["en"] = "Age" } }),
                Stored(new PropertyString("https://datadocumentation.org/ns/datadoc#name") { Value = "age" }),
                Stored(new PropertyDataType("https://datadocumentation.org/ns/datadoc#dataType") { Value = DataType.Int16 }),
                // A level of measurement stored as plain text by an older version is still read.
                Stored(new PropertyString("https://datadocumentation.org/ns/datadoc#levelOfMeasurement") { Value = "ratio" }),
                Stored(new PropertyStringCollection("http://www.w3.org/ns/dcat#keyword") { Values = ["age", "", "years"] }),
            ]
        };

        Assert.Equal("Age", column.GetAllLangStrings(context, "http://purl.org/dc/terms/title")["en"]);
        Assert.Equal("age", column.GetName(context));
        Assert.Equal(DataType.Int16, column.GetDataType(context));
        Assert.Equal(LevelOfMeasurement.Ratio, column.GetLevelOfMeasurement(context));
        Assert.Equal(["age", "years"], column.GetAllStrings(context, "https://schema.org/keywords"));
        Assert.Equal(-1, column.GetIndex(context));
    }

    private static EntityProperty Stored(MetapropertyBase value) => new() { Etag = "0", Value = value };
}
