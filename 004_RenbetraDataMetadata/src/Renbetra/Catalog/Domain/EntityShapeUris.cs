namespace Renbetra.Catalog.Domain;

/// <summary>
/// Canonical entity shape URI constants.
/// </summary>
public static class EntityShapeUris
{
    /// <summary>DCAT Dataset Series</summary>
    public const string DatasetSeriesShapeUri = "http://www.w3.org/ns/dcat#DatasetSeries";

    /// <summary>DCAT Dataset</summary>
    public const string DatasetShapeUri = "http://www.w3.org/ns/dcat#Dataset";

    /// <summary>A package of related resources. The top-level container in DataDoc v3.</summary>
    public const string PackageShapeUri = "https://datadocumentation.org/ns/datadoc#Package";

    /// <summary>DCAT Distribution</summary>
    public const string DistributionShapeUri = "http://www.w3.org/ns/dcat#Distribution";

    /// <summary>A tabular data set.</summary>
    public const string DataFrameShapeUri = "https://datadocumentation.org/ns/datadoc#DataFrame";

    /// <summary>A figure (chart, map, table, or picture)</summary>
    public const string FigureShapeUri = "https://datadocumentation.org/ns/datadoc#Figure";

    /// <summary>An Excel workbook (HYBRID document resource with Excel binary representation).</summary>
    public const string WorkbookShapeUri = "https://datadocumentation.org/ns/datadoc#Workbook";

    /// <summary>A data column/variable.</summary>
    public const string DataColumnShapeUri = "https://datadocumentation.org/ns/datadoc#DataColumn";

    /// <summary>Value/label collection (UNORDERED)</summary>
    public const string ValueLabelsShapeUri = "https://datadocumentation.org/ns/datadoc#ValueLabels";

    /// <summary>A value with label (inline within ValueLabels).</summary>
    public const string ValueLabelShapeUri = "https://datadocumentation.org/ns/datadoc#ValueLabel";

    /// <summary>A Person (FOAF/Person vocabulary)</summary>
    public const string PersonShapeUri = "https://datadocumentation.org/ns/datadoc#Person";

    /// <summary>An Organization (FOAF/Organization vocabulary)</summary>
    public const string OrganizationShapeUri = "https://datadocumentation.org/ns/datadoc#Organization";

    /// <summary>A physical file attached to a package.</summary>
    public const string PhysicalFileShapeUri = "https://datadocumentation.org/ns/datadoc#PhysicalFile";
}
