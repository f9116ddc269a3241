/*
 * Child node with the loading placeholder type and the header Loading..., added under nodes whose
 * real children come later.
 */
using Ixvoria.Renbetra.Model.Ddi;
using GuiItemType = Ixvoria.Renbetra.AppModel.GuiItemType;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class PlaceholderNode : Node
    {
        public PlaceholderNode(Node parent)
        {
            this.Parent = parent;
            this.ItemType = GuiItemType.LoadingPlaceholder;
            this.AreChildrenRemote = false;
            this.Header = "Loading...";
        }
    }
}
