/*
 * Parentless node with the Home item type and the given header, created collapsed.
 */
using Ixvoria.Renbetra.Model.Ddi;
using GuiItemType = Ixvoria.Renbetra.AppModel.GuiItemType;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class HomeNode : Node
    {
        public HomeNode(string header)
        {
            this.IsExpanded = false;
            this.Header = header;
            this.ItemType = GuiItemType.Home;
        }
    }
}
