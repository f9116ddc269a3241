/*
 * Two navigator node types that each hold a MultilingualString under a fixed header, Audiences or
 * Languages, attached to the given parent node.
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.ViewModel.Navigator.NodeTypes
{
    public class MultiAudienceStringNode : Ixvoria.Renbetra.Navigator.NodeTypes.Node
    {

        /// <summary>
        /// The setter is protected, so only the node or its subclasses can replace the string after
        /// construction.
        /// </summary>
        public MultilingualString String { get; protected set; }

        public MultiAudienceStringNode(MultilingualString str, Ixvoria.Renbetra.Navigator.NodeTypes.Node parent)
        {
            Header = "Audiences";
            Parent = parent;
            this.String = str;

        }
    }

    public class MultilingualStringNode : Ixvoria.Renbetra.Navigator.NodeTypes.Node
    {

        public MultilingualString String { get; protected set; }

        public MultilingualStringNode(MultilingualString str, Ixvoria.Renbetra.Navigator.NodeTypes.Node parent)
        {
            Header = "Languages";
            Parent = parent;
            this.String = str;
        }
    }
}
