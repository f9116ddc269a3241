namespace Renbetra.Catalog.Domain;

/// <summary>
/// Canonical property URI constants for DataDoc v3.
/// </summary>
public static class PropertyUris
{
    /// <summary>Distributions.</summary>
    public const string DistributionsUri = "https://datadocumentation.org/ns/datadoc#distributions";

    /// <summary>ID of the parent entity (dataset, dataframe, etc.). GENERAL.</summary>
    public const string ParentEntityIdUri = "https://datadocumentation.org/ns/datadoc#parentEntityId";

    /// <summary>Children figures.</summary>
    public const string FiguresUri = "https://datadocumentation.org/ns/datadoc#figures";

    /// <summary>Definitions (catch-all)</summary>
    public const string FigureDefinitionUri = "https://datadocumentation.org/ns/datadoc#definition";

    /// <summary>Footnote superscript.</summary>
    public const string FootnoteUri = "https://datadocumentation.org/ns/datadoc#footnote";

    /// <summary>Source caption.</summary>
    public const string SourceUri = "https://datadocumentation.org/ns/datadoc#source";

    /// <summary>Byline caption.</summary>
    public const string BylineUri = "https://datadocumentation.org/ns/datadoc#byline";

    /// <summary>Alternative text.</summary>
    public const string AltTextUri = "https://datadocumentation.org/ns/datadoc#altText";

    /// <summary>Link to the dataset this figure belongs to/accompanies.</summary>
    public const string DatasetUri = "https://datadocumentation.org/ns/datadoc#dataset";

    /// <summary>File source of the data, e.g., 'local/path/my-data.csv'. OPTIONAL.</summary>
    public const string DataFileSourceUri = "https://datadocumentation.org/ns/datadoc#dataFileSource";

    /// <summary>Links to a virtual data frame. MANDATORY for the new virtualDataFrame distribution type.</summary>
    public const string HasVirtualDataFrameUri = "https://datadocumentation.org/ns/datadoc#hasVirtualDataFrame";

    /// <summary>Links to a hybrid resource representation that contains Markdown text. OPTIONAL.</summary>
    public const string HasMarkdownUri = "https://datadocumentation.org/ns/datadoc#hasMarkdown";

    /// <summary>Contains source file information (MIME type, encoding, charSet, sasProgram).</summary>
    public const string SourceFileUri = "https://datadocumentation.org/ns/datadoc#sourceFile";

    /// <summary>Source file version with type, size in bytes, and timestamp.</summary>
    public const string SourceFileVersionUri = "https://datadocumentation.org/ns/datadoc#sourceFileVersion";

    /// <summary>Whether the file is attached to the package or virtual.</summary>
    public const string IsAttachedUri = "https://datadocumentation.org/ns/datadoc#isAttached";

    /// <summary>File name including extension.</summary>
    public const string FileNameUri = "https://datadocumentation.org/ns/datadoc#fileName";

    /// <summary>Source file type (e.g., csv, xlsx, dta, sav).</summary>
    public const string FileTypeUri = "https://datadocumentation.org/ns/datadoc#fileType";

    /// <summary>File size in bytes.</summary>
    public const string FileSizeUri = "https://datadocumentation.org/ns/datadoc#fileSize";

    /// <summary>Upload timestamp.</summary>
    public const string UploadedAtUri = "https://datadocumentation.org/ns/datadoc#uploadedAt";

    /// <summary>Has data frame (OPTIONAL). Contains the DataFrame entity.</summary>
    public const string HasDataFrameUri = "https://datadocumentation.org/ns/datadoc#hasDataFrame";

    /// <summary>Data columns collection.</summary>
    public const string DataColumnsUri = "https://datadocumentation.org/ns/datadoc#dataColumns";

    /// <summary>Parent data frame (back-reference). Links a data column back to its DataFrame.</summary>
    public const string ParentDataFrameUri = "https://datadocumentation.org/ns/datadoc#parentDataFrame";

    /// <summary>Value labels (inline in DataColumn).</summary>
    public const string ValueLabelsUri = "https://datadocumentation.org/ns/datadoc#valueLabels";

    /// <summary>Value labels items (inline ValueLabels entities).</summary>
    public const string ValueLabelItemsUri = "https://datadocumentation.org/ns/datadoc#values";

    /// <summary>Notation (value).</summary>
    public const string NotationUri = "https://datadocumentation.org/ns/datadoc#notation";

    /// <summary>Sasquatch import metadata for a missing-valued value label.</summary>
    public const string MissingLabelCodeUri = "https://datadocumentation.org/ns/datadoc#sasquatchMissingLabelCodeV1";

    /// <summary>Number of value label categories for this column.</summary>
    public const string ValueLabelCountUri = "https://datadocumentation.org/ns/datadoc#valueLabelCount";

    /// <summary>Business name</summary>
    public const string ColumnNameUri = "https://datadocumentation.org/ns/datadoc#columnName";

    /// <summary>Name of the entity (resource).</summary>
    public const string NameUri = "https://datadocumentation.org/ns/datadoc#name";

    /// <summary>Labels</summary>
    public const string LabelUri = "https://datadocumentation.org/ns/datadoc#label";

    /// <summary>Title(s) of the dataset.</summary>
    public const string TitleUri = "http://purl.org/dc/terms/title";

    /// <summary>Abstract.</summary>
    public const string DescriptionUri = "https://datadocumentation.org/ns/datadoc#description";

    /// <summary>Column order.</summary>
    public const string IndexUri = "https://datadocumentation.org/ns/datadoc#index";

    /// <summary>Whether the column has non-empty missing values.</summary>
    public const string IsFlaggedMissingValuesUri = "https://datadocumentation.org/ns/datadoc#isFlaggedMissingValues";

    /// <summary>Data type of the column.</summary>
    public const string DataTypeUri = "https://datadocumentation.org/ns/datadoc#dataType";

    /// <summary>Variable role (VSN metadata): LFA, Unit, Error, Organizational, or Grouping.</summary>
    public const string VariableRoleUri = "https://datadocumentation.org/ns/datadoc#variableRole";

    /// <summary>Geographic role (VSN metadata): Unit, Small Area, Big Area, or Uppermost Area.</summary>
    public const string GeographicRoleUri = "https://datadocumentation.org/ns/datadoc#geographicRole";

    /// <summary>Reference to a shared ValueLabels entity (VSN metadata).</summary>
    public const string ValueLabelsIdentifierUri = "https://datadocumentation.org/ns/datadoc#valueLabelsIdentifier";

    /// <summary>Names of newline separated columns to which the missing values flag is applied (VSN metadata).</summary>
    public const string MissingValuesColumnNamesUri = "https://datadocumentation.org/ns/datadoc#missingValuesColumnNames";
}
