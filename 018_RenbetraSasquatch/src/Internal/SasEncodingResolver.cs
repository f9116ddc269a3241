/*
 * Maps a one-byte SAS encoding code to a .NET Encoding plus the name used to look it up. Codes it
 * does not know, and names the runtime cannot supply, both end in NotSupportedException.
 */
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal static class SasEncodingResolver
{
    /// <summary>
    /// Runs once before the first Resolve. Registering the code-pages provider makes the windows-,
    /// ibm- and other legacy code-page names resolvable, since .NET Core otherwise ships only a few
    /// built-in encodings.
    /// </summary>
    static SasEncodingResolver()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static (Encoding Encoding, string Name) Resolve(byte code)
    {
        // Arms are tried in order, so 62 matches windows-1252 here and never reaches the 60 to 68
        // range arm near the end.
        string name = code switch
        {
            0 or 62 or 204 => "windows-1252",
            20 => "utf-8",
            28 => "us-ascii",
            >= 29 and <= 37 => $"iso-8859-{code - 28}",
            38 => "iso-8859-10",
            39 => "iso-8859-11",
            40 => "iso-8859-15",
            41 => "ibm437",
            42 => "ibm850",
            43 => "ibm852",
            44 => "ibm857",
            45 => "ibm00858",
            46 => "dos-862",
            47 => "ibm864",
            48 => "ibm865",
            49 => "cp866",
            50 => "ibm869",
            51 => "windows-874",
            52 => "ibm921",
            53 => "ibm922",
            54 => "ibm01129",
            55 => "dos-720",
            56 => "ibm737",
            57 => "ibm775",
            58 => "ibm860",
            59 => "ibm863",
            69 => "macintosh",
            70 => "x-mac-arabic",
            71 => "x-mac-hebrew",
            72 => "x-mac-greek",
            73 => "x-mac-thai",
            75 => "x-mac-turkish",
            76 => "x-mac-ukrainian",
            118 or 123 => "big5",
            119 => "euc-tw",
            125 or 205 => "gb18030",
            126 => "gb2312",
            128 => "cp1381",
            134 => "euc-jp",
            136 or 141 or 142 => "ks_c_5601-1987",
            137 => "cp942",
            138 => "shift_jis",
            140 => "euc-kr",
            163 => "x-mac-icelandic",
            167 => "iso-2022-jp",
            168 => "iso-2022-kr",
            169 => "x-cp50227",
            172 => "iso-2022-cn-ext",
            227 => "iso-8859-14",
            242 => "iso-8859-13",
            245 => "x-mac-croatian",
            246 => "x-mac-cyrillic",
            247 => "x-mac-romanian",
            248 => "shift_jisx0213",
            >= 60 and <= 68 => $"windows-12{code - 10}",
            _ => throw new NotSupportedException(
                $"SAS encoding code {code} is not recognized."),
        };

        // GetEncoding throws ArgumentException for a name it cannot supply. It is rewrapped so
        // callers see one exception type for both unknown codes and unavailable encodings, with
        // the mapped name kept in the message.
        try
        {
            return (Encoding.GetEncoding(name), name);
        }
        catch (ArgumentException exception)
        {
            throw new NotSupportedException(
                $"SAS encoding code {code} maps to '{name}', " +
                "which is unavailable in this runtime.",
                exception);
        }
    }
}
