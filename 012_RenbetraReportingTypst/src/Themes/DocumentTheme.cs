/*
 * Supplies three fixed theme presets, each pairing hex colour strings, font family names and page
 * margins with a style. For picks the preset for a style, and the read-only Color properties wrap
 * each hex value as a Typst rgb literal through Rgb. For returns the shared static instance
 * itself, so setting a property on the theme it returns changes that preset for every later caller
 * in the process.
 */
namespace Renbetra.Reporting.Typst.Themes;

/// <summary>
/// The palette, type and spacing the Typst generator applies to a document.
/// </summary>
public sealed class DocumentTheme
{
    /// <summary>
    /// Style is what IsRegistry and IsV7 compare against, so a preset's Style must match the field
    /// it is stored in.
    /// </summary>
    public DocumentStyle Style { get; set; }

    // Colours are hex strings; Typst's rgb("...") takes them directly.
    public string Paper { get; set; }
    public string Ink { get; set; }
    public string Accent { get; set; }
    public string Muted { get; set; }
    public string Rule { get; set; }
    public string Track { get; set; }
    public string Surface { get; set; }

    public string BodyFont { get; set; }
    public string HeaderFont { get; set; }
    public string MonoFont { get; set; }

    /// <summary>Page margins.</summary>
    public double MarginX { get; set; }
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }

    /// <summary>
    /// Compares only Style, so a theme built by hand with Style set to Registry counts as Registry
    /// whatever its colours and fonts are.
    /// </summary>
    public bool IsRegistry
    {
        get { return Style == DocumentStyle.Registry; }
    }

    public bool IsV7
    {
        get { return Style == DocumentStyle.RenbetraV7; }
    }

    /// <summary>
    /// The theme for <paramref name="style"/>.
    /// </summary>
    public static DocumentTheme For(DocumentStyle style)
    {
        // Any style other than Registry and RenbetraV7 falls back to Monograph.
        switch (style)
        {
            // For example, DocumentStyle.Registry returns the Registry instance, while Monograph
            // or any value without its own case reaches the default branch.
            case DocumentStyle.Registry:
                return Registry;
            case DocumentStyle.RenbetraV7:
                return RenbetraV7;
            default:
                return Monograph;
        }
    }

    /// <summary>
    /// The Monograph preset is also the fallback for every style For does not list.
    /// </summary>
    public static readonly DocumentTheme Monograph = new DocumentTheme
    {
        Style      = DocumentStyle.Monograph,
        Paper      = "FFFFFF",
        Ink        = "241F1A",
        Accent     = "7C2D2D",
        Muted      = "706659",
        Rule       = "E6DECF",
        Track      = "EBE3D5",
        Surface    = "F1E9DB",
        BodyFont   = "Libertinus Serif",
        HeaderFont = "Libertinus Serif",
        MonoFont   = "DejaVu Sans Mono",
        MarginX    = 0.83,
        MarginTop  = 0.85,
        MarginBottom = 0.85
    };

    public static readonly DocumentTheme Registry = new DocumentTheme
    {
        Style      = DocumentStyle.Registry,
        Paper      = "FFFFFF",
        Ink        = "161A22",
        Accent     = "2952CC",
        Muted      = "6A717F",
        Rule       = "E4E7EE",
        Track      = "EDF0F6",
        Surface    = "F6F8FB",
        BodyFont   = "Segoe UI",
        HeaderFont = "Segoe UI",
        MonoFont   = "DejaVu Sans Mono",
        MarginX    = 0.83,
        MarginTop  = 0.82,
        MarginBottom = 0.8
    };

    public static readonly DocumentTheme RenbetraV7 = new DocumentTheme
    {
        Style      = DocumentStyle.RenbetraV7,
        Paper      = "FFFFFF",
        Ink        = "000000",
        Accent     = "0075AF",
        Muted      = "666666",
        Rule       = "D3D3D3",
        Track      = "F5F5F5",
        Surface    = "F5F5F5",
        BodyFont   = "Calibri",
        HeaderFont = "Calibri",
        MonoFont   = "Consolas",
        MarginX    = 1.0,
        MarginTop  = 1.0,
        MarginBottom = 1.0
    };

    /// <summary>
    /// Each Color property runs Rgb on its hex field when it is read, so a change to Paper shows up
    /// in PaperColor on the next read.
    /// </summary>
    public string PaperColor { get { return Rgb(Paper); } }
    public string InkColor { get { return Rgb(Ink); } }
    public string AccentColor { get { return Rgb(Accent); } }
    public string MutedColor { get { return Rgb(Muted); } }
    public string RuleColor { get { return Rgb(Rule); } }
    public string TrackColor { get { return Rgb(Track); } }
    public string SurfaceColor { get { return Rgb(Surface); } }

    /// <summary>Typst's literal for a hex colour.</summary>
    public static string Rgb(string hex)
    {
        // The hex string is inserted as given after a leading '#', with no check on its length or
        // characters: "7C2D2D" becomes rgb("#7C2D2D").
        return "rgb(\"#" + hex + "\")";
    }
}
