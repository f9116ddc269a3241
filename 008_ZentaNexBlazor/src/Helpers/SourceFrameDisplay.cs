/*
 * Builds display strings for the import screens from import options, dataset entities and source
 * frames: format names, table names, type chip classes, row and column summaries and label/value
 * fact lists. FrameFacts takes one of two paths. When a CSV profile is given, it supplies every
 * fact and the method returns early. Otherwise the frame's record count is shown, and columns are
 * counted either through ImportReadiness.IncludedColumns against the source frame or from the
 * frame's own columns. DelimiterLabel is used only by FrameFacts.
 */
using System.Text.Json;
using Renbetra.Data;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Blazor.Components.Import;
using ZentaNex.Blazor.Utility;

namespace ZentaNex.Blazor.Helpers
{
    /// <summary>
    /// Turns datasource vocabulary into words a person reads: what a dataset table is
    /// called, what shape it has and what its columns hold.
    /// </summary>
    public static class SourceFrameDisplay
    {
        /// <summary>
        /// CSV options are tested first; null options, or any other options type, fail both type
        /// tests and get the generic label.
        /// </summary>
        public static string FormatLabel(ImportOptions options)
        {
            if (options is CsvImportOptions)
            {
                return "Delimited text";
            }
            if (options is SasquatchImportOptions sasquatch)
            {
                // Formats without a case show their enum member name.
                return sasquatch.Format switch
                {
                    DatasetSourceFormat.Sas => "SAS",
                    DatasetSourceFormat.Xport => "SAS transport",
                    DatasetSourceFormat.Spss => "SPSS",
                    DatasetSourceFormat.Stata => "Stata",
                    DatasetSourceFormat.StataFrameset => "Stata frameset",
                    DatasetSourceFormat.R => "R",
                    DatasetSourceFormat.Lotus => "Lotus 1-2-3",
                    DatasetSourceFormat.Feather => "Feather (Arrow IPC)",
                    _ => sasquatch.Format.ToString(),
                };
            }
            return "Data file";
        }

        /// <summary>
        /// The name of a table: its label if it has one, else the identity of its source
        /// frame, else its position, as "Table 1".
        /// </summary>
        public static string FrameLabel(DatasetEntity dataset, IReadOnlyList<DatasetSourceFrame> sources, int index)
        {
            // A label is tried only when index is inside DataFrames; sources is read at the same
            // position, so both lists are taken to be in the same order.
            if (index >= 0 && index < dataset.DataFrames.Count)
            {
                // A null label, a null first language or a blank string all fall through to the
                // source identity.
                var label = dataset.DataFrames[index].Label
                    ?.GetFirstLanguage()
                    ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(label))
                {
                    return label;
                }
            }

            if (index >= 0 && index < sources.Count)
            {
                return sources[index].Identity;
            }

            // Index is zero-based and the label one-based, so index 0 gives "Table 1"; a negative
            // index skips both lists, so -1 gives "Table 0".
            return $"Table {index + 1}";
        }

        /// <summary>The colour class for a column, from its Arrow type.</summary>
        public static string TypeChipClass(string arrowType)
        {
            // Lower-casing makes every check below case-insensitive, so "Int32" matches the "int"
            // prefix.
            var type = arrowType.ToLowerInvariant();
            // Numeric types are tested first, by prefix for the sized families such as int8,
            // uint64 and decimal128, and by exact name for the floating types.
            if (type.StartsWith("int", StringComparison.Ordinal)
                || type.StartsWith("uint", StringComparison.Ordinal)
                || type is "double" or "float" or "halffloat"
                || type.StartsWith("decimal", StringComparison.Ordinal))
            {
                return "k-num";
            }
            if (type.StartsWith("date", StringComparison.Ordinal)
                || type.StartsWith("time", StringComparison.Ordinal)
                || type == "duration")
            {
                return "k-date";
            }
            // Anything left, such as "string" or "binary", ends up as text.
            if (type.StartsWith("dictionary", StringComparison.Ordinal) || type == "bool")
            {
                return "k-cat";
            }
            return "k-text";
        }

