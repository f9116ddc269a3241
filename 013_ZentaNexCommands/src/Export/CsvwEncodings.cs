namespace ZentaNex.Commands.Export;

/// <summary>
/// The encoding labels of the WHATWG Encoding Standard, which a CSV on the Web dialect's
/// <c>encoding</c> must name so that every reader can decode the file.
/// </summary>
public static class CsvwEncodings
{
    private static readonly HashSet<string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        "utf-8", "utf8", "unicode-1-1-utf-8", "utf-16", "utf-16le", "utf-16be", "unicodefffe",
        "us-ascii", "ascii", "iso-8859-1", "latin1", "l1", "iso_8859-1", "cp1252",
        "iso-8859-2", "iso-8859-3", "iso-8859-4", "iso-8859-5", "iso-8859-6", "iso-8859-7", "iso-8859-8",
        "iso-8859-8-i", "iso-8859-10", "iso-8859-13", "iso-8859-14", "iso-8859-15", "iso-8859-16",
        "windows-874", "windows-1250", "windows-1251", "windows-1252", "windows-1253", "windows-1254",
        "windows-1255", "windows-1256", "windows-1257", "windows-1258",
        "ibm866", "cp866", "koi8-r", "koi8-u", "macintosh", "x-mac-cyrillic",
        "gbk", "gb2312", "gb18030", "big5", "euc-jp", "iso-2022-jp", "shift_jis", "sjis", "euc-kr",
    };

    /// <summary>True when the name is a label of the Encoding Standard.</summary>
    public static bool IsLabel(string? name) => name is not null && Labels.Contains(name.Trim());
}
