using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renbetra.Figures.Rendering;

/// <summary>
/// Text measurement and achievable plot geometry for the publication SVG output.
///
/// This is the pure side of the renderer: width estimation, fitting, wrapping
/// and label placement, with no layout component in the loop.
/// </summary>
public static class FigureLayout
{
    /// <summary>
    /// The truncation marker.
    /// </summary>
    public const string Ellipsis = "…";

    /// <summary>
    /// Baseline-to-baseline spacing of wrapped and stacked text lines.
    /// </summary>
    public const double LineHeight = 13;

    /// <summary>
    /// Spacing of legend rows. Wider than <see cref="LineHeight"/> because the
    /// swatch's 10-unit cell needs the room.
    /// </summary>
    public const double LegendRowHeight = 16;

    /// <summary>
    /// Rotation of a crowded category label, in degrees below the horizontal.
    /// Changing it moves every rotated label.
    /// </summary>
    public const double RotatedAngle = 40;

    /// <summary>
    /// Maximum width a rotated category label may take before it is
    /// truncated.
    /// </summary>
    public const double RotatedMaxWidth = 120;

    /// <summary>
    /// Estimated advance width of <paramref name="text"/> at
    /// <paramref name="size"/> pixels.
    /// </summary>
    /// <remarks>
    /// No glyph metrics are available, so each character of a Latin sans-serif
    /// typeface is assigned a relative advance by the class of glyph it is.
    /// </remarks>
    public static double TextWidth(string text, double size, int weight = 400)
    {
        // Null and empty both measure 0, so callers need no null check before measuring.
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        // Units are fractions of the font size. For example, "Mt" is 0.86 + 0.30 = 1.16 units, or
        // 11.6 px at size 10 (12.53 px at weight 600 or above).
        var units = 0d;
        foreach (var c in text)
        {
            units += CharUnits(c);
        }

        var width = units * size;

        // Bold glyphs are wider than regular ones.
        return weight >= 600 ? width * 1.08 : width;
    }

    /// <summary>
    /// Relative advances by glyph class. Anything not listed, including non-Latin text, falls to
    /// the 0.52 default, so such widths are rough.
    /// </summary>
    private static double CharUnits(char c) => c switch
    {
        ' ' => 0.26,
        '.' or ',' or ';' or ':' or '\'' or '!' or '|' or 'i' or 'l' or 'I' or 't' or
            'f' or 'j' => 0.30,
        'r' => 0.36,
        '-' or '(' or ')' or '[' or ']' or '/' => 0.34,
        'm' or 'w' => 0.78,
        'M' or 'W' => 0.86,
        _ when char.IsUpper(c) => 0.64,
        _ when char.IsDigit(c) => 0.54,
        _ => 0.52,
    };

    /// <summary>
    /// <paramref name="text"/> shortened so <see cref="TextWidth"/> does not
    /// exceed <paramref name="maxWidth"/>, ending in <see cref="Ellipsis"/>.
    /// </summary>
    public static string Fit(string text, double maxWidth, double size, int weight = 400)
    {
        text ??= string.Empty;
        if (TextWidth(text, size, weight) <= maxWidth)
        {
            return text;
        }

        // The ellipsis width is reserved up front so that prefix plus marker together stay within
        // maxWidth.
        var ellipsis = TextWidth(Ellipsis, size, weight);
        var end = text.Length;

        // At least one character is always kept, so a very small maxWidth still yields one
        // character plus the ellipsis, which can be wider than maxWidth.
        while (end > 1 && TextWidth(text[..end], size, weight) + ellipsis > maxWidth)
        {
            end--;
        }

        // Trailing spaces are trimmed so the marker never follows a gap.
        return text[..end].TrimEnd() + Ellipsis;
    }

    /// <summary>
    /// <paramref name="text"/> wrapped to lines of at most
    /// <paramref name="maxWidth"/>, using at most <paramref name="maxLines"/>
    /// lines; the final line is truncated to fit.
    /// </summary>
    public static List<string> WrapToWidth(
        string text, double maxWidth, double size, int maxLines, int weight = 400)
    {
        var lines = new List<string>();
        // A null separator splits on any whitespace. Runs of spaces collapse, so the output need
        // not match the input spacing.
        var words = (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            // Empty or blank input still yields exactly one (empty) line, so callers can always
            // index line 0.
            lines.Add(string.Empty);
            return lines;
        }

        var current = new StringBuilder();
        for (var i = 0; i < words.Length; i++)
        {
            var candidate = current.Length == 0 ? words[i] : current + " " + words[i];
            // The first word on a line is always accepted. A single word wider than maxWidth stays
            // whole unless it ends up on the final line, where Fit shortens it.
            if (current.Length > 0 && TextWidth(candidate, size, weight) > maxWidth)
            {
                // Reaching the last permitted line puts all remaining words on it and truncates
                // them. Because of this check, the result never has more than maxLines lines when
                // maxLines is at least 1.
                if (lines.Count == maxLines - 1)
                {
                    // Out of lines: the rest on one truncated line.
                    lines.Add(Fit(current + " " + string.Join(" ", words[i..]), maxWidth,
                        size, weight));
                    return lines;
                }

                lines.Add(current.ToString());
                current.Clear();
                current.Append(words[i]);
            }
            else
            {
                current.Clear();
                current.Append(candidate);
            }
        }

        // Only the final line goes through Fit; earlier lines already fit or hold a single long
        // word.
        lines.Add(Fit(current.ToString(), maxWidth, size, weight));
        return lines;
    }

