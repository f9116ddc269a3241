using System.Globalization;
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Data.Metadata;

/// <summary>
/// Reads and renders date and time summary statistics. Dates travel as ISO 8601 strings,
/// and a histogram step as a restricted ISO 8601 duration that converts to weeks, days,
/// hours, minutes and seconds without a calendar behind it, or to months and years
/// </summary>
public static class TemporalSummary
{
	// A month's records by the day is thirty-one
	public const int MaximumBins = 31;
	/// <summary>
	/// The bulk counts as too narrow when it spans fewer than a quarter of the whole-range bins.
	/// </summary>
	private const int SmallestBulkShare = 4;
	private const string DateForm = "yyyy-MM-dd";
	private const string DateTimeForm = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF";

	/// <summary>
	/// Ordered from shortest to longest, so the first one that fits is the smallest.
	/// </summary>
	private static readonly TemporalStep[] Steps = new[]
	{
		Seconds(1), Seconds(5), Seconds(15), Seconds(30), Seconds(60), Seconds(5 * 60), Seconds(15 * 60), Seconds(30 * 60), Seconds(60 * 60),
		Seconds(3 * 60 * 60), Seconds(6 * 60 * 60), Seconds(12 * 60 * 60), TemporalStep.Day, Seconds(7 * 24 * 60 * 60),
		TemporalStep.OfMonths(1), TemporalStep.OfMonths(3), TemporalStep.OfMonths(6), TemporalStep.OfMonths(12),
		TemporalStep.OfMonths(24), TemporalStep.OfMonths(60), TemporalStep.OfMonths(120), TemporalStep.OfMonths(240),
		TemporalStep.OfMonths(600), TemporalStep.OfMonths(1200), TemporalStep.OfMonths(2400), TemporalStep.OfMonths(6000),
		TemporalStep.OfMonths(12000),
	};

	/// <summary>
	/// Both forms in the invariant culture
	/// </summary>
	public static string Format(DateTime value, bool wholeDays)
	{
		return value.ToString(wholeDays ? DateForm : DateTimeForm, CultureInfo.InvariantCulture);
	}

	public static bool TryParse(string? text, out DateTime value)
	{
		var formats = new[] { DateForm, DateTimeForm };
		return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
	}

	public static string Display(string text)
	{
		// For display only: "2024-01-02T03:04:05" becomes "2024-01-02 03:04:05".
		return text.Replace('T', ' ');
	}

	/// <summary>
	/// Bins for the whole range, unless the bulk of the values covers fewer than a quarter
	/// of them; then the bins are chosen for the bulk instead, and widened to the minimum
	/// or maximum only where that still fits in <see cref="MaximumBins"/>
	/// </summary>
	public static TemporalBins? ChooseBins(DateTime minimum, DateTime maximum, DateTime bulkMinimum, DateTime bulkMaximum, TemporalStep grain)
	{
		var bins = ChooseBins(minimum, maximum, grain);
		if (bins == null) {
			return null;
		}
		// Counts bins from the bulk's first to its last, inclusive.
		var inBulk = bins.IndexOf(bulkMaximum) - bins.IndexOf(bulkMinimum) + 1;
		if (inBulk * SmallestBulkShare >= bins.Count) {
			return bins;
		}

		var focused = ChooseBins(bulkMinimum, bulkMaximum, grain);
		if (focused == null) {
			return bins;
		}
		// Indices are long because the outer minimum and maximum can fall far outside the focused
		// bins.
		var first = 0L;
		var last = focused.Count - 1L;
		// The maximum is tried first, then the minimum against what that leaves; an edge that
		// does not fit stays outside the bins
		if (focused.IndexOf(maximum) - first + 1 <= MaximumBins) {
			last = focused.IndexOf(maximum);
		}
		if (last - focused.IndexOf(minimum) + 1 <= MaximumBins) {
			// The minimum's index is zero or negative, so widening to it can only add bins in
			// front.
			first = focused.IndexOf(minimum);
		}
		return new TemporalBins(focused.StartOf((int)first), focused.Step, (int)(last - first + 1));
	}

	/// <summary>
	/// The smallest step that spans the range in at most <see cref="MaximumBins"/> bins,
	/// and that is a whole number of the collection's grain, so every record falls squarely
	/// inside a single bin. Null when the maximum is not after the minimum, or when no step fits
	/// </summary>
	public static TemporalBins? ChooseBins(DateTime minimum, DateTime maximum, TemporalStep grain)
	{
		if (maximum <= minimum) {
			return null;
		}
		foreach (var step in Steps)
		{
			// Steps that are not whole multiples of the grain are skipped so no record straddles
			// two bins.
			if (!step.IsWholeNumberOf(grain)) {
				continue;
			}
			// The count comes from the aligned origin, so an unaligned minimum may need one more
			// bin than the plain span suggests.
			var needed = new TemporalBins(minimum, step, 1).IndexOf(maximum) + 1;
			if (needed <= MaximumBins) {
				return new TemporalBins(minimum, step, (int)needed);
			}
		}
		return null;
	}

