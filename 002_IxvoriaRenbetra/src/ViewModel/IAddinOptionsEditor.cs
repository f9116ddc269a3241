/*
 * Defines an add-in options editor with a title that loads options as an object and stores them
 * back.
 */
using System.ComponentModel.Composition;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>Interface for add-in options editor.</summary>
    public interface IAddinOptionsEditor
    {
        string Title { get; } 
        object LoadOptions();
        void StoreOptions(object obj);
    }
}
