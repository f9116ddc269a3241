/*
 * Exposes an item's multilingual name, label and description, plus one display string.
 */
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
namespace Ixvoria.Renbetra.Model
{
    public interface IDescribable
    {
        MultilingualString ItemName { get; }
        MultilingualString Label { get; }
        MultilingualString Description { get; }
        string DisplayLabel { get; } 
    }
}
