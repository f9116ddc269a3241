/*
 * Two pruning modes, WhiteList and TypesToRemove, with values 0 and 1.
 */
namespace Ixvoria.Renbetra.Model.Utility
{
    public enum ItemPruningType
    {
        WhiteList,
        TypesToRemove
    }
}
