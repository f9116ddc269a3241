/*
 * Provides a Blazor input that edits an Iso8601TemporalExpression through a popover with Day,
 * Month, Year and Range tabs, and shows the current value as a short summary on a trigger button.
 * Opening the popover fills private view and text fields from Value. Each tab's text box and grid
 * handlers then parse what was typed or clicked, keep the shown month or year page in step, and
 * pass a new expression to Commit, which sets CurrentValue. BuildRenderTree draws all markup by
 * hand from those fields. Handlers only change fields and rely on the re-render that an event
 * callback bound to this component triggers. When the cascaded MetadataReadOnly flag is set, only
 * the summary or "Not set" is drawn.
 */
using Renbetra.Catalog.Domain.Entities;
using System.Diagnostics.CodeAnalysis;
using ZentaNex.Blazor.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Globalization;
using RegularIcons = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// The value type is nullable: null means nothing is chosen, which is what Clear assigns and what
/// makes the trigger show its placeholder.
/// </summary>
public class Iso8601Control : FluentInputBase<Iso8601TemporalExpression?>
{
    /// <summary>
    /// Matched by the cascade name "MetadataReadOnly"; when true, BuildRenderTree returns before
    /// drawing the trigger or popover, so none of the editing handlers can run.
    /// </summary>
    [CascadingParameter(Name = "MetadataReadOnly")]
    public bool MetadataReadOnly { get; set; }

    /// <summary>
    /// The Fluent UI library configuration is passed straight to FluentInputBase; this control
    /// keeps no use of it itself.
    /// </summary>
    public Iso8601Control(LibraryConfiguration configuration) : base(configuration) { }

    /// <summary>
    /// Decides whether the backdrop and popover panel are rendered; only OpenPopover and
    /// ClosePopover change it.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Year shown by the Day/Range calendar header and by the Month tab; navigation buttons change
    /// it without committing a value.
    /// </summary>
    private int _viewYear;
    /// <summary>
    /// First year of the twelve-year page in the Year tab; every assignment here uses year / 12 *
    /// 12 or moves it by 12, so it stays on a page boundary.
    /// </summary>
    private int _yearBase;
    /// <summary>
    /// One of "day", "month", "year" or "range", compared as plain strings; BuildRenderTree sends
    /// any other value to its year branches, so a new tab needs its string added to the tabs array
    /// and to each comparison.
    /// </summary>
    private string _mode = "day";
    /// <summary>
    /// Month (1 to 12) shown by the calendar; it indexes MonthAbbrev as _viewMonth - 1, so
    /// ShiftMonth must keep it in range.
    /// </summary>
    private int _viewMonth = 1;
    /// <summary>
    /// "start" or "end": which range box the next calendar click fills and which range input gets
    /// the active class.
    /// </summary>
    private string _activeEnd = "start";
    /// <summary>
    /// The five text fields hold raw typed text, which may be partial or invalid; they are kept
    /// apart from Value so half-typed input survives re-renders while Value keeps the last complete
    /// entry.
    /// </summary>
    private string _dayText = string.Empty;
    private string _monthText = string.Empty;
    private string _yearText = string.Empty;
    private string _rangeStartText = string.Empty;
    private string _rangeEndText = string.Empty;

    /// <summary>
    /// Indexed by month number minus one, for the calendar title, the month grid and the summary
    /// text.
    /// </summary>
    private static readonly string[] MonthAbbrev =
    {
        "Jan", "Feb", "Mar", "Apr", "May", "Jun",
        "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
    };

    /// <summary>
    /// Starts on Sunday to line up with DayOfWeek numbering, which BuildMonthGrid uses as the
    /// column offset.
    /// </summary>
    private static readonly string[] WeekdayInitials =
        { "S", "M", "T", "W", "T", "F", "S" };

    /// <summary>
    /// InMonth is false for days borrowed from the previous or next month to fill the grid; those
    /// cells get the muted class but stay clickable.
    /// </summary>
    private sealed record DayCell(DateOnly Date, bool InMonth);

    private void TogglePopover()
    {
        if (_open)
        {
            ClosePopover();
        }
        else
        {
            OpenPopover();
        }
    }

