using System;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// A reference to a related item with its type, a label and a free-text annotation.
    /// </summary>
    public class RelatedItemAnnotation
    {
        public IdentifierTriple CompositeId { get; set; }

        public Guid ItemType { get; set; }

        public MultilingualString Label { get; set; } = new MultilingualString();

        public string Annotation { get; set; }
    }
}
