using System.Linq;

namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>
    /// A command that doesn't have a node or versionable item to operate
    /// against and is available directly from the main menu in the application.
    /// </summary>
    public interface IStandAloneCommand : IGenericCommand
    {
        /// <summary>
        /// Determines if the command can be executed.
        /// </summary>
        /// <returns></returns>
        bool CanExecute();

        /// <summary>
        /// Runs the command.
        /// </summary>
        void Execute();

        /// <summary>
        /// Information that can be presented to the user about what the
        /// command did.
        /// </summary>
        CommandResult Result { get; }
    }
}