    private void OpenPopover()
    {
        // State is rebuilt before the panel is shown, so text left from an earlier, abandoned
        // opening never appears and the first render reflects the current Value.
        InitFromValue();
        _open = true;
    }

    private void ClosePopover()
    {
        _open = false;
    }

    private void InitFromValue()
    {
        // These defaults stand when Value has no start date: Day tab, calendar on today's month,
        // year page holding today.
        var today = DateTime.Today;
        _viewYear = today.Year;
        _viewMonth = today.Month;
        // Integer division rounds down to a page start, e.g. 2024 / 12 = 168, and 168 * 12 = 2016,
        // giving the page 2016 to 2027.
        _yearBase = today.Year / 12 * 12;
        _mode = "day";
        _activeEnd = "start";
        _dayText = string.Empty;
        _monthText = string.Empty;
        _yearText = string.Empty;
        _rangeStartText = string.Empty;
        _rangeEndText = string.Empty;

        // Null here covers both a null Value and a value without a start date; either way the
        // control opens on the empty Day tab.
        var start = Value?.StartDate;
        if (start is null) return;

        // Ranges are checked before granularity, so a range always opens on the Range tab. Its
        // endpoints go through FormatDayText, which turns a year-only start of 2020 into
        // "2020-01-01".
        if (Value!.IsRange)
        {
            _mode = "range";
            _rangeStartText = FormatDayText(Value.StartDate);
            _rangeEndText = FormatDayText(Value.EndDate);
            _viewYear = start.Year;
            _viewMonth = start.Month ?? 1;
            return;
        }

        // Granularity picks the tab. Anything other than Year or Month, including date-time
        // values, opens on the Day tab with only the date part in the text box.
        switch (start.DateGranularity)
        {
            case Granularity.Year:
                _mode = "year";
                _yearText = start.Year.ToString("D4");
                _viewYear = start.Year;
                _yearBase = start.Year / 12 * 12;
                break;
            case Granularity.Month:
                _mode = "month";
                _viewYear = start.Year;
                _viewMonth = start.Month ?? 1;
                _monthText = $"{start.Year:D4}-{_viewMonth:D2}";
                break;
            default:
                _mode = "day";
                _viewYear = start.Year;
                _viewMonth = start.Month ?? 1;
                _dayText = FormatDayText(start);
                break;
        }
    }

    /// <summary>
    /// Missing month or day defaults to 1 and parts are zero-padded; a null endpoint gives an empty
    /// string, which RangeBounds cannot parse, so that end must be typed or clicked before a range
    /// commits.
    /// </summary>
    private static string FormatDayText(PartialDateTime? p) =>
        p is null
            ? string.Empty
            : $"{p.Year:D4}-{p.Month ?? 1:D2}-{p.Day ?? 1:D2}";

    /// <summary>
    /// Example for March 2024: 1 March is a Friday, offset 5, so cell 0 is 25 February and cell 41
    /// is 6 April; the cells outside March are marked not in month.
    /// </summary>
    private List<DayCell> BuildMonthGrid(int year, int month)
    {
        var first = new DateOnly(year, month, 1);
        var startOffset = (int)first.DayOfWeek; // 0=Sun
        // Six rows of seven always fit a month: the worst case, a 31-day month starting on
        // Saturday, ends at cell 36.
        var cells = new List<DayCell>(42);
        for (var i = 0; i < 42; i++)
        {
            var d = first.AddDays(i - startOffset);
            cells.Add(new DayCell(d, d.Month == month && d.Year == year));
        }
        return cells;
    }

    /// <summary>
    /// Wraps across year ends, e.g. January with delta -1 gives m = 0, which becomes 12 with
    /// _viewYear one lower; the loops also handle deltas larger than twelve.
    /// </summary>
    private void ShiftMonth(int delta)
    {
        var m = _viewMonth + delta;
        while (m < 1)
        {
            m += 12;
            _viewYear--;
        }
        while (m > 12)
        {
            m -= 12;
            _viewYear++;
        }
        _viewMonth = m;
    }

