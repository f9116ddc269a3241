/*
 * Classifies a data column into a Measure by checking, in a fixed order, role, temporal type,
 * level of measurement, logical type, value labels and then physical data type. It also supplies
 * display labels, groupings and predicates for the result. A second Derive overload reads those
 * inputs from a column EntityResponse through a MetadataContext. LooksLikeIdentifierName is a
 * separate name heuristic for spotting identifier columns.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.Data.Metadata;

public static class MeasureTaxonomy
{
    public static Measure Derive(
        LogicalType? logical,
        LevelOfMeasurement? lom,
        DataType dataType,
        bool hasValueLabels,
        int? valueLabelCount,
        VariableRole? role)
    {
        // The Identifier role wins over every other input, including a temporal or numeric type.
        if (role == VariableRole.Identifier)
        {
            return Measure.Id;
        }

        // Time counts as Date here. A temporal physical type only decides when the logical type
        // is missing or None.
        if (logical is LogicalType.Time or LogicalType.Date or LogicalType.DateTime ||
            (logical is null or LogicalType.None && IsTemporalDataType(dataType)))
        {
            return Measure.Date;
        }

        // Level of measurement is checked before logical type, so a Number column marked Ordinal
        // yields Ordinal, not Continuous.
        if (lom == LevelOfMeasurement.Ordinal)
        {
            return Measure.Ordinal;
        }

        if (lom == LevelOfMeasurement.Nominal)
        {
            // Exactly two value labels make the column Binary; a null count or any other count
            // gives Categorical.
            return valueLabelCount == 2 ? Measure.Binary : Measure.Categorical;
        }

        if (logical == LogicalType.Enumerated || hasValueLabels)
        {
            return valueLabelCount == 2 ? Measure.Binary : Measure.Categorical;
        }

        if (logical == LogicalType.Number)
        {
            if (lom is LevelOfMeasurement.Interval or LevelOfMeasurement.Ratio)
            {
                return Measure.Continuous;
            }

            // Without an interval or ratio level, the physical type decides: Int32 gives Discrete,
            // Double gives Continuous.
            return IsIntegerDataType(dataType) ? Measure.Discrete : Measure.Continuous;
        }

        if (logical == LogicalType.String)
        {
            return Measure.Text;
        }

        // Reached only when the logical type is missing, None or a kind not handled above; for
        // example logical null, lom null, DataType.Int32 and no labels gives Discrete.
        if (IsNumericDataType(dataType))
        {
            return IsIntegerDataType(dataType) ? Measure.Discrete : Measure.Continuous;
        }

        return Measure.Text;
    }

    public static Renbetra.Catalog.Domain.Measure Derive(
        Renbetra.Catalog.Domain.Entities.EntityResponse column,
        MetadataContext context,
        int? valueLabelCount)
    {
        // Value labels count as present when the column has a value-labels identifier, whatever
        // valueLabelCount is.
        return Derive(
            column.GetLogicalType(context),
            column.GetLevelOfMeasurement(context),
            column.GetDataType(context),
            column.GetValueLabelsIdentifier(context) is not null,
            valueLabelCount,
            column.GetVariableRole(context));
    }

    public static string Label(Measure measure) => measure switch
    {
        Measure.Continuous => "Continuous",
        Measure.Discrete => "Discrete",
        Measure.Categorical => "Categorical",
        Measure.Ordinal => "Ordinal",
        Measure.Binary => "Binary",
        Measure.Date => "Date",
        Measure.Text => "Text",
        Measure.Id => "Identifier",
        _ => "Unknown"
    };

    /// <summary>
    /// Id (identifier) is grouped as Numeric, even though IsNumeric is false for it.
    /// </summary>
    public static MeasureGroup Group(Measure measure) => measure switch
    {
        Measure.Continuous or Measure.Discrete or Measure.Id => MeasureGroup.Numeric,
        Measure.Categorical or Measure.Ordinal or Measure.Binary => MeasureGroup.Categorical,
        Measure.Date => MeasureGroup.Date,
        _ => MeasureGroup.Text
    };

    public static bool IsNumeric(Measure measure) =>
        measure is Measure.Continuous or Measure.Discrete;

    public static bool IsCategorical(Measure measure) =>
        measure is Measure.Categorical or Measure.Ordinal or Measure.Binary;

    private static bool IsIntegerDataType(DataType dataType) => dataType switch
    {
        DataType.Int8 or DataType.Int16 or DataType.Int32 or DataType.Int64 => true,
        DataType.UInt8 or DataType.UInt16 or DataType.UInt32 or DataType.UInt64 => true,
        _ => false
    };

    private static bool IsNumericDataType(DataType dataType) => dataType switch
    {
        DataType.Double or DataType.Float or DataType.Decimal => true,
        _ => IsIntegerDataType(dataType)
    };

    /// <summary>
    /// Includes the TimeSpan types, so a duration column with no logical type is classified as
    /// Date.
    /// </summary>
    private static bool IsTemporalDataType(DataType dataType) => dataType switch
    {
        DataType.DateOnly or DataType.DateTime or DataType.DateTime64 or DataType.DateTime96 => true,
        DataType.TimeSpan or DataType.TimeSpan64 => true,
        _ => false
    };

    public static bool LooksLikeIdentifierName(string name)
    {
        // Null is treated as empty, and matching is case-insensitive after trimming, so " RowID "
        // hits the exact-name list.
        var trimmed = (name ?? string.Empty).Trim().ToLowerInvariant();

        if (trimmed.Length == 0)
        {
            return false;
        }

        if (trimmed is "id" or "uuid" or "guid" or "key" or "uid"
            or "pid" or "hid" or "rowid" or "recordid")
        {
            return true;
        }

        if (trimmed.StartsWith("id_", StringComparison.Ordinal)
            || trimmed.EndsWith("_id", StringComparison.Ordinal)
            || trimmed.Contains("_id_", StringComparison.Ordinal))
        {
            return true;
        }

        // Names ending in "idp", such as "personidp", match without needing a root keyword.
        if (trimmed.EndsWith("idp", StringComparison.Ordinal))
        {
            return true;
        }

        // A bare "id" suffix counts only when the name also contains a root keyword anywhere:
        // "persid" and "hhid" match, while "valid" does not.
        if (trimmed.EndsWith("id", StringComparison.Ordinal))
        {
            string[] rootKeywords =
            [
                "pers", "resp", "case", "subj", "unit", "hh", "person",
                "house", "hous", "record", "rec", "obs", "entity"
            ];

            foreach (var keyword in rootKeywords)
            {
                if (trimmed.Contains(keyword, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
