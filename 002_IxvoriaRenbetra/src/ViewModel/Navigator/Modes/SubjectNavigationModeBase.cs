using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Navigator;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel.Navigator.Modes
{
    /// <summary>
    /// Navigation mode that shows a subject concept scheme as the first level under a repository
    /// node.
    /// </summary>
    public class SubjectNavigationModeBase : LimitedPathModeBase
    {
        public string AgencyId { get; set; }
        public Guid SubjectConceptSchemeId { get; set; }

        public SubjectNavigationModeBase(
            string agencyId,
            Guid subjectConceptSchemeId,
            string name,
            Guid targetType,
            int weight,
            params Guid[] topLevelTypes)
            : base(name, targetType, weight, topLevelTypes)
        {
            AgencyId = agencyId;
            SubjectConceptSchemeId = subjectConceptSchemeId;
        }


        /// <summary>
        /// Only a RepositoryNode gets the concept tree; every other node falls back to the limited
        /// path behaviour.
        /// </summary>
        public override Collection<Node> GetChildItems(Node item)
        {
            var children = new Collection<Node>();

            // to show the concept hierarchy we actually have to move two layers deep into the repository node
            if (item is RepositoryNode)
            {
                try
                {
                    // Fetches the latest scheme by id and agency with children fully resolved, so
                    // concepts are available without further lookups.
                    var cs = item.GetClient()
                        .GetLatestItem(this.SubjectConceptSchemeId, AgencyId, ChildReferenceProcessing.Full) as
                        ConceptScheme;
                    if (cs != null)
                    {
                        List<ConceptNode> hierarchy = ConceptNode.GetHierarchy(cs);

                        // move the children of the root up one level
                        ConceptNode root = new ConceptNode(new Concept());
                        // The synthetic root with an empty Concept only gathers top-level
                        // concepts; its own node is discarded and just its children are returned.
                        foreach (ConceptNode n in hierarchy)
                        {
                            root.Children.Add(n);
                        }
                        return GetNavigationNodeHierarchyFromConceptHierarchy(root, item).Children;
                    }
                }
                catch (Exception ex)
                {
                    // no concepts or something else went wrong and no child items will be found
                    Logger.Instance.Log.Warn("Could not retrieve concepts. " + ex.Message);
                }
            }
            else
            {
                return base.GetChildItems(item);
            }
            // Reached when the scheme is missing, is not a ConceptScheme, or the fetch threw; the
            // result is then empty.
            return children;
        }

        /// <summary>Converts the concept hierarchy to navigation hierarchy.</summary>
        /// <param name="root">The root.</param>
        /// <param name="parentNavNode">The parent navigation node.</param>
        /// <returns>A Node.</returns>
        public Node GetNavigationNodeHierarchyFromConceptHierarchy(ConceptNode root, Node parentNavNode)
        {
            // Recursive: each concept becomes a static VersionableNode, with children built depth
            // first.
            VersionableNode node = new VersionableNode(root.Concept, parentNavNode);
            node.IsStatic = true;
            foreach (ConceptNode child in root.Children)
            {
                Node navChild = GetNavigationNodeHierarchyFromConceptHierarchy(child, node);
                node.Children.Add(navChild);
            }

            // if we have navigation leaf nodes that don't actually have children, add a placeholder to make it look like it has children
            if (node.Children.Count == 0)
            {
                // hack to make this particular node look like it can have children
                node.IsStatic = false;
                node.Children.Add(new PlaceholderNode(node));
            }

            return node;
        }
    }
}