    /// <summary>
    /// Used only for highlighting in the calendar; outside Day mode, or when the text does not
    /// parse as yyyy-MM-dd, no cell is marked.
    /// </summary>
    private DateOnly? SelectedDay()
    {
        if (_mode != "day") return null;
        return DateOnly.TryParseExact(_dayText, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>
    /// Both range texts must parse or the result is (null, null); when they parse, the earlier date
    /// is returned first, so reversed input still forms a valid span.
    /// </summary>
    private (DateOnly? start, DateOnly? end) RangeBounds()
    {
        var hasStart = DateOnly.TryParseExact(_rangeStartText, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var rs);
        var hasEnd = DateOnly.TryParseExact(_rangeEndText, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var re);
        if (!hasStart || !hasEnd) return (null, null);
        // Example: start text 2024-03-10 and end text 2024-03-02 give (2 March, 10 March); the
        // text fields themselves stay as typed.
        var (a, b) = rs <= re ? (rs, re) : (re, rs);
        return (a, b);
    }

    /// <summary>
    /// Only the visible tab changes; Value and all text fields are left alone, so switching tabs
    /// commits nothing.
    /// </summary>
    private void SetMode(string mode)
    {
        _mode = mode;
    }

    /// <summary>
    /// In Range mode a calendar click fills a range end instead of choosing a single day; in Day
    /// mode it commits a day-precision value and closes the panel.
    /// </summary>
    private async Task OnDayClicked(DateOnly date)
    {
        if (_mode == "range")
        {
            await OnRangeDayClicked(date);
            return;
        }
        // Text and view move to the clicked date first, so a muted cell from a neighbouring month
        // also brings the calendar to that month on the next render.
        _dayText = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _viewYear = date.Year;
        _viewMonth = date.Month;
        await Commit(new Iso8601TemporalExpression(new PartialDateTime(date)));
        ClosePopover();
    }

    /// <summary>
    /// Runs on every keystroke through oninput; Value changes only when the whole text parses as
    /// yyyy-MM-dd, and the panel stays open.
    /// </summary>
    private async Task OnDayInput(ChangeEventArgs e)
    {
        _dayText = e.Value?.ToString() ?? string.Empty;
        if (DateOnly.TryParseExact(_dayText, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
        {
            _viewYear = d.Year;
            _viewMonth = d.Month;
            await Commit(new Iso8601TemporalExpression(new PartialDateTime(d)));
        }
    }

    /// <summary>
    /// Enter only closes, and only when the text is a valid date; the value was already committed
    /// by OnDayInput.
    /// </summary>
    private void OnDayKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" &&
            DateOnly.TryParseExact(_dayText, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
        {
            ClosePopover();
        }
    }

    /// <summary>
    /// The year comes from the Month tab header, so the committed value uses whichever year is
    /// currently shown there.
    /// </summary>
    private async Task OnMonthClicked(int month)
    {
        _viewMonth = month;
        _monthText = $"{_viewYear:D4}-{month:D2}";
        await Commit(new Iso8601TemporalExpression(new PartialDateTime(_viewYear, month)));
        ClosePopover();
    }

    /// <summary>
    /// Same flow as OnDayInput, but for "YYYY-MM" text, committing a month-precision value and
    /// moving the Month tab to the parsed year.
    /// </summary>
    private async Task OnMonthInput(ChangeEventArgs e)
    {
        _monthText = e.Value?.ToString() ?? string.Empty;
        if (TryParseMonth(_monthText, out var y, out var m))
        {
            _viewYear = y;
            _viewMonth = m;
            await Commit(new Iso8601TemporalExpression(new PartialDateTime(y, m)));
        }
    }

    private void OnMonthKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && TryParseMonth(_monthText, out _, out _))
        {
            ClosePopover();
        }
    }

    /// <summary>
    /// Commits a year-precision value and re-pages the year grid around it before closing.
    /// </summary>
    private async Task OnYearClicked(int year)
    {
        _yearText = year.ToString("D4");
        _viewYear = year;
        _yearBase = year / 12 * 12;
        await Commit(new Iso8601TemporalExpression(new PartialDateTime(year)));
        ClosePopover();
    }

    /// <summary>
    /// Commits on each keystroke that leaves exactly four digits, e.g. "2031" moves the page to
    /// 2028 to 2039.
    /// </summary>
    private async Task OnYearInput(ChangeEventArgs e)
    {
        _yearText = e.Value?.ToString() ?? string.Empty;
        if (TryParseYear(_yearText, out var y))
        {
            _viewYear = y;
            _yearBase = y / 12 * 12;
            await Commit(new Iso8601TemporalExpression(new PartialDateTime(y)));
        }
    }

    private void OnYearKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && TryParseYear(_yearText, out _))
        {
            ClosePopover();
        }
    }

