namespace Renbetra.Data.CommandContracts.Services;

/// <summary>
/// The product attribution an edition writes into the outputs it produces.
/// </summary>
/// <remarks>
/// It is handed out by <see cref="DatasetsEditionFeatures"/>, because it is a fact about
/// what the edition is entitled to, not a description of the input.
/// </remarks>
public sealed record OutputCitation(
    string Text,
    string? Restriction,
    bool Optional)
{
    /// <summary>
    /// The line exactly as it is written into an output.
    /// </summary>
    /// <remarks>
    /// The text alone, or, when there is a restriction, the text, <c>". "</c>, the
    /// restriction and a closing period.
    /// </remarks>
    public string Line =>
        Restriction is null
            ? Text
            : Text + ". " + Restriction + ".";

    /// <summary>
    /// Whether the citation is written for this import - always, for a mandatory one.
    /// </summary>
    /// <remarks>
    /// <paramref name="chosen" /> is the flag that opts <i>in</i>; an optional citation is
    /// otherwise omitted.
    /// </remarks>
    public bool AppliesWhen(bool chosen)
    {
        // A mandatory citation ignores the flag and always applies; an optional one applies only
        // when chosen is true.
        return chosen || !Optional;
    }
}
