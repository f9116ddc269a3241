using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// A singleton class implementation that hosts an instance of the item indexer
    /// </summary>
    public sealed class ItemIndexerPool
    {
        /// <summary>
        /// Private constructor to self-compose the element list so it can be reused
        /// </summary>
        private ItemIndexerPool()
        {
            Compose();
        }

        /// <summary>
        /// Composes the indexer plugins once per process, on the first use of Instance.
        /// </summary>
        private static readonly ItemIndexerPool instance = new ItemIndexerPool();

        /// <summary>
        /// Public instance selector for the singleton
        /// </summary>
        public static ItemIndexerPool Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The collection of element factory instances to be loaded from MEF at runtime
        /// </summary>
        [ImportMany(AllowRecomposition = true)]
        public IEnumerable<IItemIndexer> ItemIndexers { get; set; }

        /// <summary>
        /// Instances the pool based on the MEF plugin folder set.
        /// </summary>
        private void Compose()
        {
            // Compose the parts

            Bootstrapper Bootstrapper = new Bootstrapper();

            // The order is required: the catalog first, then the container, then the imports are
            // composed into this instance.
            Bootstrapper.ConfigureAggregateCatalog();

            Bootstrapper.InitializeContainer();

            AttributedModelServices.ComposeParts(Bootstrapper.Container, this);
        }

        public bool Initialize()
        {
            return true;
        }
    }
}
