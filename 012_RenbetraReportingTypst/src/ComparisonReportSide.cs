/*
 * Plain holder for one side of a comparison report: optional label, version, date, user and
 * message.
 */
namespace Renbetra.Reporting.Typst;

public sealed class ComparisonReportSide
{
    public string? Label { get; set; }
    public long? Version { get; set; }
    public string? DateText { get; set; }
    public string? User { get; set; }
    public string? Message { get; set; }
}
