using System.Text;

namespace ZentaNex.Blazor.Helpers;

/// <summary>One text encoding a select offers: the name readers and writers take, and its caption.</summary>
public sealed record EncodingChoice(string Value, string Text);

/// <summary>The text encodings the import and export options offer.</summary>
public static class EncodingChoices
{
    static EncodingChoices()
    {
        // The code pages (windows-125x, IBM, ...) that statistical files carry.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>The encodings most files use.</summary>
    public static IReadOnlyList<EncodingChoice> Common { get; } =
    [
        new("utf-8", "UTF-8"),
        new("windows-1252", "Western European (Windows-1252)"),
        new("iso-8859-1", "Western European (ISO-8859-1)"),
        new("iso-8859-15", "Western European (ISO-8859-15)"),
        new("utf-16", "UTF-16"),
    ];

    /// <summary>Every other encoding this machine knows, by caption; a current name that is neither
    /// common nor known is listed too, so the select still shows it.</summary>
    public static IReadOnlyList<EncodingChoice> OthersWithCurrent(string? current)
    {
        var others = Encoding.GetEncodings()
            .Select(info => new EncodingChoice(info.Name, $"{info.DisplayName} ({info.Name})"))
            .Concat(CodePagesEncodingProvider.Instance.GetEncodings()
                .Select(info => new EncodingChoice(info.Name, $"{info.DisplayName} ({info.Name})")))
            .Where(choice => !Common.Any(common => string.Equals(common.Value, choice.Value, StringComparison.OrdinalIgnoreCase)))
            .DistinctBy(choice => choice.Value, StringComparer.OrdinalIgnoreCase)
            .OrderBy(choice => choice.Text, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (!string.IsNullOrWhiteSpace(current)
            && !Common.Any(choice => string.Equals(choice.Value, current, StringComparison.OrdinalIgnoreCase))
            && !others.Any(choice => string.Equals(choice.Value, current, StringComparison.OrdinalIgnoreCase)))
        {
            others.Insert(0, new EncodingChoice(current, current));
        }
        return others;
    }
}
