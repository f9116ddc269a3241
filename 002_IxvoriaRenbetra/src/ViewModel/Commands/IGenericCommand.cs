namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>
    /// Provides the common interface properties for implementations of 
    /// IVersionableCommand and INodeCommand.
    /// </summary>
    public interface IGenericCommand
    {
        /// <summary>
        /// The name of the command as it will appear in the menu.
        /// </summary>
        /// <example>Version</example>
        string Name { get; }

        /// <summary>
        /// The top level menu that this command will be located in.
        /// </summary>
        /// <example>Tools</example>
        string Category { get; }
        
        /// <summary>
        /// The menu to nest the command in.
        /// </summary>
        /// <example>Advanced</example>
        string SubCategory { get; }

        /// <summary>
        /// A path to an image for an icon. Find icons
        /// at http://www.findicons.com/pack/1831/fugue
        /// </summary>
        string Image { get; }


        /// <summary>
        /// The relative sort order to display this command in.
        /// Lower numbers are higher on the list.
        /// </summary>
        int Weight { get; }
    }
}
