/*
 * Defines the enum vocabularies used by figures and workbooks. Each enum carries a generic
 * JsonStringEnumConverter, so System.Text.Json writes and reads it as a string, not a number. Each
 * member's JsonStringEnumMemberName sets that string, so JSON holds short lowercase tokens such as
 * "cat" rather than "Cat".
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renbetra.Figures;

/// <summary>
/// The converter on the type applies wherever the enum is serialized, so no options setup is needed
/// at call sites.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VariableKind>))]
public enum VariableKind
{
    [JsonStringEnumMemberName("cat")]
    Cat,

    [JsonStringEnumMemberName("num")]
    Num,
}

/// <summary>
/// Renaming one of these strings changes the JSON format, so stored JSON that uses the old string
/// no longer reads.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AnalysisMode>))]
public enum AnalysisMode
{
    [JsonStringEnumMemberName("tab")]
    Tab,

    [JsonStringEnumMemberName("rel")]
    Rel,

    [JsonStringEnumMemberName("net")]
    Net,

    [JsonStringEnumMemberName("trend")]
    Trend,

    [JsonStringEnumMemberName("ineq")]
    Ineq,

    [JsonStringEnumMemberName("multi")]
    Multi,

    [JsonStringEnumMemberName("spatial")]
    Spatial,
}

/// <summary>
/// Each member maps to exactly one string, for example Avg writes and reads as "avg".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<FigureAggregation>))]
public enum FigureAggregation
{
    [JsonStringEnumMemberName("count")]
    Count,

    [JsonStringEnumMemberName("sum")]
    Sum,

    [JsonStringEnumMemberName("avg")]
    Avg,

    [JsonStringEnumMemberName("min")]
    Min,

    [JsonStringEnumMemberName("max")]
    Max,

    [JsonStringEnumMemberName("distinct")]
    Distinct,
}

[JsonConverter(typeof(JsonStringEnumConverter<FigureTableAxis>))]
public enum FigureTableAxis
{
    [JsonStringEnumMemberName("rows")]
    Rows,

    [JsonStringEnumMemberName("cols")]
    Cols,
}

[JsonConverter(typeof(JsonStringEnumConverter<MapRepresentation>))]
public enum MapRepresentation
{
    [JsonStringEnumMemberName("tiles")]
    Tiles,

    [JsonStringEnumMemberName("real")]
    Real,
}

[JsonConverter(typeof(JsonStringEnumConverter<WorkbookLayout>))]
public enum WorkbookLayout
{
    [JsonStringEnumMemberName("document")]
    Document,

    [JsonStringEnumMemberName("dashboard")]
    Dashboard,
}

/// <summary>
/// "figure" and "image" also appear in WorkbookTileType without conflict, because each enum has its
/// own converter.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WorkbookBlockType>))]
public enum WorkbookBlockType
{
    [JsonStringEnumMemberName("heading")]
    Heading,

    [JsonStringEnumMemberName("markdown")]
    Markdown,

    [JsonStringEnumMemberName("figure")]
    Figure,

    [JsonStringEnumMemberName("image")]
    Image,

    [JsonStringEnumMemberName("divider")]
    Divider,
}

[JsonConverter(typeof(JsonStringEnumConverter<WorkbookFigureWidth>))]
public enum WorkbookFigureWidth
{
    [JsonStringEnumMemberName("inset")]
    Inset,

    [JsonStringEnumMemberName("bleed")]
    Bleed,
}

[JsonConverter(typeof(JsonStringEnumConverter<WorkbookTileType>))]
public enum WorkbookTileType
{
    [JsonStringEnumMemberName("figure")]
    Figure,

    [JsonStringEnumMemberName("note")]
    Note,

    [JsonStringEnumMemberName("image")]
    Image,
}
