using System.Collections.Generic;

namespace ZentaNex.Commands.Export;

/// <summary>
/// One allowed value within a code list.
/// </summary>
/// <param name="Notation">The code itself (e.g. "1", "Male", "synthetic"). The actual value.</param>
/// <param name="Label">Human-readable label(s) for this code, multilingual.</param>
public sealed record CodeRecord(
    string? Notation,
    Dictionary<string, string> Label)
{
    /// <summary>
    /// True when this code stands for a missing value rather than an observed one.
    /// </summary>
    public bool IsMissing { get; init; }
}
