/*
 * Builds the navigator tree for the "Advanced" mode, which is exported through MEF as an
 * INavigationMode. GetChildItems picks a branch by node kind, and only the first matching test
 * runs. A file repository node lists its top-level items. Any other repository node gets the type
 * groups of a ModernNavigationMode made with this mode's Labels. A node that provides versionable
 * metadata gets its direct children from NavigatorHelper, and a type node gets the items of its
 * type. The static helpers build either a fixed grouped set of type nodes for resource packages or
 * one type node per referenced type.
 */
using Ixvoria.Renbetra.Navigator;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.ViewModel.Navigator;
using System;
using System.ComponentModel.Composition;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Navigator.Modes
{
    [Export(typeof(INavigationMode))]
    public class CompleteDdiMode : NavigationModeBase
    {

        /// <summary>
        /// Handed to the ModernNavigationMode that GetAllTypeGroups creates each time a repository
        /// node is expanded.
        /// </summary>
        public ModernNavigationLabels Labels { get; set; } = new ModernNavigationLabels();

        public CompleteDdiMode()
            : base()
        {
            // Name and Weight are fixed here, whereas LimitedTypeModeBase takes them as
            // constructor arguments.
            this.Name = "Advanced";
            this.Weight = 1000;
        }

        /// <summary>
        /// Builds five groups holding 27 type nodes in all (5+4+6+7+5). Each group is parented to
        /// parent, each TypeNode is parented to its group, and addPlaceholders is passed to every
        /// TypeNode unchanged.
        /// </summary>
        public static Collection<Node> GetResourcePackageTypeGroups(Node parent, bool addPlaceholders)
        {
            Collection<Node> returnValue = new Collection<Node>();

            // Concepts
            TypeGroupNode TypeGroupConceptual = new TypeGroupNode("Conceptual", parent);
            TypeGroupConceptual.Children.Add(new TypeNode(DdiItemType.ConceptScheme, TypeGroupConceptual, addPlaceholders));
            TypeGroupConceptual.Children.Add(new TypeNode(DdiItemType.UniverseScheme, TypeGroupConceptual, addPlaceholders));
            TypeGroupConceptual.Children.Add(new TypeNode(DdiItemType.ConceptualVariableScheme, TypeGroupConceptual, addPlaceholders));
            TypeGroupConceptual.Children.Add(new TypeNode(DdiItemType.OrganizationScheme, TypeGroupConceptual, addPlaceholders));
            TypeGroupConceptual.Children.Add(new TypeNode(DdiItemType.QualityStatementScheme, TypeGroupConceptual, addPlaceholders));

            // Categories, Codes
            TypeGroupNode TypeGroupClassifications = new TypeGroupNode("Classifications", parent);
            TypeGroupClassifications.Children.Add(new TypeNode(DdiItemType.CategoryScheme, TypeGroupClassifications, addPlaceholders));
            TypeGroupClassifications.Children.Add(new TypeNode(DdiItemType.CodeList, TypeGroupClassifications, addPlaceholders));
            TypeGroupClassifications.Children.Add(new TypeNode(DdiItemType.CodeListScheme, TypeGroupClassifications, addPlaceholders));
            TypeGroupClassifications.Children.Add(new TypeNode(DdiItemType.ManagedRepresentationScheme, TypeGroupClassifications, addPlaceholders));

            // Collection
            TypeGroupNode TypeGroupCollection = new TypeGroupNode("Data Collection", parent);
            TypeGroupCollection.Children.Add(new TypeNode(DdiItemType.DataCollection, TypeGroupCollection, addPlaceholders));
            TypeGroupCollection.Children.Add(new TypeNode(DdiItemType.QuestionScheme, TypeGroupCollection, addPlaceholders));
            TypeGroupCollection.Children.Add(new TypeNode(DdiItemType.MeasurementScheme, TypeGroupCollection, addPlaceholders));
            TypeGroupCollection.Children.Add(new TypeNode(DdiItemType.InterviewerInstructionScheme, TypeGroupCollection, addPlaceholders));
            TypeGroupCollection.Children.Add(new TypeNode(DdiItemType.ControlConstructScheme, TypeGroupCollection, addPlaceholders));
            TypeGroupCollection.Children.Add(new TypeNode(DdiItemType.InstrumentScheme, TypeGroupCollection, addPlaceholders));

            // Variables
            TypeGroupNode TypeGroupDataDescription = new TypeGroupNode("Data", parent);
            TypeGroupDataDescription.Children.Add(new TypeNode(DdiItemType.PhysicalInstance, TypeGroupDataDescription, addPlaceholders));
            TypeGroupDataDescription.Children.Add(new TypeNode(DdiItemType.RepresentedVariableScheme, TypeGroupDataDescription, addPlaceholders));
            TypeGroupDataDescription.Children.Add(new TypeNode(DdiItemType.VariableScheme, TypeGroupDataDescription, addPlaceholders));
            TypeGroupDataDescription.Children.Add(new TypeNode(DdiItemType.NCubeScheme, TypeGroupDataDescription, addPlaceholders));
            TypeGroupDataDescription.Children.Add(new TypeNode(DdiItemType.DataRelationship, TypeGroupDataDescription, addPlaceholders));
            TypeGroupDataDescription.Children.Add(new TypeNode(DdiItemType.ProcessingEventScheme, TypeGroupDataDescription, addPlaceholders));
            TypeGroupDataDescription.Children.Add(new TypeNode(DdiItemType.ProcessingInstructionScheme, TypeGroupDataDescription, addPlaceholders));

            // Modules
            TypeGroupNode TypeGroupModules = new TypeGroupNode("Modules", parent);
            TypeGroupModules.Children.Add(new TypeNode(DdiItemType.ConceptualComponent, TypeGroupModules, addPlaceholders));
            TypeGroupModules.Children.Add(new TypeNode(DdiItemType.LogicalProduct, TypeGroupModules, addPlaceholders));
            TypeGroupModules.Children.Add(new TypeNode(DdiItemType.PhysicalDataProduct, TypeGroupModules, addPlaceholders));
            // DataCollection is also listed in the "Data Collection" group, so it shows up under
            // both groups.
            TypeGroupModules.Children.Add(new TypeNode(DdiItemType.DataCollection, TypeGroupModules, addPlaceholders));
            TypeGroupModules.Children.Add(new TypeNode(DdiItemType.Archive, TypeGroupModules, addPlaceholders));

            // The order of these Add calls sets the order of the groups in the result.
            returnValue.Add(TypeGroupConceptual);
            returnValue.Add(TypeGroupClassifications);
            returnValue.Add(TypeGroupCollection);
            returnValue.Add(TypeGroupDataDescription);
            returnValue.Add(TypeGroupModules);

            return returnValue;
        }
        /// <summary>
        /// Creates a new ModernNavigationMode on every call and returns its top-level groups, so
        /// nothing is cached between calls. GetChildItems passes null for checkouts.
        /// </summary>
        public static Collection<Node> GetAllTypeGroups(Node parent, bool addPlaceholders, ModernNavigationLabels labels, Collection<LocalCheckout> checkouts)
        {
            ModernNavigationMode mode = new ModernNavigationMode(checkouts) { Labels = labels };
            return mode.GetTopLevelGroups(parent);
        }

        public override bool AreChildrenRemote(Node item)
        {
            // Repository nodes always report local children, whatever their own flag says.
            if (item is RepositoryNode)
            {
                return false;
            }

            return item.AreChildrenRemote;
        }

        public override Collection<Node> GetChildItems(Node item)
        {
            // The override always asks for placeholders.
            return this.GetChildItems(item, true);
        }

        public Collection<Node> GetChildItems(Node item, bool addPlaceholders)
        {
            // Tested before the general RepositoryNode case, so a file repository lists its own
            // top-level items rather than type groups.
            if (item is FileRepositoryNode)
            {
                Collection<Node> retVal = new Collection<Node>();

                FileRepositoryNode fileRepository = item as FileRepositoryNode;

                // Each top-level item becomes one node, for example three items give three nodes.
                // Every node gets a PlaceholderNode child even when addPlaceholders is false.
                foreach (IVersionable iv in fileRepository.TopLevelItems)
                {
                    RepositoryItemNode irin = new RepositoryItemNode(iv.GetMetadata(), item, fileRepository.Client);
                    irin.Children.Add(new PlaceholderNode(irin));
                    retVal.Add(irin);
                }

                return retVal;
            }
            else if (item is RepositoryNode)
            {
                // No checkouts are passed, so the groups are built without local checkout data.
                return GetAllTypeGroups(item, addPlaceholders, this.Labels, null);
            }
            else if (item is IVersionableProvider)
            {
                IVersionableProvider irim = item as IVersionableProvider;

                // The helper uses the node's own client and looks up children by the composite id
                // of the node's metadata.
                NavigatorHelper helper = new NavigatorHelper(item.GetClient());
                Collection<Node> nodes = helper.GetNodesForDirectChildren(irim.Metadata.CompositeId, item, addPlaceholders);

                return nodes;
            }
            else if (item is TypeNode)
            {
                return GetChildrenOfType(item.ItemType, item, addPlaceholders);
            }
            else
            {
                // Nodes of any other kind have no children in this mode.
                return new Collection<Node>();
            }
        }

        /// <summary>
        /// Resource packages get the fixed grouped tree. Any other type gets one TypeNode per Guid
        /// from GetReferencedTypes, in that order and placed directly under parent. An empty array
        /// gives an empty collection.
        /// </summary>
        public static Collection<Node> GetTypeItemsForRepositoryItem(RepositoryItemMetadata rim, Node parent, bool addPlaceholders)
        {
            if (rim.ItemType == DdiItemType.ResourcePackage)
            {
                return GetResourcePackageTypeGroups(parent, addPlaceholders);
            }

            Guid[] referencedTypes = DdiItemType.GetReferencedTypes(rim.ItemType);
            
            Collection<Node> itemTypeNodes = new Collection<Node>();

            foreach (Guid referencedType in referencedTypes)
            {
                itemTypeNodes.Add(new TypeNode(referencedType, parent, addPlaceholders));
            }

            return itemTypeNodes;
        }

        public override Guid[] IncludedTypes
        {
            get
            {
                // Returns an empty array, unlike LimitedTypeModeBase, which reports its configured
                // type list.
                return new Guid[0];
            }
        }
    }
}
