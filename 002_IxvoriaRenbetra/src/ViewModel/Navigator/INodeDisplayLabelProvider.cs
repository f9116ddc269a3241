/*
 * Maps repository item metadata to the label text shown for an item.
 */
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Navigator.NodeTypes;
namespace Ixvoria.Renbetra.ViewModel.Navigator
{
    public interface INodeDisplayLabelProvider
    {
        string GetDisplayLabelForItem(RepositoryItemMetadata item);
    }
}
