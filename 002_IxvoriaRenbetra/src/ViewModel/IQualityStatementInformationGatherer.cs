using System.Linq;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// An interface for classes capable of gathering information, 
    /// such as automatically calculating the length of a variable and populating 
    /// that information in a quality statement..
    /// </summary>
    public interface IQualityStatementInformationGatherer
    {
        /// <summary>
        /// A name for the current information gatherer.
        /// </summary>
        string Name { get;}

        /// <summary>
        /// True if the informaton gatherer is interactive. False if 
        /// the information gatherer is non-interactive and can be run 
        /// on all eligible QualityStatements
        /// </summary>
        bool IsInteractive { get; }

        /// <summary>
        /// True if the current module can handle information
        /// gathering for the quality statement item contained in the
        /// current node.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        bool CanGatherInformationForItem(QualityStatementNode node);

        /// <summary>
        /// Gather information for the the current quality statement.
        /// </summary>
        /// <param name="qualityNode"></param>
        /// <param name="contextNode"></param>
        /// <param name="qualityStatement"></param>
        void GatherInformationForItem(QualityStatementNode qualityNode, Node contextNode,
                                                  QualityStatement qualityStatement);

        /// <summary>
        /// True if the information gathered from the item is still
        /// valid.
        /// </summary>
        /// <returns></returns>
        bool IsInformationStillValid(QualityStatementItem item);
    }
}
