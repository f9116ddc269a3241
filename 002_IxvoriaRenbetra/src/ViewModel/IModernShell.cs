using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// An interface that exposes a few methods in the ModernShell class for external classes.
    /// </summary>
    public interface IModernShell
    {
        /// <summary>
        /// Load a node and view model into the shell, optionally pushing the last 
        /// view into the start of the history.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="vm"></param>
        /// <param name="requiresBreadcrumb">True for a new breadcrumb and false to update the last one with theserver current view model.</param>
        void NavigateTo(Node node, object vm, bool requiresBreadcrumb = true, bool requiresSave = false);
        void NavigateToItem(RepositoryItemMetadata metadata);

        RepositoryClientBase Client { get; }
        /// <summary>
        /// Kept apart from Client: the shell holds a second, selected remote repository client.
        /// </summary>
        RepositoryClientBase SelectedRemoteClient { get; }
        Node CurrentNode { get; }
        /// <summary>
        /// Opens a flyout view model in the shell.
        /// </summary>
        void ShowFlyout(IFlyout vm);
    }
}
