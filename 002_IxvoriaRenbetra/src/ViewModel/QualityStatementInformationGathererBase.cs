using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A class that helps implement some of the IQualityStatementInformationGatherer functionality.
    /// </summary>
    public abstract class QualityStatementInformationGathererBase : IQualityStatementInformationGatherer
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is interactive.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is interactive; otherwise, <c>false</c>.
        /// </value>
        public bool IsInteractive { get; set; }

        /// <summary>
        /// Gets a value indicating whether the gatherer can gather information on the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns></returns>
        public abstract bool CanGatherInformationForItem(QualityStatementNode node);

        /// <summary>
        /// Gathers information for the item.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="contextNode">The context node.</param>
        /// <param name="qualityStatement">The quality statement.</param>
        public abstract void GatherInformationForItem(QualityStatementNode node, Node contextNode, QualityStatement qualityStatement);

        /// <summary>
        /// Determines whether the gathered information for the item is still valid.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public abstract bool IsInformationStillValid(QualityStatementItem item);
    }
}