    /// <summary>
    /// A publication bar chart's category-label plan: the lines each label is
    /// drawn as, whether they are drawn rotated, how many to skip between drawn
    /// labels, and the vertical space the axis needs below its baseline. It is
    /// computed before anything is drawn because the plot bottom depends on it.
    /// </summary>
    public sealed record CategoryAxisPlan(
        IReadOnlyList<IReadOnlyList<string>> Lines,
        bool Rotated,
        int Step,
        double FontSize,
        double Height,
        double LeftReach);

    /// <summary>Sine and cosine of <see cref="RotatedAngle"/>, for <see cref="PlanCategoryAxis"/>.</summary>
    static readonly double RotatedSin = Math.Sin(RotatedAngle * Math.PI / 180);

    static readonly double RotatedCos = Math.Cos(RotatedAngle * Math.PI / 180);

    /// <summary>
    /// Plans a category axis for <paramref name="labels"/> laid out across
    /// <paramref name="slotWidth"/> pixels each.
    /// </summary>
    public static CategoryAxisPlan PlanCategoryAxis(
        IReadOnlyList<string> labels, double slotWidth, double fontSize = 11.5)
    {
        var count = labels.Count;
        if (count == 0)
        {
            return new CategoryAxisPlan(Array.Empty<IReadOnlyList<string>>(), false, 1,
                fontSize, 20, 0);
        }

        // 10 px of each slot is kept clear between neighbours, with a floor of 8. For example,
        // slotWidth 60 gives 50 px per label.
        var slot = Math.Max(8, slotWidth - 10);
        var singleLine = true;
        for (var i = 0; i < count && singleLine; i++)
        {
            singleLine = TextWidth(labels[i], fontSize) <= slot;
        }

        if (singleLine)
        {
            var lines = new List<IReadOnlyList<string>>(count);
            for (var i = 0; i < count; i++)
            {
                lines.Add(new[] { labels[i] });
            }

            return new CategoryAxisPlan(lines, false, 1, fontSize, 20, 0);
        }

        // Wrap first: horizontal text needs no rotation where it fits in two
        // lines of the slot.
        var small = Math.Min(fontSize, 11);
        var wrapped = new List<IReadOnlyList<string>>(count);
        var fits = true;
        for (var i = 0; i < count; i++)
        {
            // Each label gets at most two lines at the smaller font.
            var lines = WrapToWidth(labels[i], slot, small, 2);
            // If rejoining the wrapped lines does not reproduce the trimmed label, something was
            // truncated, and the plan falls through to rotation. A label with inner runs of spaces
            // also fails this test.
            if (string.Join(" ", lines) != labels[i].Trim()
                || lines.Any(l => TextWidth(l, small) > slot))
            {
                fits = false;   // wrapping would truncate or overflow a word: rotate instead
                break;
            }

            wrapped.Add(lines);
        }

        if (fits)
        {
            // Two lines plus padding: 13 × 2 + 7 = 33 px.
            return new CategoryAxisPlan(wrapped, false, 1, small, LineHeight * 2 + 7, 0);
        }

        // Rotated, drawing every Nth label where a slot is narrower than a line.
        var step = Math.Max(1, (int)Math.Ceiling((LineHeight + 1) / Math.Max(1.0, slotWidth)));
        var rotated = new List<IReadOnlyList<string>>(count);
        var longest = 0d;
        for (var i = 0; i < count; i++)
        {
            // Rotated labels are truncated at 120 px, so the axis height is bounded.
            var text = Fit(labels[i], RotatedMaxWidth, small);
            rotated.Add(new[] { text });
            longest = Math.Max(longest, TextWidth(text, small));
        }

        // Vertical drop of the longest rotated label plus 12 + 6 padding. For example, longest 100
        // px gives 12 + 64.3 + 6 ≈ 82.3 px of height and a left reach of 76.6 px.
        return new CategoryAxisPlan(rotated, true, step, small, 12 + longest * RotatedSin + 6,
            longest * RotatedCos);
    }

