using ZentaNex.Commands.Export;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Formats facts about a file, such as its size, format and checksum, for display.
/// </summary>
public static class FileFacts
{
    /// <summary>
    /// A size in the largest fitting unit, followed by the exact number of bytes.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        string[] units = { "bytes", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int unit = 0;
        // Divides by 1024 until the size is under 1024 or the unit is TB, so a huge size stays in
        // TB rather than running past the array, e.g. 1,572,864 bytes becomes 1.5 after two
        // divisions, in MB.
        while (size >= 1024d && unit < units.Length - 1)
        {
            size /= 1024d;
            unit++;
        }

        // Under 1024 bytes the unit is bytes and the exact count is the whole answer, so no
        // bracketed repeat is added.
        if (unit == 0)
        {
            return $"{bytes:N0} bytes";
        }

        return $"{size:N1} {units[unit]} ({bytes:N0} bytes)";
    }

    /// <summary>
    /// A size in the largest fitting unit, without the exact number of bytes.
    /// </summary>
    public static string FormatShortSize(long bytes)
    {
        var formatted = FormatSize(bytes);
        // Cuts at the first " (", which only the longer form of FormatSize adds, so "1.5 MB
        // (1,572,864 bytes)" becomes "1.5 MB".
        var index = formatted.IndexOf(" (", StringComparison.Ordinal);
        if (index >= 0)
        {
            return formatted.Substring(0, index);
        }

        return formatted;
    }

    /// <summary>
    /// The format of a file to import, as its label and extension, or its extension alone where there is no label.
    /// </summary>
    public static string DescribeImportFormat(string fileName)
    {
        // A name without an extension gives an empty extension, so the result can be a label with
        // empty brackets or an empty string.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        var label = ExportMediaTypes.FormatLabel(fileName);
        if (!string.IsNullOrEmpty(label))
        {
            return label + " (" + extension + ")";
        }

        return extension;
    }

    /// <summary>
    /// Shortens a long checksum to its start and end.
    /// </summary>
    public static string AbbreviateChecksum(string checksum)
    {
        // Checksums of 18 characters or fewer are kept whole; longer ones keep the first 8 and
        // last 6 around an ellipsis, 15 characters in all.
        if (checksum.Length > 18)
        {
            return checksum.Substring(0, 8) + "…" + checksum.Substring(checksum.Length - 6);
        }

        return checksum;
    }
}
