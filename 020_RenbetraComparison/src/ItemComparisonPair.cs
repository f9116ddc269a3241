/*
 * Holds the two loaded versions of an item and the identifiers of referenced items that could not
 * be loaded.
 */
using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Comparison
{
    public class ItemComparisonPair
    {
        public IVersionable OldItem { get; set; }

        public IVersionable NewItem { get; set; }

        public List<IdentifierTriple> MissingItems { get; } = new List<IdentifierTriple>();
    }
}
