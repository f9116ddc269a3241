using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel.Navigator
{
    /// <summary>
    /// Classes that implement this interface provide a set of root nodes for 
    /// the navigation tree.
    /// </summary>
    public interface IRootNodeProvider
    {
        /// <summary>
        /// Each call creates a new root node for the tree.
        /// </summary>
        Node CreateNode();
    }
}
