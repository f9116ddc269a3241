using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>
    /// Information provided to an IVersionableCommand
    /// about the context passed to it.
    /// </summary>
    public class VersionableCommandContext
    {
        /// <summary>
        /// The item providing context.
        /// </summary>
        public IVersionable Item { get; set; }

        /// <summary>
        /// The node in the navigation tree providing context.
        /// </summary>
        public Node Node { get; set; }

        /// <summary>
        /// Provides a list of tags in the UI in case
        /// they are needed.
        /// </summary>
        public List<string> Tags { get; protected set; }

        public VersionableCommandContext()
        {
            // Tags is never null after construction; callers fill the list rather than replace it.
            Tags = new List<string>();
        }
    }

}