    /// <summary>
    /// The centred category label block as SVG: every line of every drawn label,
    /// at <c>axisY + LegendRowHeight</c> with <see cref="LineHeight"/>
    /// spacing, rotated about its end when <see cref="CategoryAxisPlan.Rotated"/>.
    /// </summary>
    public static string DrawCategoryAxis(
        CategoryAxisPlan plan, Func<int, double> xOf, double axisY, double minX,
        double maxX, string fill)
    {
        var builder = new StringBuilder();
        // Only every Step-th label is drawn; the others are skipped entirely.
        for (var index = 0; index < plan.Lines.Count; index += plan.Step)
        {
            var x = xOf(index);
            if (plan.Rotated)
            {
                // Rotated about the label's own end, which sits at the axis.
                var y = axisY + 10;
                builder.Append(
                    $"<text x=\"{Svg.N(x)}\" y=\"{Svg.N(y)}\" font-family=\"'Source Sans 3', system-ui, sans-serif\" font-size=\"{Svg.N(plan.FontSize)}\" fill=\"{fill}\" text-anchor=\"end\" transform=\"rotate(-{Svg.N(RotatedAngle)} {Svg.N(x)} {Svg.N(y)})\">{Svg.Esc(plan.Lines[index][0])}</text>");
                continue;
            }

            for (var line = 0; line < plan.Lines[index].Count; line++)
            {
                var text = plan.Lines[index][line];

                // Keep edge labels on the plot area.
                var half = TextWidth(text, plan.FontSize) / 2;
                // Clamping is done per line, so the two lines of one wrapped label can shift by
                // different amounts near an edge.
                var cx = Math.Max(minX + half, Math.Min(maxX - half, x));
                builder.Append(Svg.Text(cx, axisY + LegendRowHeight + line * LineHeight,
                    text, plan.FontSize, 400, fill, "middle"));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// The series legend block as SVG, its rows already at their y. A row wraps
    /// when including the next entry would pass <paramref name="maxWidth"/>,
    /// except that one entry is always placed whatever its width; the block
    /// starts at x = 0 and its rows are <see cref="LegendRowHeight"/> apart.
    /// </summary>
    /// <returns>
    /// The SVG, the measured block width, and how many rows it used; zero rows
    /// for no items.
    /// </returns>
    public static (string Svg, double Width, int Rows) LegendBlock(
        IReadOnlyList<(string Label, string Color)> items, double maxWidth,
        double fontSize = 11.5)
    {
        var builder = new StringBuilder();
        var x = 0d;
        var width = 0d;
        var row = 0;
        foreach (var (label, color) in items)
        {
            // Each entry is 15 px of swatch and gap, then the label, then an 18 px gap to the next
            // entry. For example, a 40 px label takes 73 px.
            var entry = 15 + TextWidth(label, fontSize) + 18;
            // The trailing 18 px gap is excluded from the test because the last entry in a row
            // needs no gap. The x > 0 condition places an over-wide entry alone on its row.
            if (x > 0 && x + entry - 18 > maxWidth)
            {
                // The row width is measured without its trailing gap.
                width = Math.Max(width, x - 18);
                x = 0;
                row++;
            }

            var y = row * LegendRowHeight;
            builder.Append(
                $"<rect x=\"{Svg.N(x)}\" y=\"{Svg.N(y - 8)}\" width=\"10\" height=\"10\" rx=\"2\" fill=\"{color}\"/>");
            builder.Append(Svg.Text(x + 15, y + 1, label, fontSize, 400, "#5b6573", "start"));
            x += entry;
        }

        width = Math.Max(width, x - 18);
        // The width is floored at 0 because an empty list leaves x − 18 at −18.
        return (builder.ToString(), Math.Max(0, width), items.Count == 0 ? 0 : row + 1);
    }

    /// <summary>
    /// Height a legend block occupies, for the caller to budget before drawing.
    /// </summary>
    public static double LegendHeight(
        IReadOnlyList<(string Label, string Color)> items, double maxWidth)
    {
        var rows = LegendBlock(items, maxWidth).Rows;
        // This lays the block out fully to count rows, so it must use the same default font size
        // as the drawing call to agree with it.
        return rows == 0 ? 0 : rows * LegendRowHeight;
    }

    /// <summary>
    /// Spreads values at least <paramref name="gap"/> apart, keeping their
    /// order and, where there is room, keeping them inside [lo, hi]. The result
    /// is in the input's order. Pushing right, then back under hi, then back
    /// above lo. Ties keep their input order because the sort is stable.
    /// </summary>
    public static double[] Repel(
        IReadOnlyList<double> desired, double gap, double lo, double hi)
    {
        var count = desired.Count;
        var output = new double[count];
        if (count == 0)
        {
            return output;
        }

        // OrderBy is a stable sort, so equal values keep their input order through the passes.
        var order = Enumerable.Range(0, count)
            .OrderBy(i => desired[i])
            .ToArray();
        // Positions are held in sorted order and mapped back to input order at the end.
        var positions = order.Select(i => desired[i]).ToArray();

        // Push right, at least one clearance above the neighbour's actual
        // position rather than its desired one.
        for (var i = 1; i < count; i++)
        {
            // For example, desired [5, 6, 100] with gap 10 becomes [5, 15, 100].
            positions[i] = Math.Max(positions[i], positions[i - 1] + gap);
        }

        // Clamp back down under the hi bound.
        if (positions[count - 1] > hi)
        {
            // The hi pass runs before the lo pass. When the values need more than hi − lo of room,
            // the lo pass wins and the top values end up above hi.
            positions[count - 1] = hi;
            for (var i = count - 2; i >= 0; i--)
            {
                positions[i] = Math.Min(positions[i], positions[i + 1] - gap);
            }
        }

        // Clamp back up above the lo bound.
        if (positions[0] < lo)
        {
            // Pushing up from lo can move values above positions the hi pass set.
            positions[0] = lo;
            for (var i = 1; i < count; i++)
            {
                positions[i] = Math.Max(positions[i], positions[i - 1] + gap);
            }
        }

        for (var i = 0; i < count; i++)
        {
            output[order[i]] = positions[i];
        }

        return output;
    }

    /// <summary>
    /// A scatter plot point's label, placed by <see cref="PlacePointLabels"/>.
    /// <see cref="Anchor"/> is the SVG text-anchor the position implies.
    /// </summary>
    public readonly record struct PlacedLabel(double X, double Y, string Anchor);

    // Candidate offsets from a point to its label's anchor, in order of
    // preference: right, left, above and below, then further out.
    private static readonly (double DX, double DY, string Anchor)[] PointCandidates =
    {
        (8, 4, "start"), (-8, 4, "end"),
        (0, -9, "middle"), (0, LineHeight + 1, "middle"),
        (8, -7, "start"), (-8, -7, "end"),
        (8, LineHeight + 2, "start"), (-8, LineHeight + 2, "end"),
        (8, -LineHeight - 6, "start"), (-8, -LineHeight - 6, "end"),
        (8, LineHeight * 2 + 1, "start"), (-8, LineHeight * 2 + 1, "end"),
        (0, -LineHeight - 9, "middle"), (0, LineHeight * 2 + 1, "middle"),
        (8, -LineHeight - 18, "start"), (-8, -LineHeight - 18, "end"),
    };

    /// <summary>
    /// Places one label per point, choosing each label's first candidate
    /// position that stays inside the bounds and misses every rectangle
    /// already placed, falling back to the preferred candidate if all 16 fail.
    /// </summary>
    public static List<PlacedLabel> PlacePointLabels(
        IReadOnlyList<(double X, double Y)> points,
        IReadOnlyList<double> widths,
        double height,
        double minX,
        double maxX,
        double minY,
        double maxY)
    {
        var placed = new List<(double X1, double Y1, double X2, double Y2)>();
        var labels = new List<PlacedLabel>(points.Count);
        for (var i = 0; i < points.Count; i++)
        {
            var width = widths[i];
            PlacedLabel chosen = default;
            var found = false;
            foreach (var (dx, dy, anchor) in PointCandidates)
            {
                var x = points[i].X + dx;
                var y = points[i].Y + dy;
                // The text-anchor decides which side of x the label's width extends from.
                var startX = anchor == "start" ? x : anchor == "end" ? x - width : x - width / 2;
                // The box runs from one label height above the baseline to 3 px below it, leaving
                // room for descenders.
                var rect = (startX, y - height, startX + width, y + 3);
                // A candidate that leaves the bounds is skipped, even if it is the preferred one.
                if (rect.Item1 < minX || rect.Item3 > maxX || rect.Item2 < minY || rect.Item4 > maxY)
                {
                    continue;
                }

                var overlaps = false;
                foreach (var other in placed)
                {
                    if (rect.Item1 < other.X2 && rect.Item3 > other.X1
                        && rect.Item2 < other.Y2 && rect.Item4 > other.Y1)
                    {
                        overlaps = true;
                        break;
                    }
                }

                if (!overlaps)
                {
                    chosen = new PlacedLabel(x, y, anchor);
                    // Each placed box becomes an obstacle for every later point, so input order
                    // sets priority.
                    placed.Add(rect);
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                // The fallback is the first candidate's offset, used even though it may overlap or
                // leave the bounds.
                chosen = new PlacedLabel(points[i].X + 8, points[i].Y + 4, "start");
                // The fallback is still recorded so later labels try to avoid it.
                placed.Add((chosen.X, chosen.Y - height, chosen.X + width, chosen.Y + 3));
            }

            labels.Add(chosen);
        }

        return labels;
    }
}