        /// <summary>Rows and columns of a table, saying plainly when the rows are not known.</summary>
        public static string RowsAndColumns(long recordCount, int columns)
        {
            // A negative count means unknown: (1234, 5) gives "1,234 rows, 5 columns" in an
            // English culture, and (-1, 5) gives "Row count not known, 5 columns".
            var rows = recordCount >= 0 ? $"{recordCount:N0} rows" : "Row count not known";
            return $"{rows}, {columns:N0} columns";
        }

        /// <summary>
        /// The facts worth showing about a table, in a fixed order, empty ones left out.
        /// A profiled CSV outranks what the reader found, and says what it detected.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, string>> FrameFacts(
            DataFrameEntity frame,
            DatasetSourceFrame? source,
            SasquatchImportOptions? options,
            CsvSourceProfile? profile)
        {
            var facts = new List<KeyValuePair<string, string>>();

            var label = frame.Label?.GetFirstLanguage() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(label))
            {
                facts.Add(new KeyValuePair<string, string>("Label", label));
            }

            // With a profile, its facts replace everything below, and the early return ignores
            // source and options.
            if (profile is not null)
            {
                facts.Add(new KeyValuePair<string, string>("Rows", profile.RowCount.ToString("N0")));
                facts.Add(new KeyValuePair<string, string>("Columns", profile.ColumnCount.ToString("N0")));
                facts.Add(new KeyValuePair<string, string>("Delimiter", DelimiterLabel(profile.Delimiter)));
                facts.Add(new KeyValuePair<string, string>("Encoding", profile.EncodingName.ToUpperInvariant()));
                facts.Add(new KeyValuePair<string, string>("Header", profile.HasHeaderRow ? "First row" : "None"));
                if (profile.RaggedRowCount > 0)
                {
                    facts.Add(new KeyValuePair<string, string>("Uneven rows", profile.RaggedRowCount.ToString("N0")));
                }
                facts.Add(new KeyValuePair<string, string>("Detected", CsvColumnDisplay.KindSummary(profile)));
                return facts;
            }

            // Without a profile, the row fact always comes right after the optional label and
            // shows "Not known" for a negative count.
            facts.Add(new KeyValuePair<string, string>(
                "Rows",
                frame.RecordCount >= 0 ? frame.RecordCount.ToString("N0") : "Not known"));

            if (source is not null && options is not null)
            {
                // With 8 of 10 columns included the fact reads "8 of 10 included"; with all 10 it
                // reads just "10".
                var included = ImportReadiness.IncludedColumns(options, source).Count;
                facts.Add(new KeyValuePair<string, string>(
                    "Columns",
                    included == source.Columns.Count
                        ? source.Columns.Count.ToString("N0")
                        : $"{included:N0} of {source.Columns.Count:N0} included"));
                if (!string.IsNullOrWhiteSpace(source.Encoding))
                {
                    facts.Add(new KeyValuePair<string, string>("Encoding", source.Encoding));
                }
                if (!string.IsNullOrWhiteSpace(source.Writer))
                {
                    facts.Add(new KeyValuePair<string, string>("Written by", source.Writer));
                }
            }
            else
            {
                // Without both source and options, columns flagged as missing values are left out
                // of the count.
                facts.Add(new KeyValuePair<string, string>(
                    "Columns",
                    frame.Columns.Count(column => !column.IsFlaggedMissingValues).ToString("N0")));
            }

            return facts;
        }

        private static string DelimiterLabel(string delimiter)
        {
            // Maps the profile's delimiter names to capitalised words; any other value is shown
            // unchanged.
            return delimiter switch
            {
                "comma" => "Comma",
                "tab" => "Tab",
                "semicolon" => "Semicolon",
                "pipe" => "Pipe",
                _ => delimiter,
            };
        }
    }
}
