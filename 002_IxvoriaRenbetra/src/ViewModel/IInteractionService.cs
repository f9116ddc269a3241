using System.Linq;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>Interface for interaction service.</summary>
    public interface IInteractionService
    {
        /// <summary>Chooses the single item from list.</summary>
        /// <param name="title">The title.</param>
        /// <param name="message">The message.</param>
        /// <param name="choices">The choices.</param>
        /// <returns>A string.</returns>
        string ChooseSingleItemFromList(string title, string message, string[] choices);
    }
}
