/*
 * Holds the settings for one export run: the source and target file names, the dataset, and flags
 * for overwriting, missing values and the source language. ExcelDataExportOptions passes its
 * constructor arguments straight to the base and adds cell shading and font choices for Excel
 * output.
 */
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.CommandContracts.Options
{
    public class ExcelDataExportOptions(
        string sourceFileName,
        string targetFileName,
        DataFrameEntity dataset) : ExportOptions(sourceFileName, targetFileName, dataset)
    {
        /// <summary>
        /// On by default, so an Excel export shades missing-value cells unless a caller sets this
        /// to false.
        /// </summary>
        public bool ShadeMissingValueCells { get; set; } = true;

        public string MissingValueShadeColor { get; set; } = "D9D9D9";

        public bool UseAptosFont { get; set; }
    }

    public class ExportOptions(string sourceFileName, string targetFileName, DataFrameEntity dataset)
    {
        public bool UseMissingValueFlagColumn { get; set; }

        public string DefaultSourceLanguage { get; set; } = "en";

        public string SourceFileName { get; set; } = sourceFileName;

        public string TargetFileName { get; set; } = targetFileName;

        public DataFrameEntity Dataset { get; set; } = dataset;

        public bool Overwrite { get; set; }

        public bool ExcludeMissingValues { get; set; }

        /// <summary>
        /// On by default, unlike the other flags in this class, which default to false.
        /// </summary>
        public bool TreatNonFiniteAsSystemMissing { get; set; } = true;
    }
}
