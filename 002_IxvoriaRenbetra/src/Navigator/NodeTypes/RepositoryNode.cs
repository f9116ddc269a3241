/*
 * Top node for one repository client, named after the client. At creation it is filled with the
 * type-group children that CompleteDdiMode returns for it, and the node itself is marked static.
 */
using Ixvoria.Renbetra.AppModel;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Navigator.Modes;
using Ixvoria.Renbetra.ViewModel.Navigator;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class RepositoryNode : Node, IHaveClient
    {
        public RepositoryClientBase Client { get; set; }

        public RepositoryNode(RepositoryClientBase client, Node parent, ModernNavigationLabels labels = null)
        {
            this.Identifier = client.Name;
            this.Parent = parent;
            this.Client = client;
            this.AreChildrenEditable = true;
            // The type is chosen by the client's runtime class name: any name containing Local
            // gives a local repository, and every other name gives a network repository.
            this.ItemType = client.GetType().Name.Contains("Local")
                ? GuiItemType.LocalRepository
                : GuiItemType.NetworkRepository;
            this.AreChildrenRemote = true;

            if (labels == null)
            {
                labels = new ModernNavigationLabels();
            }

            foreach (var child in CompleteDdiMode.GetAllTypeGroups(this, false, labels, null))
            {
                this.Children.Add(child);
            }

            this.IsStatic = true;
            this.Header = this.Client.Name;
        }
    }
}
