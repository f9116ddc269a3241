/*
 * Holds an ISO 8601 date or interval as its source text plus parsed start and end points. The
 * string constructor splits on '/' and passes each non-empty side to PartialDateTime.FromString.
 * The other constructors build the same state from values that are already parsed. A non-range has
 * only StartDate, while a range may leave either end null for an open interval, but not both.
 */
namespace Renbetra.Catalog.Domain.Entities
{
    public class Iso8601TemporalExpression
    {
        public string OriginalString { get; set; }
        public PartialDateTime? StartDate { get; set; }
        public PartialDateTime? EndDate { get; set; }
        public bool IsRange { get; set; }

        /// <summary>
        /// Leaves an empty, non-range expression with no dates.
        /// </summary>
        public Iso8601TemporalExpression()
        {
            OriginalString = string.Empty;
            StartDate = null;
            EndDate = null;
            IsRange = false;
        }

        public Iso8601TemporalExpression(string iso8601String)
        {
            if (string.IsNullOrWhiteSpace(iso8601String))
            {
                throw new ArgumentNullException(nameof(iso8601String), "Input string cannot be null or empty.");
            }
            OriginalString = iso8601String;

            // For example, "2020" gives one part (a point), "2020-01/2020-06" gives two (a closed
            // range), and "/2020" gives an empty first part (a range with no start).
            var components = iso8601String.Split('/');

            if (components.Length == 1)
            {
                IsRange = false;
                StartDate = PartialDateTime.FromString(components[0]);
                EndDate = null;
            }
            else if (components.Length == 2)
            {
                IsRange = true;
                // An empty side becomes null, so "2020/" is a range with no end; "/" leaves both
                // sides null and is rejected below.
                StartDate = !string.IsNullOrEmpty(components[0]) ? PartialDateTime.FromString(components[0]) : null;
                EndDate = !string.IsNullOrEmpty(components[1]) ? PartialDateTime.FromString(components[1]) : null;

                if (StartDate == null && EndDate == null)
                {
                    throw new FormatException("Invalid ISO 8601 period. Both start and end dates cannot be empty.");
                }
            }
            else
            {
                throw new FormatException("Invalid ISO 8601 format. The string contains more than one '/' separator.");
            }
        }

        public Iso8601TemporalExpression(PartialDateTime dateTime)
        {
            if (dateTime == null)
            {
                throw new ArgumentNullException(nameof(dateTime));
            }

            // The text is rebuilt with PartialDateTime.ToString, so it follows that method's
            // format rather than any caller's input.
            OriginalString = dateTime.ToString();
            StartDate = dateTime;
            EndDate = null;
            IsRange = false;
        }

        public Iso8601TemporalExpression(DateTime dateTime) : this(new PartialDateTime(dateTime)) { }

        public Iso8601TemporalExpression(PartialDateTime start, PartialDateTime end)
        {
            if (start == null && end == null)
            {
                throw new ArgumentException("Cannot create a range where both start and end dates are null.");
            }

            StartDate = start;
            EndDate = end;
            IsRange = true;
            // A null end prints as nothing, so a start-only range produces text such as "2020/".
            OriginalString = $"{start?.ToString()}/{end?.ToString()}";
        }

        public override string ToString()
        {
            return $"Original: '{OriginalString}', IsRange: {IsRange}, Start: [{StartDate}], End: [{EndDate}]";
        }
    }
}
