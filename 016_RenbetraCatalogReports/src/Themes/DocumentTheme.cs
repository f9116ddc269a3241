/*
 * Keeps the colour, font and margin tokens for typesetting reports, plus two preset looks. For
 * maps a style to a preset, and the colour properties wrap the stored hex in Typst rgb values that
 * the renderers paste straight into markup. Instances are built only through object initializers
 * with every required token set.
 */
using Renbetra.Data.CommandContracts.Options;

namespace Renbetra.Catalog.Reports.Themes;

/// <summary>
/// Colour, font and margin tokens shared by every full report, with the two looks a
/// report can be typeset in.
/// </summary>
public sealed class DocumentTheme
{
    public static readonly DocumentTheme Monograph = new()
    {
        Style = DocumentStyle.Monograph,
        Paper = "FFFFFF", Ink = "241F1A", Accent = "7C2D2D", Muted = "9A8F80",
        Rule = "E6DECF", Track = "EBE3D5", Surface = "F1E9DB",
        BodyFont = "Source Serif 4", MonoFont = "IBM Plex Mono",
        MarginX = 0.83, MarginTop = 0.85, MarginBottom = 0.85,
    };

    /// <summary>The crisp, modern look.</summary>
    public static readonly DocumentTheme Registry = new()
    {
        Style = DocumentStyle.Registry,
        Paper = "FFFFFF", Ink = "161A22", Accent = "2952CC", Muted = "9AA0AB",
        Rule = "E4E7EE", Track = "EDF0F6", Surface = "F6F8FB",
        BodyFont = "IBM Plex Sans", MonoFont = "IBM Plex Mono",
        MarginX = 0.83, MarginTop = 0.82, MarginBottom = 0.80,
    };

    /// <summary>
    /// Any style other than Registry, including undefined enum values, falls back to Monograph.
    /// Both results are shared static instances.
    /// </summary>
    public static DocumentTheme For(DocumentStyle style) => style switch
    {
        DocumentStyle.Registry => Registry,
        _ => Monograph,
    };

    /// <summary>
    /// TypstWriter.Chip uses this to draw filled accent chips instead of outlined ones.
    /// </summary>
    public bool IsRegistry => Style == DocumentStyle.Registry;

    public required DocumentStyle Style { get; init; }

    /// <summary>Tokens are stored as bare hex.</summary>
    public required string Paper { get; init; }
    public required string Ink { get; init; }
    public required string Accent { get; init; }
    public required string Muted { get; init; }
    public required string Rule { get; init; }
    public required string Track { get; init; }
    public required string Surface { get; init; }
    public required string BodyFont { get; init; }
    public required string MonoFont { get; init; }
    /// <summary>
    /// Margins are in inches. DocumentShell writes them to at most three decimals with an "in"
    /// suffix, so 0.83 becomes "0.83in".
    /// </summary>
    public required double MarginX { get; init; }
    public required double MarginTop { get; init; }
    public required double MarginBottom { get; init; }

    /// <summary>
    /// For example, "2952CC" becomes rgb("#2952CC"), so the tokens must be stored without a leading
    /// '#'.
    /// </summary>
    public static string Rgb(string hex) => $"rgb(\"#{hex}\")";

    public string PaperColor => Rgb(Paper);
    public string InkColor => Rgb(Ink);
    public string AccentColor => Rgb(Accent);
    public string MutedColor => Rgb(Muted);
    public string RuleColor => Rgb(Rule);
    public string TrackColor => Rgb(Track);
    public string SurfaceColor => Rgb(Surface);
}
