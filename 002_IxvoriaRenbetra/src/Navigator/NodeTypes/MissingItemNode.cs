/*
 * Node that records an identifier triple, uses its string form as Identifier and always shows the
 * header Missing Item.
 */
using Ixvoria.Renbetra.Model.Ddi;
using IdentifierTriple = Ixvoria.Renbetra.Model.Utility.IdentifierTriple;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class MissingItemNode : Node
    {
        public IdentifierTriple CompositeId { get; set; }
        public MissingItemNode(IdentifierTriple id, Node parent)
        {
            this.Identifier = id.ToString();
            this.CompositeId = id;
            this.Parent = parent;
            this.Header = "Missing Item";
        }
    }
}
