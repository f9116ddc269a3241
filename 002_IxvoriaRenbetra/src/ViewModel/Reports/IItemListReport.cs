using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.ViewModel.Reports
{
    /// <summary>
    /// A list of items.
    /// </summary>
    public interface IItemListReport
    {
        string Title { get; }
        string FileTypeDescription { get; }
        string DefaultExtension { get; }
        string MimeType { get; }
        string Path { get; }

        /// <summary>
        /// Checks if the citation and items will be valid for making a report.
        /// </summary>
        /// <param name="citation"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        bool CanCreateReport(DublinCore citation, List<RepositoryItemMetadata> items);

        /// <summary>
        /// Create the report
        /// </summary>
        /// <param name="citation"></param>
        /// <param name="items"></param>
        byte[] CreateReport(DublinCore citation, List<RepositoryItemMetadata> items, RepositoryClientBase client);
    }
}
