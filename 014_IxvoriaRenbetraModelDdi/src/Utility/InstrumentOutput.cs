/*
 * Holds one output variable produced from an instrument item: its source text, representation
 * type, the automatically generated name, the final name and the identifier of the item it came
 * from.
 */
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public class InstrumentOutput
    {
        public string Source { get; set; }
        public RepresentationType Type { get; set; }
        public string AutomaticName { get; set; }
        public string FinalName { get; set; }

        /// <summary>
        /// Identifier of the item the output came from
        /// </summary>
        public IdentifierTriple SourceId { get; }

        public InstrumentOutput(string source, RepresentationType type, string automaticName, string finalName, IdentifierTriple sourceId )
        {
            this.Source = source;
            this.Type = type;
            this.AutomaticName = automaticName;
            this.FinalName = finalName;
            // SourceId has no setter, so it is fixed here while the other four properties remain
            // settable afterwards.
            this.SourceId = sourceId;
        }
    }
}