    /// <summary>
    /// Called with plus or minus 12 from the Year tab arrows, so the page start stays a multiple of
    /// twelve.
    /// </summary>
    private void ShiftYearPage(int delta)
    {
        _yearBase += delta;
    }

    /// <summary>
    /// Clicks alternate between the ends: the first fills start and arms end, the second fills end
    /// and arms start again. A commit happens only once both texts parse.
    /// </summary>
    private async Task OnRangeDayClicked(DateOnly date)
    {
        var iso = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (_activeEnd == "start")
        {
            _rangeStartText = iso;
            _activeEnd = "end";
        }
        else
        {
            _rangeEndText = iso;
            _activeEnd = "start";
        }
        await TryCommitRange();
    }

    /// <summary>
    /// Typing in the start box makes it the active end, moves the calendar to the date once it
    /// parses, and commits whenever both ends are valid.
    /// </summary>
    private async Task OnRangeStartInput(ChangeEventArgs e)
    {
        _rangeStartText = e.Value?.ToString() ?? string.Empty;
        _activeEnd = "start";
        if (DateOnly.TryParseExact(_rangeStartText, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
        {
            _viewYear = d.Year;
            _viewMonth = d.Month;
        }
        await TryCommitRange();
    }

    /// <summary>
    /// Mirror of OnRangeStartInput for the end box.
    /// </summary>
    private async Task OnRangeEndInput(ChangeEventArgs e)
    {
        _rangeEndText = e.Value?.ToString() ?? string.Empty;
        _activeEnd = "end";
        if (DateOnly.TryParseExact(_rangeEndText, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
        {
            _viewYear = d.Year;
            _viewMonth = d.Month;
        }
        await TryCommitRange();
    }

    /// <summary>
    /// Focus only selects which box the next calendar click fills; no text or value changes.
    /// </summary>
    private void OnRangeStartFocus()
    {
        _activeEnd = "start";
    }

    private void OnRangeEndFocus()
    {
        _activeEnd = "end";
    }

    /// <summary>
    /// Both endpoints are stored at day precision and in ascending order as returned by
    /// RangeBounds; if either text is missing or invalid, Value is left unchanged.
    /// </summary>
    private async Task TryCommitRange()
    {
        var (start, end) = RangeBounds();
        if (start is null || end is null) return;
        var startPp = new PartialDateTime(start.Value);
        var endPp = new PartialDateTime(end.Value);
        await Commit(new Iso8601TemporalExpression(startPp, endPp));
    }

    /// <summary>
    /// The single point where a chosen expression leaves the control: it goes through the base
    /// class CurrentValue setter. The returned Task is already complete, so awaiting it adds no
    /// delay.
    /// </summary>
    private Task Commit(Iso8601TemporalExpression expression)
    {
        CurrentValue = expression;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shared by the trigger's dismiss icon and the footer button; text fields are not reset here
    /// because InitFromValue clears them on the next opening.
    /// </summary>
    private void Clear()
    {
        CurrentValue = null;
        ClosePopover();
    }

    /// <summary>
    /// An empty result means there is no value to show, which BuildRenderTree uses as hasValue. A
    /// range reads like "2 Mar 2024 → 10 Mar 2024", with "…" for an end that formats empty.
    /// </summary>
    private string FormatSummary()
    {
        if (Value?.StartDate is null) return string.Empty;
        if (Value.IsRange)
        {
            var s = FormatOne(Value.StartDate);
            var e = FormatOne(Value.EndDate);
            var left = string.IsNullOrEmpty(s) ? "…" : s;
            var right = string.IsNullOrEmpty(e) ? "…" : e;
            return left + " → " + right;
        }
        return FormatOne(Value.StartDate);
    }

    /// <summary>
    /// Formats at the endpoint's own granularity, so a month value shows "Mar 2024" and a year
    /// value just "2024".
    /// </summary>
    private static string FormatOne(PartialDateTime? p)
    {
        if (p is null) return string.Empty;
        switch (p.DateGranularity)
        {
            case Granularity.Year:
                return p.Year.ToString("D4");
            case Granularity.Month:
                return $"{MonthAbbrev[(p.Month ?? 1) - 1]} {p.Year:D4}";
            default:
                // The day number has no padding, giving "5 Mar 2024" rather than "05 Mar 2024".
                var s = $"{p.Day ?? 1} {MonthAbbrev[(p.Month ?? 1) - 1]} {p.Year:D4}";
                // A time is appended only for DateTime values that have both hour and minute.
                // For example, "5 Mar 2024, 09:30".
                if (p.DateGranularity == Granularity.DateTime && p.Hour is not null && p.Minute is not null)
                {
                    s += $", {p.Hour.Value:D2}:{p.Minute.Value:D2}";
                }
                return s;
        }
    }

    /// <summary>
    /// Requires the exact "YYYY-MM" shape: "2024-03" gives 2024 and 3, "2024-3" fails on length and
    /// "2024-13" fails the month range check.
    /// </summary>
    private static bool TryParseMonth(string value, out int year, out int month)
    {
        year = 0; month = 0;
        if (string.IsNullOrEmpty(value) || value.Length != 7 || value[4] != '-') return false;
        if (!int.TryParse(value.AsSpan(0, 4), out year)) return false;
        if (!int.TryParse(value.AsSpan(5, 2), out month)) return false;
        if (month is < 1 or > 12) return false;
        return true;
    }

    /// <summary>
    /// Exactly four characters are required, so "0999" parses but "999" and "10000" do not.
    /// </summary>
    private static bool TryParseYear(string value, out int year)
    {
        year = 0;
        return value is not null && value.Length == 4 && int.TryParse(value, out year);
    }

    // FluentInputBase<T> requires a TryParse implementation. This control produces its
    // value through the custom popover UI (Commit calls ValueChanged directly), so the string
    // parse path is unused and always reports failure.
    protected override bool TryParseValueFromString(string? value, [MaybeNullWhen(false)] out Iso8601TemporalExpression? result, [NotNullWhen(false)] out string? validationErrorMessage)
    {
        result = null;
        validationErrorMessage = string.Empty;
        return false;
    }

    /// <summary>
    /// Uses up to four sequence numbers, from sequence to sequence + 3, so each call site leaves
    /// that gap: the icon at 10 is followed by 14.
    /// </summary>
    private static void AddIcon<TIcon>(RenderTreeBuilder builder, int sequence, TIcon icon, Color color, string? style = null)
        where TIcon : Icon, new()
    {
        builder.OpenComponent<FluentIcon<TIcon>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", icon);
        builder.AddComponentParameter(sequence + 2, "Color", (Color?)color);
        if (style is not null)
        {
            builder.AddComponentParameter(sequence + 3, "Style", style);
        }
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers are fixed literals per source position so Blazor's diff can match frames
    /// between renders; inside the loops the same numbers repeat on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var summary = FormatSummary();
        var hasValue = !string.IsNullOrEmpty(summary);

        // In read-only mode no button, popover or handler is rendered, only the summary text or a
        // "Not set" placeholder.
        if (MetadataReadOnly)
        {
            if (hasValue)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "metaform-readonly");
                builder.AddContent(2, summary);
                builder.CloseElement();
                return;
            }
            builder.AddMarkupContent(3, "<div class=\"metaform-readonly-empty\">Not set</div>");
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "metaform-datepop-wrap");

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "metaform-datepop-trigger");
        // The whole trigger toggles the popover; opening it runs InitFromValue again.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePopover));
        AddIcon(builder, 10, new RegularIcons.CalendarLtr(), Color.Custom, "color: var(--neutral-foreground-hint); flex: none;");
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "span");
        // Without a value the summary span gets the placeholder class and shows a prompt instead
        // of text.
        builder.AddAttribute(16, "class", "metaform-datepop-summary " + (hasValue ? "" : "placeholder"));
        builder.AddContent(17, hasValue ? summary : "Pick a date…");
        builder.CloseElement();
        if (hasValue)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "metaform-datepop-clear");
            builder.AddAttribute(20, "title", "Clear");
            // Stops the click from bubbling to the enclosing trigger button, so clearing does not
            // also toggle the popover open.
            builder.AddEventStopPropagationAttribute(21, "onclick", true);
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            AddIcon(builder, 23, new RegularIcons.Dismiss(), Color.Custom, "color: var(--neutral-foreground-hint);");
            builder.CloseElement();
        }
        else
        {
            AddIcon(builder, 27, new RegularIcons.ChevronDown(), Color.Custom, "color: var(--neutral-foreground-hint); flex: none;");
        }
        builder.CloseElement();

