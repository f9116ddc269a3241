using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// An interface for an object that partially populates an item into a fully populated model
    /// with a given node.
    /// </summary>
    public interface IFullModelPopulator
    {
        /// <summary>
        /// Fills in a partly loaded item, using the node for context.
        /// </summary>
        void Populate(IVersionable item, Node node);
    }
}
