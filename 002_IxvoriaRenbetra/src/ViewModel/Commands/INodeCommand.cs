using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.ViewModel.Navigator;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>
    /// The minimum criteria for a command that operates on a node.
    /// A node may or may not be backed by a repository item.
    /// </summary>
    public interface INodeCommand : IGenericCommand
    {
        /// <summary>
        /// Determines if this command will ever be applicable to a node.
        /// </summary>
        /// <remarks>
        /// This can be a quick check to prevent adding menu items to 
        /// a context menu for an item that the command is never going to
        /// run against.
        /// </remarks>
        /// <param name="node"></param>
        /// <returns></returns>
        bool CanEverExecute(Node node);


        /// <summary>
        /// Determines if this command can be executed against a node.
        /// Usually executed more than once to determine if a node is 
        /// capable of being currently executed.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        bool CanExecute(Node node);

        /// <summary>
        /// Runs the the actual command.
        /// </summary>
        /// <param name="node"></param>
        void Execute(Node node);

        /// <summary>
        /// Information that can be presented to the user about what the
        /// command did.
        /// </summary>
        CommandResult Result { get; }
    }
}
