namespace Renbetra.Sasquatch;

/// <summary>
/// A writer received values with no exact domain in its destination.
/// </summary>
public sealed class MissingValueConversionException : InvalidOperationException
{
	/// <summary>
	/// Whole-object and per-column failures.
	/// </summary>
	public MissingValueConversionReport Report { get; }

	/// <summary>
	/// Initializes a new exception.
	/// </summary>
	public MissingValueConversionException(MissingValueConversionReport report)
		: base(string.Join(" ", report.Issues.Select(issue => issue.Message)))
	{
		Report = report;
	}
}
