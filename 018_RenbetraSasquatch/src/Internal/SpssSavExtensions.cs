/*
 * Applies a dataset's optional extension records to its columns and dataset-level metadata. Apply
 * decides the order of the records, and ApplyOne hands each one to Parse. Parse reads the payload
 * through the Payload cursor and the text helpers and returns deferred actions instead of changing
 * the dataset at once. Any ViewError raised by Require or Find while parsing discards every action
 * from that record and adds a diagnostic. Either all of a record's changes land or none do.
 */
using System.Globalization;

namespace Renbetra.Sasquatch.Internal;

internal static class SpssSavExtensions
{
    /// <summary>
    /// Runs four passes. The passes exist because subtype 14 removes columns and so changes
    /// data.Columns.Count, which subtype 11 validates against. Subtype 11 records that fit the
    /// pre-merge count are applied first. Subtype 14 merges run next. Subtype 13 and any subtype 11
    /// not yet applied run after the merge, and every other type-7 subtype runs last.
    /// </summary>
    internal static void Apply(SpssDataset data)
    {
        // Records whose subtype 11 payload matched the pre-merge column count, so the third pass
        // does not apply them twice.
        var attrIds = new HashSet<SpssDictionaryRecord>();
        foreach (var rec in data.Records)
        {
            // Payload size is RawData minus its first 16 bytes. For 5 columns, 40 bytes (8 per
            // column) or 60 bytes (12 per column) qualify here.
            if (rec.Subtype is 11 && (rec.RawData.Length - 16) is { } n &&
                (n == 8 * data.Columns.Count || n == 12 * data.Columns.Count))
            {
                ApplyOne(data, rec);
                attrIds.Add(rec);
            }
        }
        foreach (var rec in data.Records)
            if (rec.Subtype is 14) ApplyOne(data, rec);
        foreach (var rec in data.Records)
            if (rec.Subtype is 13 or 11 && !attrIds.Contains(rec)) ApplyOne(data, rec);
        foreach (var rec in data.Records)
            if (rec.Type == 7 && rec.Subtype is not (11 or 13 or 14)) ApplyOne(data, rec);
    }

    private static void ApplyOne(SpssDataset data, SpssDictionaryRecord rec)
    {
        List<Action> changes;
        // Parse throws before any action runs, so a malformed record leaves the dataset unchanged.
        try { changes = Parse(data, rec); }
        catch (ViewError ex)
        {
            data.Diagnostics.Add("InvalidOptionalExtension",
                $"Subtype {rec.Subtype}: {ex.Message} Original bytes were retained.", rec.Offset);
            return;
        }
        foreach (Action change in changes) change.Invoke();
    }

