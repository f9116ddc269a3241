/*
 * Tree node for one repository item, built either from full metadata or from a search result that
 * is turned into metadata. The header and auto-expand flag are derived from the metadata when the
 * node is created. The full item is fetched lazily through the client and cached until
 * ClearCachedItem is called. Merging takes effect only when the other node carries a higher
 * version.
 */
using System;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.ViewModel.Navigator;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class RepositoryItemNode : Node, IVersionableProvider, IStatefulItem, IHaveClient
    {
        public RepositoryItemMetadata Metadata { get; set; }

        public RepositoryClientBase Client { get; set; }

        private IVersionable cachedItem;

        public RepositoryItemNode(RepositoryItemMetadata metadata, Node parent, RepositoryClientBase client)
        {
            this.Identifier = metadata.CompositeId.ToString();
            this.Parent = parent;
            this.Client = client;
            this.Metadata = metadata;
            this.ItemType = metadata.ItemType;
            this.AreChildrenRemote = true;

            SetAutoExpand();
            SetHeader();
        }

        public RepositoryItemNode(SearchResult result, Node parent, RepositoryClientBase client)
        {
            this.Identifier = result.CompositeId.ToString();
            this.Parent = parent;
            this.Client = client;

            // A search result carries no metadata object, so one is assembled from its identifier,
            // agency, version and type, and the text fields are copied in afterwards.
            this.Metadata = new RepositoryItemMetadata()
            {
                Identifier = result.Identifier,
                AgencyId = result.AgencyId,
                Version = result.Version,
                ItemType = result.ItemType
            };

            this.Metadata.ItemName.Copy(result.ItemName);
            this.Metadata.Label.Copy(result.Label);
            this.Metadata.Description.Copy(result.Description);
            this.Metadata.Summary.Copy(result.Summary);
            this.Metadata.Tags = result.Tags;

            this.ItemType = this.Metadata.ItemType;
            this.AreChildrenRemote = true;

            SetAutoExpand();
            SetHeader();
        }

        /// <summary>
        /// Question items and grids show name and summary together: name Q1 with summary Age gives
        /// "Q1 - Age". A name alone shows just the name; otherwise the summary is used, even if it
        /// is empty. Other types use the shared display label helper, and any empty result falls
        /// back to the item type's label.
        /// </summary>
        public void SetHeader()
        {
            if (this.Metadata.ItemType == DdiItemType.QuestionItem
                || this.Metadata.ItemType == DdiItemType.QuestionGrid)
            {
                if (!this.Metadata.ItemName.IsEmpty && !this.Metadata.Summary.IsEmpty)
                {
                    this.Header = string.Format("{0} - {1}", this.Metadata.ItemName.Best, this.Metadata.Summary.Best);
                }
                else if (!this.Metadata.ItemName.IsEmpty && this.Metadata.Summary.IsEmpty)
                {
                    this.Header = this.Metadata.ItemName.Best;
                }
                else
                {
                    this.Header = this.Metadata.Summary.Best;
                }
            }
            else
            {
                this.Header = NodeDisplayLabelHelper.GetDisplayLabelForItem(this.Metadata);
            }

            if (string.IsNullOrEmpty(this.Header))
            {
                this.Header = ItemFormatPool.Instance.GetLabelForItemType(this.Metadata.ItemType);
            }

            this.ToolTip = "Version " + this.Metadata.Version.ToString();
        }

        /// <summary>
        /// Scheme and group types whose child references are populated when the item is loaded;
        /// CheckoutNode reads the same list.
        /// </summary>
        public static Guid[] TypesToPopulate =
        {
            DdiItemType.QualityStatement,
            DdiItemType.OrganizationScheme,
            DdiItemType.UniverseScheme,
            DdiItemType.InterviewerInstructionScheme,
            DdiItemType.InstrumentScheme,
            DdiItemType.CategoryScheme,
            DdiItemType.CodeListScheme,
            DdiItemType.VariableScheme,
            DdiItemType.NCubeScheme,
            DdiItemType.RepresentedVariableScheme,
            DdiItemType.ConceptualVariableScheme,
            DdiItemType.ConceptScheme,
            DdiItemType.QuestionScheme,
            DdiItemType.MeasurementScheme,
            DdiItemType.QualityStatementScheme,
            DdiItemType.QualityStandard,
            DdiItemType.RecordLayoutScheme,
            DdiItemType.PhysicalStructureScheme,
            DdiItemType.OrganizationGroup,
            DdiItemType.UniverseGroup,
            DdiItemType.InstructionGroup,
            DdiItemType.InstrumentGroup,
            DdiItemType.CategoryGroup,
            DdiItemType.CodeListGroup,
            DdiItemType.VariableGroup,
            DdiItemType.NCubeGroup,
            DdiItemType.RepresentedVariableGroup,
            DdiItemType.ConceptualVariableGroup,
            DdiItemType.ConceptGroup,
            DdiItemType.QualityStatementGroup,
            DdiItemType.QuestionGroup,
            DdiItemType.MeasurementGroup
        };

        /// <summary>
        /// Both constructors call this after Parent and Metadata are set, since it reads both.
        /// Category schemes, and items of the same type as their parent, are set not to
        /// auto-expand; other nodes keep the default.
        /// </summary>
        private void SetAutoExpand()
        {
            if (this.Metadata.ItemType == DdiItemType.CategoryScheme)
            {
                this.AutoExpandChildren = false;
            }

            // With no parent, the lifted comparison against null is false, so the flag stays
            // unchanged.
            if (this.Metadata.ItemType == this.Parent?.ItemType)
            {
                this.AutoExpandChildren = false;
            }
        }

        public IVersionable GetVersionable()
        {
            if (this.cachedItem != null)
            {
                return this.cachedItem;
            }

            // GetClient starts at this node, which is itself IHaveClient, so it returns
            // this.Client even when that is null; then nothing is fetched and null is returned.
            RepositoryClientBase client = GetClient();
            if (client != null)
            {
                ChildReferenceProcessing references = ChildReferenceProcessing.None;
                if (TypesToPopulate.Contains(this.ItemType))
                {
                    references = ChildReferenceProcessing.PopulateChildReferences;
                }

                // The fetched item is returned on later calls; a null result leaves the cache
                // empty, so the next call fetches again.
                this.cachedItem = client.GetItem(this.Metadata.Identifier, this.Metadata.AgencyId, this.Metadata.Version, references);
                return this.cachedItem;
            }

            return null;
        }

        /// <summary>
        /// Drops the cached item so the next GetVersionable call loads it again from the client.
        /// </summary>
        public void ClearCachedItem()
        {
            this.cachedItem = null;
        }

        public IdentifierTriple CompositeId
        {
            get
            {
                return Metadata.CompositeId;
            }
            set
            {
                // Do nothing
            }
        }

        public override void CopyPropertiesIfNodeIsMatch(Node node)
        {
            var match = node as RepositoryItemNode;

            // Only a strictly higher version from the other node replaces Metadata, Client and the
            // base properties.
            if (CompositeId.Version >= match.CompositeId.Version)
            {
                return;
            }

            Metadata = match.Metadata;
            Client = match.Client;

            base.CopyPropertiesIfNodeIsMatch(node);
        }

    }
}