	/// <summary>
	/// Null unless the statistics carry a histogram with a readable start and step
	/// </summary>
	public static TemporalBins? ReadBins(SummaryStatistics? statistics)
	{
		var counts = statistics?.Histogram;
		if (counts == null || counts.Count <= 0
			|| !TryParse(statistics!.HistogramStart, out var origin)
			|| !TemporalStep.TryParse(statistics.HistogramStep, out var step))
		{
			return null;
		}
		return new TemporalBins(origin, step, counts.Count);
	}

	/// <summary>
	/// How many records fall before and after the histogram, or null when none do
	/// </summary>
	public static string? DescribeOutside(SummaryStatistics statistics, TemporalBins bins)
	{
		var kept = new List<string>();
		// Zero or missing counts are left out of the sentence.
		if (statistics.HistogramBelow is { } below and > 0) {
			kept.Add(Records(below) + " before " + bins.StartLabel(0));
		}
		if (statistics.HistogramAbove is { } above and > 0) {
			kept.Add(Records(above) + " after " + bins.EndLabel(bins.Count - 1));
		}
		return kept.Count == 0 ? null : "Not shown: " + string.Join(" and ", kept) + ".";
	}

	private static string Records(long count)
	{
		// For example 1234 gives "1,234 records" and 1 gives "1 record".
		return count.ToString("#,0", CultureInfo.InvariantCulture) + (count == 1 ? " record" : " records");
	}

	private static TemporalStep Seconds(long seconds)
	{
		return new TemporalStep(0, seconds * TimeSpan.TicksPerSecond);
	}
}

