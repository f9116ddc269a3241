/*
 * Static grouping node whose name serves as both identifier and header; it has no remote children
 * and takes the checkouts-folder item type.
 */
using Ixvoria.Renbetra.AppModel;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class TypeGroupNode : Node
    {
        public string Name { get; set; }

        public TypeGroupNode(string name, Node parent = null)
        {
            this.Identifier = name;
            this.Name = name;
            this.Parent = parent;
            this.ItemType = GuiItemType.CheckoutsFolder;
            this.AreChildrenRemote = false;
            this.IsStatic = true;

            this.Header = this.Name;
        }

    }
}
