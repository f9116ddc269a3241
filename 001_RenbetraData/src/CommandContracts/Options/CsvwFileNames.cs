namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// How a CSVW metadata document (<c>csvw:file</c>) finds the CSV file it describes, when the two sit side by side.
/// </summary>
/// <remarks>
/// A descriptor is attached by naming it after the file it describes, <c>&lt;file name&gt;-metadata.json</c>,
/// so one name finds the other with nothing to read.
/// </remarks>
public static class CsvwFileNames
{
    /// <summary>What follows a file's whole name, extension and all, in its descriptor's name.</summary>
    public const string DescriptorSuffix = "-metadata.json";

    /// <summary>The name of the descriptor that attaches to the file of the given name.</summary>
    /// <remarks>The descriptor follows the file's whole name, its extension included.</remarks>
    public static string Descriptor(string csvFileName) => csvFileName + DescriptorSuffix;
}