    /// <summary>
    /// Every subtype only validates and captures values here. Nothing is written until ApplyOne
    /// invokes the returned actions. Unlisted subtypes produce an empty list and are accepted
    /// without effect.
    /// </summary>
    private static List<Action> Parse(SpssDataset data, SpssDictionaryRecord rec)
    {
        List<Action> changes = [];
        // Skips the same 16 leading bytes that Apply subtracts in its size test.
        ReadOnlySpan<byte> bytes = rec.RawData.Span[16..];
        Payload payload = new(data, bytes);
        switch (rec.Subtype)
        {
            // Subtypes 3 and 4 are only length-checked. 32 bytes is eight 4-byte words, and 24
            // bytes is three 8-byte words.
            case 3: Require(bytes.Length >= 32, "Machine information is shorter than eight words."); break;
            case 4: Require(bytes.Length >= 24, "Floating constants are shorter than three words."); break;
            case 5:
                // Each non-empty row looks like "Set1= a b", which becomes set "Set1" with members
                // a and b. The '=' must be followed by a space, and that space is skipped with it.
                foreach (string row in data.Text(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    int at = row.IndexOf('=');
                    Require(at > 0 && at + 1 < row.Length && row[at + 1] == ' ', "Invalid variable set.");
                    var set = new SpssVariableSet(row[..at], Array.AsReadOnly(row[(at + 2)..].TrimEnd('\r', '\0').Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                    changes.Add(() => data.VariableSets.Add(set));
                }
                break;
            case 7 or 19:
                ParseResponseSets(data, bytes, changes);
                break;
            case 10: { string text = data.Text(bytes).TrimEnd('\0'); changes.Add(() => data.Subproduct = text); break; }
            case 11:
            {
                int count = data.Columns.Count;
                int size = bytes.Length;
                // An empty column list is rejected because both sizes would be zero. With 3
                // columns, 36 bytes means a width is stored between measure and alignment, and 24
                // bytes means it is not.
                Require(count != 0 && (size == 8 * count || size == 12 * count), "Display geometry does not match segment variables.");
                bool widths = size == 12 * count;
                foreach (SpssColumn column in data.Columns)
                {
                    int measure = payload.Int(), width = widths ? payload.Int() : -1, alignment = payload.Int();
                    // In the 8-byte form DisplayWidth is cleared to null, not left at its previous
                    // value.
                    changes.Add(() => { column.Measure = measure; column.DisplayWidth = widths ? width : null; column.Alignment = alignment; });
                }
                break;
            }
            case 13:
            {
                foreach (KeyValuePair<string, string> pair in Pairs(data.Text(bytes)))
                {
                    // Find throws ViewError for an unknown or ambiguous short name, which discards
                    // the whole record.
                    SpssColumn column = Find(data, pair.Key);
                    Require(pair.Value.Length != 0, "Empty long variable name.");
                    changes.Add(() => column.Name = pair.Value);
                }
                break;
            }
            case 14:
            {
                // Stops one column being used by two entries of the same record, since removals
                // are deferred and the columns are still present during parsing.
                HashSet<SpssColumn> claimed = [];
                foreach (KeyValuePair<string, string> pair in Pairs(data.Text(bytes)))
                {
                    // Widths up to 255 fit a single column. The upper bound comes from the
                    // dataset's RowLimit setting.
                    Require(int.TryParse(pair.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int width) && width > 255 && width <= data.Settings.RowLimit, "Invalid very-long-string width.");
                    int first = FindVls(data, pair.Key, width);
                    // Each segment but the last is 255 wide and accounts for 252 characters. Width
                    // 301 gives (301+251)/252 = 2 segments: one of 255, then a last segment with
                    // effective width 301-252 = 49.
                    int expected = (width + 251) / 252;
                    SpssColumn start = data.Columns[first];
                    Require(expected <= data.Columns.Count - first, "Missing very-long-string segments.");
                    var segments = new List<SpssStringSegment>(expected);
                    var remove = new List<SpssColumn>(expected - 1);
                    for (int index = 0; index < expected; index++)
                    {
                        SpssColumn column = data.Columns[first + index];
                        int effective = index < expected - 1 ? 255 : width - (expected - 1) * 252;
                        // The last column may be wider than its effective width but must use the
                        // same number of 8-byte words. For effective width 49, column widths 49
                        // through 56 pass.
                        Require(claimed.Add(column) && column.Width > 0 && (index < expected - 1 ? column.Width == effective : column.Width >= effective && (column.Width + 7) / 8 == (effective + 7) / 8), "Invalid very-long-string segment geometry.");
                        segments.AddRange(column.Segments);
                        if (index != 0) remove.Add(column);
    
                    }
                    // The first column takes the full width and every segment of the chain, and
                    // the other columns of the chain are removed from the dataset.
                    changes.Add(() => { start.Width = width; start.Segments.Clear(); start.Segments.AddRange(segments); foreach (SpssColumn c in remove) data.Columns.Remove(c); });
                }
                break;
            }
            case 16:
            {
                // The first 8-byte value is skipped. A count of -1 is stored as null, meaning
                // unknown.
                payload.Int64(); long rows = payload.Int64();
                Require(rows >= -1, "Invalid extended case count.");
                changes.Add(() => data.ExtendedRows = rows < 0 ? null : rows);
                break;
            }
            case 17:
            {
                string text = data.Text(bytes);
                int at = 0;
                SpssAttribute[] attrs = Attributes(text, ref at);
                // The attribute list must use up all the text apart from trailing NUL padding.
                Require(at == text.TrimEnd('\0').Length, "Trailing file attribute text.");
                changes.Add(() => data.Attributes.AddRange(attrs));
                break;
            }
            case 18:
            {
                string text = data.Text(bytes).TrimEnd('\0');
                int at = 0;
                // The text has the form name:attrs/name:attrs. Attributes stops at '/', and the
                // separator is consumed here before the next variable.
                while (at < text.Length)
                {
                    int separator = text.IndexOf(':', at);
                    Require(separator > at, "Missing variable attribute name.");
                    SpssColumn column = Find(data, text[at..separator]);
                    at = separator + 1;
                    SpssAttribute[] attrs = Attributes(text, ref at);
                    changes.Add(() => column.Attributes.AddRange(attrs));
                    if (at < text.Length) { Require(text[at] == '/', "Invalid attribute separator."); at++; }
                }
                break;
            }
            case 21:
                while (payload.Remaining != 0)
                {
                    SpssColumn column = Find(data, data.Text(payload.LengthBytes()));
                    int count = payload.Int(), labelLength = payload.Int();
                    // Each label needs at least two 4-byte length prefixes, so labelLength cannot
                    // exceed Remaining/8. This also bounds the list capacity before any label is
                    // read.
                    Require(count > 0 && count <= data.Settings.RowLimit && labelLength >= 0 && labelLength <= payload.Remaining / 8, "Invalid long-string label geometry.");
                    Require(column.Width != 0, "String labels reference a numeric variable.");
                    var labels = new List<SpssValueLabel>(labelLength);
                    for (int index = 0; index < labelLength; index++)
                    {
                        ReadOnlySpan<byte> value = payload.LengthBytes(), label = payload.LengthBytes();
                        labels.Add(new(new(null, data.Text(value, true), value.ToArray(), false), data.Text(label), label.ToArray()));
                    }
                    changes.Add(() => column.Labels.AddRange(labels));
                }
                break;
            case 22:
                while (payload.Remaining != 0)
                {
                    SpssColumn column = Find(data, data.Text(payload.LengthBytes()));
                    int count = payload.Byte();
                    Require(count <= 3 && column.Width != 0, "Invalid long-string missing count or variable.");
                    int length = payload.Int();
                    Require(length >= 0 && length <= data.Settings.RowLimit, "Invalid long-string missing length.");
                    var values = new List<SpssValue>(count);
                    for (int index = 0; index < count; index++)
                    {
                        // In the legacy layout every value after the first carries its own length
                        // prefix. Otherwise all values share the length read once above.
                        int valueLength = index != 0 && data.Settings.LongMissing == SpssLongStringMissingLayout.LegacyRepeatedLength ? payload.Int() : length;
                        ReadOnlySpan<byte> value = payload.Bytes(valueLength);
                        values.Add(new(null, data.Text(value, true), value.ToArray(), false));
                    }
                    SpssMissingValues definition = new(count, values, null, null, false, false);
                    changes.Add(() => column.Missing = definition);
                }
                break;
        }
        return changes;
    }

    /// <summary>
    /// The only exception type ApplyOne turns into a diagnostic.
    /// </summary>
    private sealed class ViewError(string message) : Exception(message);

    /// <summary>
    /// A forward-only cursor over the payload. Each read consumes bytes from the front, and the
    /// integer byte order is left to the dataset's Int32 and Int64.
    /// </summary>
    private ref struct Payload(SpssDataset data, ReadOnlySpan<byte> bytes)
    {
        private ReadOnlySpan<byte> bytes = bytes;
        public readonly int Remaining => bytes.Length;
        public ReadOnlySpan<byte> Bytes(int length)
        {
            // Rejects negative lengths and reads past the end with ViewError, so truncated
            // payloads become diagnostics.
            Require(length >= 0 && length <= bytes.Length, "Invalid extension field length.");
            ReadOnlySpan<byte> value = bytes[..length];
            bytes = bytes[length..];
            return value;
        }
        public int Int() => data.Int32(Bytes(4));
        public long Int64() => data.Int64(Bytes(8));
        public byte Byte() => Bytes(1)[0];
        /// <summary>
        /// Reads a 4-byte length, then that many bytes.
        /// </summary>
        public ReadOnlySpan<byte> LengthBytes() => Bytes(Int());
    }

    /// <summary>
    /// Terms are separated by tab or NUL and split at the first '='. The value may contain further
    /// '=' signs or be empty, but the name may not.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Pairs(string text)
    {
        foreach (string term in text.Split(new[] { '\t', '\0' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int at = term.IndexOf('=');
            Require(at > 0, "Missing name-pair separator.");
            yield return new(term[..at], term[(at + 1)..]);
        }
    }

    /// <summary>
    /// Looks for an ordinal ShortName match first. Only when there is none does it fall back to
    /// case-insensitive ShortName or Name. Columns "AGE" and "age" queried as "age" resolve
    /// exactly, while a query for "Age" is ambiguous. Two hits within either pass throw.
    /// </summary>
    private static SpssColumn Find(SpssDataset data, string name)
    {
        SpssColumn? result = null;
        foreach (SpssColumn column in data.Columns)
            if (string.Equals(column.ShortName, name, StringComparison.Ordinal)) { Require(result is null, "Ambiguous variable reference."); result = column; }
        if (result is null)
            foreach (SpssColumn column in data.Columns)
                if (string.Equals(column.ShortName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase)) { Require(result is null, "Ambiguous variable reference."); result = column; }
        return result ?? throw new ViewError($"Unknown variable reference '{name}'.");
    }

    /// <summary>
    /// Unlike Find, this tries every case-insensitive ShortName match and keeps only those followed
    /// by a chain with valid segment geometry, using the same rules Parse rechecks. Exactly one
    /// chain must qualify.
    /// </summary>
    private static int FindVls(SpssDataset data, string name, int width)
    {
        int result = -1, expected = (width + 251) / 252;
        for (int index = 0; index < data.Columns.Count; index++)
        {
            if (!string.Equals(data.Columns[index].ShortName, name, StringComparison.OrdinalIgnoreCase)) continue;
            if (expected > data.Columns.Count - index) continue;
            bool match = true;
            for (int part = 0; part < expected; part++)
            {
                int effective = part < expected - 1 ? 255 : width - (expected - 1) * 252, actual = data.Columns[index + part].Width;
                if (actual <= 0 || (part < expected - 1 ? actual != effective : actual < effective || (actual + 7) / 8 != (effective + 7) / 8)) { match = false; break; }
            }
            if (match) { Require(result < 0, "Ambiguous very-long-string segment chain."); result = index; }
        }
        Require(result >= 0, "Missing or invalid very-long-string segment chain.");
        return result;
    }

    /// <summary>
    /// Reads attributes of the form name('v1'\n'v2'\n) until the end of the text, a NUL or a '/'.
    /// Position is left after the last ')' so that callers can check what follows.
    /// </summary>
    private static SpssAttribute[] Attributes(string text, ref int position)
    {
        var attrs = new List<SpssAttribute>();
        while (position < text.Length && text[position] is not '\0' and not '/')
        {
            int open = text.IndexOf('(', position);
            Require(open > position, "Missing attribute opening parenthesis.");
            string name = text[position..open];
            position = open + 1;
            var values = new List<string>();
            while (position < text.Length && text[position] != ')')
            {
                Require(text[position] == '\'', "Missing attribute opening quote.");
                // A value ends only at a quote followed by a line feed, so values may contain
                // single quotes or bare line feeds.
                int close = text.IndexOf("'\n", position + 1, StringComparison.Ordinal);
                Require(close >= 0, "Missing attribute closing quote and line feed.");
                values.Add(text[(position + 1)..close]); position = close + 2;
            }
            Require(position < text.Length && text[position] == ')', "Missing attribute closing parenthesis.");
            position++;
            attrs.Add(new(name, values.AsReadOnly()));
        }
        return [.. attrs];
    }

    /// <summary>
    /// Parses at byte level because the embedded lengths count bytes, not characters. Each line is
    /// a name, '=', a kind letter C, D or E, the length-prefixed fields and a space-separated list
    /// of variables.
    /// </summary>
    private static void ParseResponseSets(SpssDataset data, ReadOnlySpan<byte> bytes,
        List<Action> changes)
    {
        // The '=' and line-feed bytes take the first byte of their encoding in the dataset's
        // encoding.
        byte space = data.Space, eq = data.Encoding.GetBytes("=")[0], lf = data.Encoding.GetBytes("\n")[0];
        while (!bytes.IsEmpty)
        {
            // Blank lines between sets are skipped.
            if (bytes[0] == lf) { bytes = bytes[1..]; continue; }
            ReadOnlySpan<byte> remaining = bytes;
            int eqpos = remaining.IndexOf(eq);
            Require(eqpos > 0 && eqpos + 1 < remaining.Length, "Invalid multiple-response name.");
            int lfpos = remaining.IndexOf(lf);
            // The '=' must come before the line ends, so a name cannot span lines.
            Require(lfpos < 0 || eqpos < lfpos, "Unterminated multiple-response name.");
            string name = data.Text(remaining[..eqpos]);
            remaining = remaining[(eqpos + 1)..];
            char kind = data.Text(remaining[..1])[0];
            remaining = remaining[1..];
            int? countInt = null;
            string? label = null;
            if (kind is 'E')
            {
                ConsumeSpace(ref remaining, space);
                countInt = Decimal(data, ref remaining);
            }
            Require(kind is 'C' or 'D' or 'E', "Unknown multiple-response kind.");
            if (kind != 'C') label = LengthText(data, ref remaining);
            ConsumeSpace(ref remaining, space);
            string countText = LengthText(data, ref remaining);
            ConsumeSpace(ref remaining, space);
            int end = remaining.IndexOf(lf);
            if (end < 0) end = remaining.Length;
            SpssMultipleResponseSet set = new(name, kind, label, countText, countInt,
                Array.AsReadOnly(data.Text(remaining[..end]).TrimEnd('\r', '\0').Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            // Without a final line feed the set runs to the end of the payload, and the loop
            // stops.
            bytes = end == remaining.Length ? default : remaining[(end + 1)..];
            changes.Add(() => data.MultipleResponseSets.Add(set));
        }
    }

    /// <summary>
    /// Reads the digits before the next space as an unsigned invariant integer, with no sign or
    /// padding, and consumes that space.
    /// </summary>
    private static int Decimal(SpssDataset data, ref ReadOnlySpan<byte> bytes)
    {
        int at = bytes.IndexOf(data.Space);
        Require(at >= 1, "Missing decimal length separator.");
        Require(int.TryParse(data.Text(bytes[..at]), NumberStyles.None, CultureInfo.InvariantCulture, out int value), "Invalid decimal length.");
        bytes = bytes[(at + 1)..];
        return value;
    }

    /// <summary>
    /// For "5 hello rest" this reads length 5, returns "hello" and leaves " rest".
    /// </summary>
    private static string LengthText(SpssDataset data, ref ReadOnlySpan<byte> bytes)
    {
        int length = Decimal(data, ref bytes);
        Require(length <= bytes.Length, "Truncated multiple-response text.");
        string value = data.Text(bytes[..length]);
        bytes = bytes[length..];
        return value;
    }

    private static void ConsumeSpace(ref ReadOnlySpan<byte> bytes, byte space)
    {
        Require(bytes.Length != 0 && bytes[0] == space, "Missing multiple-response separator.");
        bytes = bytes[1..];
    }

    /// <summary>
    /// Every validation failure goes through here, so ApplyOne can catch the resulting ViewError.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new ViewError(message);
    }
}
