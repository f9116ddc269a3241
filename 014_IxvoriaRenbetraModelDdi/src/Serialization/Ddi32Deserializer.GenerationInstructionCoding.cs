/*
 * Provides the cached lookup and the populate-once entry point for GenerationInstructionCoding.
 * The identifier overload returns the cached object, or it caches a new unpopulated one. The
 * element overload fills that object through the Populate overload for this type.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        private GenerationInstructionCoding GetGenerationInstructionCoding(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            GenerationInstructionCoding cvg;
            if (this.ItemCache.TryGetItem(triple, out cvg))
            {
                return cvg;
            }

            cvg = new GenerationInstructionCoding();
            cvg.CompositeId = triple;
            cvg.IsPopulated = false;
            this.ItemCache[triple] = cvg;

            return cvg;
        }

        public GenerationInstructionCoding GetGenerationInstructionCoding(XElement element)
        {
            var id = GetVersionInfo(element);

            var item = GetGenerationInstructionCoding(id);

            // This early return depends on the Populate overload for GenerationInstructionCoding
            // setting IsPopulated; without that, each element with this identifier would be read
            // again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            this.Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }
    }
}