        // The backdrop is drawn before the panel and closes on click without undoing anything,
        // since valid input was already committed as it was typed.
        if (_open)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "metaform-datepop-backdrop");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopover));
            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "metaform-datepop");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "metaform-datepop-tabs");
            // The mode strings here must match those compared against _mode elsewhere in this
            // class.
            var tabs = new (string Mode, string Label)[]
            {
                ("day", "Day"), ("month", "Month"), ("year", "Year"), ("range", "Range")
            };
            foreach (var (mode, label) in tabs)
            {
                builder.OpenElement(38, "button");
                builder.AddAttribute(39, "type", "button");
                builder.AddAttribute(40, "class", "metaform-datepop-tab " + (_mode == mode ? "active" : ""));
                // The foreach variable is fresh on each pass, so every tab's lambda captures its
                // own mode.
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(mode)));
                builder.AddContent(42, label);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Each mode gets its own text input bound to its own text field; Range mode shows two
            // inputs plus a hint.
            if (_mode == "range")
            {
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "metaform-datepop-range-inputs");

                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "style", "flex: 1;");
                builder.AddMarkupContent(47, "<div class=\"metaform-datepop-microlabel\">Start</div>\n                        ");
                builder.OpenElement(48, "input");
                // The active class follows _activeEnd, showing which box a calendar click will
                // fill.
                builder.AddAttribute(49, "class", "metaform-datepop-input " + (_activeEnd == "start" ? "active" : ""));
                builder.AddAttribute(50, "placeholder", "YYYY-MM-DD");
                builder.AddAttribute(51, "value", _rangeStartText);
                builder.AddAttribute(52, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OnRangeStartFocus));
                builder.AddAttribute(53, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRangeStartInput));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(54, "\n                    ");
                builder.AddMarkupContent(55, "<span class=\"metaform-datepop-range-arrow\">→</span>\n                    ");

                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "style", "flex: 1;");
                builder.AddMarkupContent(58, "<div class=\"metaform-datepop-microlabel\">End</div>\n                        ");
                builder.OpenElement(59, "input");
                builder.AddAttribute(60, "class", "metaform-datepop-input " + (_activeEnd == "end" ? "active" : ""));
                builder.AddAttribute(61, "placeholder", "YYYY-MM-DD");
                builder.AddAttribute(62, "value", _rangeEndText);
                builder.AddAttribute(63, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OnRangeEndFocus));
                builder.AddAttribute(64, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRangeEndInput));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.AddMarkupContent(65, "\n                ");
                builder.AddMarkupContent(66, "<div class=\"metaform-datepop-hint\">Type dates, or click the calendar to fill the highlighted field</div>");
            }
            else if (_mode == "day")
            {
                builder.OpenElement(67, "input");
                builder.AddAttribute(68, "class", "metaform-datepop-input");
                builder.AddAttribute(69, "placeholder", "YYYY-MM-DD");
                builder.AddAttribute(70, "value", _dayText);
                builder.AddAttribute(71, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDayInput));
                builder.AddAttribute(72, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDayKeyDown));
                builder.CloseElement();
            }
            else if (_mode == "month")
            {
                builder.OpenElement(73, "input");
                builder.AddAttribute(74, "class", "metaform-datepop-input");
                builder.AddAttribute(75, "placeholder", "YYYY-MM");
                builder.AddAttribute(76, "value", _monthText);
                builder.AddAttribute(77, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMonthInput));
                builder.AddAttribute(78, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnMonthKeyDown));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(79, "input");
                builder.AddAttribute(80, "class", "metaform-datepop-input");
                builder.AddAttribute(81, "placeholder", "YYYY");
                builder.AddAttribute(82, "value", _yearText);
                builder.AddAttribute(83, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnYearInput));
                builder.AddAttribute(84, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnYearKeyDown));
                builder.CloseElement();
            }

            // Day and Range modes share one calendar; clicks are routed by OnDayClicked according
            // to the mode.
            if (_mode == "day" || _mode == "range")
            {
                var selectedDay = SelectedDay();
                // Computed once per render and reused by every cell to mark days strictly inside
                // the range.
                var (rangeStart, rangeEnd) = RangeBounds();
                var today = DateOnly.FromDateTime(DateTime.Today);

                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "metaform-datepop-header");
                builder.OpenElement(87, "button");
                builder.AddAttribute(88, "type", "button");
                builder.AddAttribute(89, "class", "metaform-datepop-nav");
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftMonth(-1)));
                AddIcon(builder, 91, new RegularIcons.ChevronLeft(), Color.Neutral);
                builder.CloseElement();
                builder.AddMarkupContent(94, "\n                    ");
                builder.OpenElement(95, "span");
                builder.AddAttribute(96, "class", "metaform-datepop-title");
                // Safe to index because ShiftMonth and every other assignment keep _viewMonth
                // between 1 and 12.
                builder.AddContent(97, MonthAbbrev[_viewMonth - 1]);
                builder.AddContent(98, " ");
                builder.AddContent(99, _viewYear);
                builder.CloseElement();
                builder.AddMarkupContent(100, "\n                    ");
                builder.OpenElement(101, "button");
                builder.AddAttribute(102, "type", "button");
                builder.AddAttribute(103, "class", "metaform-datepop-nav");
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftMonth(1)));
                AddIcon(builder, 105, new RegularIcons.ChevronRight(), Color.Neutral);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "metaform-datepop-weekdays");
                for (var i = 0; i < 7; i++)
                {
                    builder.OpenElement(110, "span");
                    builder.AddContent(111, WeekdayInitials[i]);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "metaform-datepop-grid");
                foreach (var cell in BuildMonthGrid(_viewYear, _viewMonth))
                {
                    var date = cell.Date;
                    var iso = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // Range selection compares the raw texts, so both typed endpoints are
                    // highlighted even when entered in reverse order; isBetween uses the ordered
                    // bounds and excludes the endpoints themselves.
                    var isSelected = (_mode == "day" && selectedDay == date)
                        || (_mode == "range" && (_rangeStartText == iso || _rangeEndText == iso));
                    var isBetween = rangeStart.HasValue && rangeEnd.HasValue && date > rangeStart && date < rangeEnd;
                    var isToday = date == today;

                    builder.OpenElement(114, "button");
                    builder.AddAttribute(115, "type", "button");
                    builder.AddAttribute(116, "class", "metaform-datepop-day " + (isSelected ? "selected" : "") + " " + (isBetween ? "between" : "") + " " + (isToday ? "today" : "") + " " + (cell.InMonth ? "" : "muted"));
                    // date is declared inside the loop, so each button's lambda captures its own
                    // day.
                    builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDayClicked(date)));
                    builder.AddContent(118, date.Day);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (_mode == "month")
            {
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "metaform-datepop-header");
                builder.OpenElement(121, "button");
                builder.AddAttribute(122, "type", "button");
                builder.AddAttribute(123, "class", "metaform-datepop-nav");
                // Month tab arrows only change the shown year; nothing is committed until a month
                // is clicked or typed.
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _viewYear--; }));
                AddIcon(builder, 125, new RegularIcons.ChevronLeft(), Color.Neutral);
                builder.CloseElement();
                builder.AddMarkupContent(128, "\n                    ");
                builder.OpenElement(129, "span");
                builder.AddAttribute(130, "class", "metaform-datepop-title");
                builder.AddContent(131, _viewYear);
                builder.CloseElement();
                builder.AddMarkupContent(132, "\n                    ");
                builder.OpenElement(133, "button");
                builder.AddAttribute(134, "type", "button");
                builder.AddAttribute(135, "class", "metaform-datepop-nav");
                builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _viewYear++; }));
                AddIcon(builder, 137, new RegularIcons.ChevronRight(), Color.Neutral);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "metaform-datepop-mygrid");
                for (var i = 1; i <= 12; i++)
                {
                    // Copied into a per-pass local because the for variable is shared across
                    // iterations; capturing i directly would make every button pass 13.
                    var month = i;
                    // A month is highlighted only when the parsed text's year equals the year
                    // shown, so paging to another year hides the highlight.
                    var isSelected = TryParseMonth(_monthText, out var y, out var m) && y == _viewYear && m == month;
                    builder.OpenElement(142, "button");
                    builder.AddAttribute(143, "type", "button");
                    builder.AddAttribute(144, "class", "metaform-datepop-cell " + (isSelected ? "selected" : ""));
                    builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMonthClicked(month)));
                    builder.AddContent(146, MonthAbbrev[i - 1]);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                // This branch also handles any mode string not matched above, drawing the
                // twelve-year grid.
                builder.OpenElement(147, "div");
                builder.AddAttribute(148, "class", "metaform-datepop-header");
                builder.OpenElement(149, "button");
                builder.AddAttribute(150, "type", "button");
                builder.AddAttribute(151, "class", "metaform-datepop-nav");
                builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftYearPage(-12)));
                AddIcon(builder, 153, new RegularIcons.ChevronLeft(), Color.Neutral);
                builder.CloseElement();
                builder.AddMarkupContent(156, "\n                    ");
                builder.OpenElement(157, "span");
                builder.AddAttribute(158, "class", "metaform-datepop-title");
                builder.AddContent(159, _yearBase);
                // The title shows the page bounds, e.g. "2016 – 2027" for a page starting at 2016.
                builder.AddMarkupContent(160, " – ");
                builder.AddContent(161, _yearBase + 11);
                builder.CloseElement();
                builder.AddMarkupContent(162, "\n                    ");
                builder.OpenElement(163, "button");
                builder.AddAttribute(164, "type", "button");
                builder.AddAttribute(165, "class", "metaform-datepop-nav");
                builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftYearPage(12)));
                AddIcon(builder, 167, new RegularIcons.ChevronRight(), Color.Neutral);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(170, "div");
                builder.AddAttribute(171, "class", "metaform-datepop-mygrid");
                for (var i = 0; i < 12; i++)
                {
                    // year is a per-pass local, so each cell's lambda commits its own year.
                    var year = _yearBase + i;
                    var isSelected = TryParseYear(_yearText, out var y) && y == year;
                    builder.OpenElement(172, "button");
                    builder.AddAttribute(173, "type", "button");
                    builder.AddAttribute(174, "class", "metaform-datepop-cell " + (isSelected ? "selected" : ""));
                    builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnYearClicked(year)));
                    builder.AddContent(176, year);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "metaform-datepop-footer");
            builder.OpenElement(179, "button");
            builder.AddAttribute(180, "type", "button");
            builder.AddAttribute(181, "class", "metaform-datepop-clearbtn");
            builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddContent(183, "Clear");
            builder.CloseElement();
            builder.AddMarkupContent(184, "\n                <span style=\"flex: 1;\"></span>");
            // Only Range mode gets a Done button, because the other tabs close on a click; a range
            // stays open until Done, the backdrop or the trigger is clicked.
            if (_mode == "range")
            {
                builder.OpenElement(185, "button");
                builder.AddAttribute(186, "type", "button");
                builder.AddAttribute(187, "class", "metaform-datepop-done");
                builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopover));
                builder.AddContent(189, "Done");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        // Closes the wrapper div opened before the trigger, which contains both the trigger and
        // the popover.
        builder.CloseElement();
    }
}
