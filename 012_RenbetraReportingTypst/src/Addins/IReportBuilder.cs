using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>Add-in interface for producers of external documents and reports.</summary>
public interface IReportBuilder : IOutputBuilder
{
    /// <summary>
    /// Writes the report to the context's output stream; cancellation also applies to stream
    /// writes.
    /// </summary>
    Task WriteAsync(ReportContext context, CancellationToken cancellationToken);
}
