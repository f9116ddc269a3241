using System.ComponentModel;

namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>
    /// A base class for classes implementing IStandAloneCommand
    /// that provides default implementations for certain functions.
    /// </summary>
    public abstract class StandAloneCommandBase : IStandAloneCommand
    {
        /// <summary>
        /// A method for executing the command.
        /// </summary>
        public abstract void Execute();

        /// <summary>The result of executing a StandAloneCommand.</summary>
        private CommandResult result = new CommandResult();

        /// <summary>Gets the result.</summary>
        /// <value>The result.</value>
        public CommandResult Result
        {
            get
            {
                return result;
            }
        }

        /// <summary>A method for determining command is permitted to execute.</summary>
        /// <returns>true.</returns>
        public virtual bool CanExecute()
        {
            return true;
        }

        /// <summary>Gets or sets the name.</summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>Gets or sets the category.</summary>
        /// <value>The category.</value>
        public string Category { get; set; }

        /// <summary>Gets or sets the sub category.</summary>
        /// <value>The sub category.</value>
        public string SubCategory { get; set; }

        /// <summary>Gets or sets the image.</summary>
        /// <value>The image.</value>
        public string Image { get; set; }

        /// <summary>Gets or sets the weight.</summary>
        /// <value>The weight.</value>
        public int Weight { get; set; }
    }
}
