using System.ComponentModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.ViewModel.Navigator;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>
    /// A base implemenation of an INodeCommand. Provides a 
    /// shared implemenations of some of the interface properties
    /// and methods.
    /// </summary>
    public abstract class NodeCommandBase : INodeCommand
    {
        /// <summary>
        /// Execute the command on the given node
        /// </summary>
        /// <param name="node"></param>
        public abstract void Execute(Node node);

        /// <summary>
        /// The ability for this command to ever execute.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public virtual bool CanEverExecute(Node node)
        {
            // Both checks default to true, so an unrestricted command appears and runs on every
            // node.
            return true;
        }

        /// <summary>
        /// The ability of the command to execute the command given
        /// the node.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public virtual bool CanExecute(Node node)
        {
            return true;
        }

        /// <summary>
        /// Optional information that will be passed along to 
        /// the undo or redo list so that the user understands what 
        /// has changed.
        /// </summary>
        public CommandResult Result { get; protected set; }

        /// <summary>
        /// Menu metadata; Weight orders the menu with lower numbers first.
        /// </summary>
        public string Name { get;  set; }
        public string Category { get;  set; }
        public string SubCategory { get;  set; }
        public string Image { get;  set; }
        public int Weight { get;  set; }


        /// <summary>
        /// Every command starts with an empty result; Result has a protected setter, so subclasses
        /// may replace it.
        /// </summary>
        public NodeCommandBase()
        {
            // The extra semicolon is an empty statement and has no effect.
            Result = new CommandResult(); ;
        }

    }
}
