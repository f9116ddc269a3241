/*
 * Picks a CSS colour variable and a 20-pixel regular Fluent UI icon for each Measure value, using
 * two independent switch expressions; the two methods share no state and can be called in any
 * order.
 */
using Renbetra.Catalog.Domain;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Helpers
{
    /// <summary>
    /// Maps a provisional <see cref="Measure"/> classification to its color and icon.
    /// </summary>
    public static class MeasureVisuals
    {
        /// <summary>
        /// Continuous, Discrete and Date share the info colour. Id has no case here, so it falls to
        /// the hint colour along with any other unlisted value.
        /// </summary>
        public static string ColorVar(Measure measure)
        {
            return measure switch
            {
                Measure.Continuous or Measure.Discrete => "var(--status-info)",
                Measure.Date => "var(--status-info)",
                Measure.Categorical => "var(--status-success)",
                Measure.Ordinal => "var(--status-warning)",
                Measure.Binary => "var(--status-success)",
                Measure.Text => "var(--neutral-foreground-rest)",
                _ => "var(--neutral-foreground-hint)",
            };
        }

        /// <summary>
        /// Builds a new icon instance on each call; unlisted values get the same document icon as
        /// Text.
        /// </summary>
        public static Icon Icon(Measure measure)
        {
            return measure switch
            {
                Measure.Continuous or Measure.Discrete => new Icons.Regular.Size20.DataHistogram(),
                Measure.Date => new Icons.Regular.Size20.DataScatter(),
                Measure.Categorical => new Icons.Regular.Size20.Column(),
                Measure.Ordinal => new Icons.Regular.Size20.ArrowSort(),
                Measure.Binary => new Icons.Regular.Size20.Options(),
                Measure.Text => new Icons.Regular.Size20.DocumentText(),
                Measure.Id => new Icons.Regular.Size20.Fingerprint(),
                _ => new Icons.Regular.Size20.DocumentText(),
            };
        }
    }
}
