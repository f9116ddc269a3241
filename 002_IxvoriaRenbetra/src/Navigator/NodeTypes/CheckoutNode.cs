/*
 * Tree node for a locally checked-out repository item, pairing the LocalCheckout record with its
 * repository metadata. The header is built from the metadata, and the item is loaded on demand
 * through the local client the node holds. Merging with another node replaces the checkout and
 * metadata only when the incoming version is higher.
 */
using System;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.ViewModel.Navigator;
using IdentifierTriple = Ixvoria.Renbetra.Model.Utility.IdentifierTriple;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class CheckoutNode : Node, IVersionableProvider, IStatefulItem, IHaveClient
    {
        public LocalCheckout Checkout { get; set; }


        private RepositoryItemMetadata MetadataField = new RepositoryItemMetadata();

        public RepositoryItemMetadata Metadata
        {
            get { return this.MetadataField; }
            set
            {
                this.MetadataField = value;
                OnPropertyChanged("Metadata");
            }
        }

        /// <summary>
        /// The metadata must not be null, because its CompositeId and ItemType are read at once for
        /// Identifier and ItemType.
        /// </summary>
        public CheckoutNode(LocalCheckout checkout, RepositoryItemMetadata metadata, Node parent, RepositoryClientBase localClient)
        {
            this.Identifier = metadata.CompositeId.ToString();
            this.Parent = parent;
            this.ItemType = metadata.ItemType;
            this.AreChildrenEditable = true;
            this.AreChildrenRemote = true;
            this.localClient = localClient;
            this.repositoryNavigator = new NavigatorHelper(localClient);

            this.Checkout = checkout;
            this.Metadata = metadata;

            if (this.Metadata != null)
            {
                this.Header = NodeDisplayLabelHelper.GetDisplayLabelForItem(this.Metadata);
            }
        }

        private RepositoryClientBase localClient;

        private NavigatorHelper repositoryNavigator;


        /// <summary>
        /// Loads the item from the local client on every call, using the checkout's identifier,
        /// agency and version. Child references are populated only for the container types listed
        /// in RepositoryItemNode.TypesToPopulate.
        /// </summary>
        public IVersionable GetVersionable()
        {
            var references = ChildReferenceProcessing.None;

            if (RepositoryItemNode.TypesToPopulate.Contains(this.ItemType))
            {
                references = ChildReferenceProcessing.PopulateChildReferences;
            }
            return this.localClient.GetItem(this.Checkout.Identifier, this.Checkout.AgencyId, this.Checkout.Version, references);
        }

        /// <summary>
        /// The id always comes from Checkout and the setter discards its value, so the id changes
        /// only when a different Checkout is assigned.
        /// </summary>
        public IdentifierTriple CompositeId
        {
            get
            {
                return this.Checkout.CompositeId;
            }
            set    
            {
                // Do nothing
            }
        }

        public override void CopyPropertiesIfNodeIsMatch(Node node)
        {
            var match = node as CheckoutNode;

            // Copies only from a strictly newer version: with this node at version 3, a match at
            // version 3 is ignored, while one at version 4 replaces Checkout, Metadata and the
            // base properties.
            if (CompositeId.Version >= match.CompositeId.Version)
            {
                return;
            }

            Checkout = match.Checkout;
            Metadata = match.Metadata;
            CompositeId = match.CompositeId;

            base.CopyPropertiesIfNodeIsMatch(node);
        }

        public RepositoryClientBase Client => this.localClient;
    }
}
