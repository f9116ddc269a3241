using System.Threading;
using System.Threading.Tasks;
using Ixvoria.Renbetra.Model;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>
/// Add-in interface for server outputs rendered into concrete formats on the server.
/// </summary>
public interface IDocumentationBuilder : IOutputBuilder
{
    /// <summary>
    /// Whether this builder is preselected for the item among the builders that support it.
    /// </summary>
    bool IsDefaultFor(IVersionable item);
    /// <summary>
    /// Implementations should stop work when the token is cancelled.
    /// </summary>
    Task BuildAsync(DocumentationBuildContext context, CancellationToken cancellationToken);
}
