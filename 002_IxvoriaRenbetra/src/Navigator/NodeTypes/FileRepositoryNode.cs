using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Navigator.Modes;
using System.Collections.ObjectModel;
using System.IO;
using GuiItemType = Ixvoria.Renbetra.AppModel.GuiItemType;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class FileRepositoryNode : RepositoryNode
    {
        public string FileName { get; protected set; }

        public Collection<IVersionable> TopLevelItems { get; protected set; }

        /// <summary>
        /// Shows a file's items through a repository node. The base constructor adds the default
        /// type groups, which are removed below.
        /// </summary>
        public FileRepositoryNode(RepositoryClientBase client, string fileName, Collection<IVersionable> topLevelItems,  Node parent) 
            : base(client, parent, new ModernNavigationLabels())
        {
            this.FileName = fileName;
            this.TopLevelItems = topLevelItems;
            this.Identifier = fileName;
            this.Parent = parent;
            this.Client = client;
            this.AreChildrenEditable = false;
            this.ItemType = GuiItemType.FileRepository;
            this.AreChildrenRemote = false;

            // Display the label in a more compact way.
            this.Header = System.IO.Path.GetFileName(fileName);
            // The full path stays available in the tooltip, since the header shows only the file
            // name.
            this.ToolTip = fileName;

            // Clear out the default nodes that the RepositoryNode constructor added. 
            // Those are for checkouts, items available from the remote Renbetra repository, etc.
            // We'll instead have just a single container for all the child items.
            this.Children.Clear();

            // Since all items are managed manually, no sorting or filtering is possible.
            this.IsStatic = false;
        }
    }
}
