using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;

namespace Renbetra.Data.Csv;

/// <summary>How one delimited file is written: its separator, text encoding and header row.</summary>
public sealed record CsvDialect(string Delimiter, string DelimiterName, Encoding Encoding, bool HasHeaderRow)
{
    public string EncodingName => Encoding.WebName;
}

/// <summary>
/// Finds the dialect of a delimited file from its options and its first lines, and configures the
/// CSV reader for it.
/// </summary>
public static class CsvDialectDetector
{
    /// <summary>How many lines the delimiter is sniffed from.</summary>
    private const int SampleLineCount = 50;
    private const int SampleByteCount = 1 << 20;

    private static readonly (string Name, string Delimiter)[] Delimiters =
        [("comma", ","), ("semicolon", ";"), ("tab", "\t"), ("pipe", "|")];

    static CsvDialectDetector()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static CsvDialect Detect(string fileName, CsvImportOptions options, List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(options);
        byte[] sample = ReadSample(fileName);
        Encoding encoding = DetectEncoding(sample, options.EncodingName, warnings);
        string text = encoding.GetString(sample);
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];

        (string name, string delimiter) = options.Delimiter is { Length: > 0 } requested
            ? Named(requested)
            : Sniff(text, fileName, warnings);
        return new CsvDialect(delimiter, name, encoding, options.HasHeaderRow);
    }

    public static CsvConfiguration CreateConfiguration(CsvDialect dialect, CsvImportOptions options,
        BadDataFound? badDataFound = null)
    {
        ArgumentNullException.ThrowIfNull(dialect);
        return new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = dialect.Delimiter,
            HasHeaderRecord = dialect.HasHeaderRow,
            Encoding = dialect.Encoding,
            // Stray quotes are counted at inspection and read as they stand when writing.
            BadDataFound = badDataFound,
            MissingFieldFound = null,
            DetectColumnCountChanges = false,
            TrimOptions = TrimOptions.None,
            IgnoreBlankLines = true,
        };
    }

    private static (string Name, string Delimiter) Named(string requested)
    {
        foreach ((string name, string delimiter) in Delimiters)
        {
            if (string.Equals(requested, name, StringComparison.OrdinalIgnoreCase) || requested == delimiter)
            {
                return (name, delimiter);
            }
        }
        return (requested, requested);
    }

    /// <summary>
    /// The separator that splits the sampled lines into the same number of fields (more than one)
    /// most often; a .tsv file prefers the tab, and a tie goes to the earlier separator.
    /// </summary>
    private static (string Name, string Delimiter) Sniff(string text, string fileName, List<string> warnings)
    {
        string[] lines = text.Split('\n', SampleLineCount + 1)
            .Take(SampleLineCount)
            .Select(line => line.TrimEnd('\r'))
            .Where(line => line.Length > 0)
            .ToArray();
        if (text.Length >= SampleByteCount && lines.Length > 1)
        {
            // The last line of a cut sample may be partial.
            lines = lines[..^1];
        }

        (string, string)? best = null;
        double bestScore = 0;
        foreach ((string name, string delimiter) in Delimiters)
        {
            int[] counts = [.. lines.Select(line => CountFields(line, delimiter[0]))];
            if (counts.Length == 0 || counts[0] < 2) continue;
            int consistent = counts.Count(count => count == counts[0]);
            double score = (double)consistent / counts.Length * Math.Min(counts[0], 100);
            if (delimiter == "\t" && Path.GetExtension(fileName).Equals(".tsv", StringComparison.OrdinalIgnoreCase))
            {
                score *= 2;
            }
            if (score > bestScore)
            {
                bestScore = score;
                best = (name, delimiter);
            }
        }
        if (best is { } found) return found;
        if (Path.GetExtension(fileName).Equals(".tsv", StringComparison.OrdinalIgnoreCase)) return Delimiters[2];
        if (lines.Length > 0)
        {
            warnings.Add("No field separator was found; the file is read as a single column.");
        }
        return Delimiters[0];
    }

    /// <summary>Counts fields split by delimiter outside double quotes.</summary>
    private static int CountFields(string line, char delimiter)
    {
        int count = 1;
        bool quoted = false;
        foreach (char character in line)
        {
            if (character == '"') quoted = !quoted;
            else if (character == delimiter && !quoted) count++;
        }
        return count;
    }

    private static Encoding DetectEncoding(byte[] sample, string? requested, List<string> warnings)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            try
            {
                return Encoding.GetEncoding(requested);
            }
            catch (ArgumentException)
            {
                warnings.Add($"The text encoding '{requested}' is unknown; the encoding was detected instead.");
            }
        }

        if (sample.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) return new UTF8Encoding(false);
        if (sample.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE])) return Encoding.Unicode;
        if (sample.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])) return Encoding.BigEndianUnicode;

        try
        {
            // A cut sample can end inside a multi-byte character, which is not an error.
            int length = sample.Length;
            if (length == SampleByteCount)
            {
                while (length > 0 && length > sample.Length - 4 && (sample[length - 1] & 0xC0) == 0x80) length--;
                if (length > 0 && sample[length - 1] >= 0xC0) length--;
            }
            new UTF8Encoding(false, throwOnInvalidBytes: true).GetCharCount(sample, 0, length);
            return new UTF8Encoding(false);
        }
        catch (DecoderFallbackException)
        {
            warnings.Add("The file is not valid UTF-8; it is read as Windows-1252.");
            return Encoding.GetEncoding(1252);
        }
    }

    private static byte[] ReadSample(string fileName)
    {
        using FileStream stream = File.OpenRead(fileName);
        byte[] buffer = new byte[(int)Math.Min(stream.Length, SampleByteCount)];
        stream.ReadExactly(buffer);
        return buffer;
    }
}
