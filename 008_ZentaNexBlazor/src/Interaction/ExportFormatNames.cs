/*
 * Maps each dataset export target to the text a user sees: a short label, a format family, grouped
 * menu entries and file-dialog filters. Each method is a stateless switch over the target, and any
 * target not named falls through to the Excel entry. The only ordering rule is that DesktopGroups
 * is built from Groups.
 */
using Renbetra.Data.CommandContracts.Options;

namespace ZentaNex.Blazor.Interaction
{
    public static class ExportFormatNames
    {
        /// <summary>
        /// Short name with no extension. Stata118 reads just "Stata", while Stata119 carries its
        /// release.
        /// </summary>
        public static string Label(DatasetExportTarget target) => target switch
        {
            DatasetExportTarget.Sas7bdat => "SAS dataset",
            DatasetExportTarget.Xport5 => "SAS transport V5",
            DatasetExportTarget.Xport8 => "SAS transport V8",
            DatasetExportTarget.Sav => "SPSS",
            DatasetExportTarget.Zsav => "SPSS compressed",
            DatasetExportTarget.Stata118 => "Stata",
            DatasetExportTarget.Stata119 => "Stata, release 119",
            DatasetExportTarget.Csv => "CSV",
            DatasetExportTarget.Feather => "Feather (Arrow IPC)",
            _ => "Excel workbook",
        };

        /// <summary>
        /// Collapses the SAS, SPSS and Stata variants to one family name each, so Xport5 and Xport8
        /// both give "SAS".
        /// </summary>
        public static string Family(DatasetExportTarget target) => target switch
        {
            DatasetExportTarget.Sas7bdat or DatasetExportTarget.Xport5 or DatasetExportTarget.Xport8 => "SAS",
            DatasetExportTarget.Sav or DatasetExportTarget.Zsav => "SPSS",
            DatasetExportTarget.Stata118 or DatasetExportTarget.Stata119 => "Stata",
            DatasetExportTarget.Csv => "CSV",
            DatasetExportTarget.Feather => "Feather",
            _ => "Excel",
        };

        /// <summary>
        /// Menu entries whose labels include extensions, in display order, with transport V8 ahead
        /// of V5. Feather has no entry here and is added only in DesktopGroups.
        /// </summary>
        public static IReadOnlyList<(string Heading, IReadOnlyList<(DatasetExportTarget Target, string Label)> Targets)> Groups { get; } =
        [
            ("SAS", new (DatasetExportTarget, string)[]
            {
                (DatasetExportTarget.Sas7bdat, "SAS dataset (.sas7bdat)"),
                (DatasetExportTarget.Xport8, "SAS transport V8 (.xpt)"),
                (DatasetExportTarget.Xport5, "SAS transport V5 (.xpt)"),
            }),
            ("SPSS", new (DatasetExportTarget, string)[]
            {
                (DatasetExportTarget.Sav, "SPSS (.sav)"),
                (DatasetExportTarget.Zsav, "SPSS compressed (.zsav)"),
            }),
            ("Stata", new (DatasetExportTarget, string)[]
            {
                (DatasetExportTarget.Stata118, "Stata release 118 (.dta)"),
                (DatasetExportTarget.Stata119, "Stata release 119, over 32,767 variables (.dta)"),
            }),
            ("Text and spreadsheets", new (DatasetExportTarget, string)[]
            {
                (DatasetExportTarget.Csv, "Delimited text (.csv)"),
                (DatasetExportTarget.Excel, "Excel workbook (.xlsx)"),
            }),
        ];

        /// <summary>
        /// Each target yields one filter. Both transport versions share *.xpt, and Feather's filter
        /// matches two patterns.
        /// </summary>
        public static (string Name, string[] Extensions)[] FileFilters(DatasetExportTarget target) => target switch
        {
            DatasetExportTarget.Sas7bdat => [("SAS Datasets", ["*.sas7bdat"])],
            DatasetExportTarget.Xport5 or DatasetExportTarget.Xport8 => [("SAS Transport Files", ["*.xpt"])],
            DatasetExportTarget.Sav => [("SPSS Files", ["*.sav"])],
            DatasetExportTarget.Zsav => [("SPSS Compressed Files", ["*.zsav"])],
            DatasetExportTarget.Stata118 or DatasetExportTarget.Stata119 => [("Stata Files", ["*.dta"])],
            DatasetExportTarget.Csv => [("CSV Files", ["*.csv"])],
            DatasetExportTarget.Feather => [("Feather (Arrow IPC)", ["*.feather", "*.arrow"])],
            _ => [("Excel Files", ["*.xlsx"])],
        };

        /// <summary>
        /// Static initializers run in textual order, so this must stay below Groups, or Groups
        /// would still be null and Concat would throw. The result adds a fifth heading, "Apache
        /// Arrow", whose one entry takes its text from Label.
        /// </summary>
        public static IReadOnlyList<(string Heading, IReadOnlyList<(DatasetExportTarget Target, string Label)> Targets)> DesktopGroups { get; } =
            Groups.Concat(new[] { ("Apache Arrow", (IReadOnlyList<(DatasetExportTarget, string)>)new[] { (DatasetExportTarget.Feather, Label(DatasetExportTarget.Feather)) }) }).ToArray();
    }
}
