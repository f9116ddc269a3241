using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;

namespace ZentaNex.Blazor.Interaction
{
    /// <summary>
    /// One finding raised while opening one file: its message, scope and code, with an
    /// optional severity and the field it concerns.
    /// </summary>
    public sealed record ImportNote(
        string Message,
        string Scope,
        string Code,
        NoteSeverity? Severity = null,
        string? FieldUri = null);

    /// <summary>
    /// What an import reports for one file it opened, however that import ended: the
    /// file's name, and every finding.
    /// </summary>
    public sealed record ImportNotice(string SourceFileName, IReadOnlyList<ImportNote> Notes);

    /// <summary>
    /// What the package dialog works with: the source dataset, the options, and where the
    /// package will go.
    /// </summary>
    public sealed class PackageContent
    {
        public required string SourceFileName { get; init; }
        /// <summary>
        /// Trailing separators are trimmed first, because Path.GetFileName returns an empty string
        /// for a path ending in one; "out/pkg/" gives "pkg".
        /// </summary>
        public string PackageName => Path.GetFileName(
            OutputFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        public required string Stem { get; init; }
        /// <summary>
        /// Settable, so PackageName changes with it; DataSettings defaults already stored are not
        /// rebuilt from it.
        /// </summary>
        public required string OutputFolder { get; set; }
        public bool Overwrite { get; set; }
        public required PackageOptions Options { get; init; }
        /// <summary>
        /// Defaults are built from the language current at first request; changing it later leaves
        /// entries already in DataSettings as they were.
        /// </summary>
        public required string Language { get; set; }
        public required IReadOnlyList<ExportColumnInfo> Columns { get; init; }
        public required long RowCount { get; init; }
        public required long ParquetLength { get; init; }
        public required bool HasValueLabels { get; init; }
        public OutputCitation? Citation { get; init; }
        public required Func<PackagePart, PackageOptions,
            DatasetExportSettings, CancellationToken, Task<PackagePartCheck>> Check { get; init; }
        public required Func<PackagePlan, PackageOptions, string, IProgress<PackageProgress>,
            CancellationToken, Task<PackageResult>> Build { get; init; }

        /// <summary>
        /// Closes the working copy opened for a part, when the host provides it; absent
        /// where nothing is to be closed.
        /// </summary>
        public Action<PackagePart>? Release { get; init; }

        /// <summary>
        /// The export settings each data file will carry: a default derived from the
        /// part, stem and language until one is set, then what was set.
        /// </summary>
        public Dictionary<PackagePart, DatasetExportSettings> DataSettings { get; } = new();

        /// <summary>
        /// Returns the stored settings for a part, creating and storing the default on first
        /// request so later calls hand back the same instance and edits to it persist.
        /// </summary>
        public DatasetExportSettings SettingsFor(PackagePart part)
        {
            if (!DataSettings.TryGetValue(part, out var settings))
            {
                settings = PackageLayout.DefaultSettings(part, Stem, Language);
                // Stored now, so later calls return the same settings even if Stem or Language
                // change afterwards.
                DataSettings[part] = settings;
            }

            return settings;
        }
    }

    /// <summary>
    /// What the package dialog hands back when Package is pressed: the result of the build,
    /// and the field to open afterwards, when there is one.
    /// </summary>
    public sealed record PackageDialogOutcome(PackageResult Result, string? OpenFieldUri);
}