/// <summary>
/// A bin length: a whole number of months <b>or</b> a fixed number of ticks. It is written
/// as a restricted ISO 8601 duration, in years or months for the first and in weeks, days,
/// hours, minutes or seconds for the second
/// </summary>
public readonly record struct TemporalStep(int Months, long Ticks)
{
	public static TemporalStep Second { get; } = new TemporalStep(0, TimeSpan.TicksPerSecond);
	public static TemporalStep Day { get; } = new TemporalStep(0, TimeSpan.TicksPerDay);

	private const int LargestCount = 100000;

	private static readonly (long Size, string Symbol, char Unit)[] FixedUnits = new[]
	{
		(TimeSpan.TicksPerDay * 7, "P", 'W'), (TimeSpan.TicksPerDay, "P", 'D'),
		(TimeSpan.TicksPerHour, "PT", 'H'), (TimeSpan.TicksPerMinute, "PT", 'M'), (TimeSpan.TicksPerSecond, "PT", 'S'),
	};

	public static TemporalStep OfMonths(int months) => new TemporalStep(months, 0);

	public bool IsWholeNumberOf(TemporalStep grain)
	{
		// A month grain only divides month steps, while a tick grain is divided by every month
		// step and by tick steps that are multiples of it.
		return grain.Months > 0
			? Months > 0 && Months % grain.Months == 0
			: Months > 0 || Ticks % grain.Ticks == 0;
	}

	public override string ToString()
	{
		if (Months > 0) {
			// For example 24 months is written "P2Y" and 18 months "P18M".
			return Months % 12 == 0 ? "P" + (Months / 12) + "Y" : "P" + Months + "M";
		}
		// The largest unit that divides exactly wins: a step of 14 days becomes "P2W", and 36
		// hours "PT36H".
		foreach (var (size, symbol, unit) in FixedUnits)
		{
			if (Ticks % size == 0) {
				return FormattableString.Invariant($"{symbol}{Ticks / size}{unit}");
			}
		}
		return FormattableString.Invariant($"PT{Ticks / (double) TimeSpan.TicksPerSecond}S");
	}

	public static bool TryParse(string? text, out TemporalStep step)
	{
		step = default;
		// The shortest valid form is three characters, such as "P1D".
		if (text == null || text.Length < 3 || text[0] != 'P') {
			return false;
		}
		var symbol = text[1] == 'T' ? "PT" : "P";
		var unit = text[^1];
		// NumberStyles.None rejects signs, spaces and separators, and the 100000 limit keeps count
		// * 12 and count * size well within range.
		if (!int.TryParse(text.AsSpan(symbol.Length, text.Length - symbol.Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var count)
			|| count <= 0 || count > LargestCount)
		{
			return false;
		}
		// "M" means months only without the T; "PT5M" falls through to minutes.
		if (symbol == "P" && (unit == 'M' || unit == 'Y')) {
			step = OfMonths(unit == 'Y' ? count * 12 : count);
			return true;
		}
		foreach (var (size, fixedSymbol, fixedUnit) in FixedUnits)
		{
			if (fixedSymbol == symbol && fixedUnit == unit) {
				step = new TemporalStep(0, count * size);
				return true;
			}
		}
		return false;
	}
}

/// <summary>
/// A run of bins of one step. When the step is months the bins follow the calendar, so
/// "monthly" is a month and never thirty days; otherwise they are a fixed number of ticks.
/// The origin is aligned to whole steps counted from year zero or from tick zero, so two
/// ranges with the same step share their bin boundaries
/// </summary>
public sealed class TemporalBins
{
	public TemporalBins(DateTime start, TemporalStep step, int count)
	{
		if (step.Months <= 0 && step.Ticks <= 0) {
			throw new ArgumentException("A bin needs a length.", nameof(step));
		}
		Step = step;
		Count = count;
		// Origins are aligned down: a 3-month step starting in May gives April, counted from year
		// zero.
		Origin = step.Months > 0
			? MonthIndex(start) / step.Months * step.Months
			// Rounded down to a whole number of steps
			: start.Ticks / step.Ticks * step.Ticks;
	}

	public TemporalStep Step { get; }
	public int Count { get; }

	/// <summary>
	/// The start of the first bin: a month index when the step is months, otherwise ticks
	/// </summary>
	public long Origin { get; }

	public DateTime Start => StartOf(0);
	public long End => Origin + Count * (Step.Months > 0 ? Step.Months : Step.Ticks);

	public long IndexOf(DateTime value)
	{
		var distance = Step.Months > 0 ? MonthIndex(value) - Origin : value.Ticks - Origin;
		var size = Step.Months > 0 ? Step.Months : Step.Ticks;
		// DivRem truncates toward zero, so one is subtracted for a negative remainder to floor the
		// result; a value before the origin gets a negative index.
		var index = Math.DivRem(distance, size, out var remainder) - (remainder < 0 ? 1 : 0);
		return index;
	}

	public DateTime StartOf(int index)
	{
		if (Step.Months == 0) {
			return new DateTime(Math.Min(Origin + index * Step.Ticks, DateTime.MaxValue.Ticks));
		}
		// Clamped into the range DateTime can represent, since an index far outside the bins could
		// otherwise overflow the year.
		var month = Math.Clamp(Origin + (long) index * Step.Months, 12, MonthIndex(DateTime.MaxValue));
		return new DateTime((int) (month / 12), (int) (month % 12) + 1, 1);
	}

	public string StartLabel(int index)
	{
		return Step.Months > 0 ? MonthLabel(MonthIndex(StartOf(index))) : TimeLabel(StartOf(index));
	}

	public string EndLabel(int index)
	{
		if (Step.Months > 0) {
			return MonthLabel(Origin + (index + 1L) * Step.Months - 1);
		}
		// A bin of a day or more is labelled with its last day; a shorter one with the instant it ends at
		var lastTick = Step.Ticks >= TimeSpan.TicksPerDay ? Step.Ticks - TimeSpan.TicksPerDay : Step.Ticks;
		return TimeLabel(new DateTime(Math.Min(Origin + index * Step.Ticks + lastTick, DateTime.MaxValue.Ticks)));
	}

	public string Label(int index)
	{
		var start = StartLabel(index);
		var end = EndLabel(index);
		// A bin whose start and end read the same, such as one day, is labelled once.
		return start == end ? start : start + " – " + end;
	}

	private static long MonthIndex(DateTime value) => value.Year * 12L + value.Month - 1;

	private string MonthLabel(long month)
	{
		// Years past 9999 are shown as 9999
		var year = Math.Min(month / 12, 9999).ToString("D4", CultureInfo.InvariantCulture);
		// Steps in whole years are labelled by year alone, others by year and month.
		return Step.Months % 12 == 0 ? year : year + "-" + (month % 12 + 1).ToString("D2", CultureInfo.InvariantCulture);
	}

	private string TimeLabel(DateTime value)
	{
		// Precision follows the step: days for a day or more, minutes for a minute or more, else
		// seconds.
		var format = Step.Ticks >= TimeSpan.TicksPerDay ? "yyyy-MM-dd"
			: Step.Ticks >= TimeSpan.TicksPerMinute ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd HH:mm:ss";
		return value.ToString(format, CultureInfo.InvariantCulture);
	}
}
