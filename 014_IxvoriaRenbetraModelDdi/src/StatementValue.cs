/*
 * Holds the argument of a logic statement and decides whether it has been filled in.
 */
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Argument of a logic statement.
    /// 
    /// Either a literal value, a code set (SelectedCodes), or an in-parameter.
    /// </summary>
    public class StatementValue
    {
        public string Value { get; set; }
        public bool ValueNotNeeded { get; set; }

        public IdentifierTriple InParameter { get; set; }

        public Collection<IdentifierTriple> SelectedCodes { get; }
            = new Collection<IdentifierTriple>();

        /// <summary>
        /// Not serialized. Any one source is enough, checked in order: a non-empty Value, the
        /// ValueNotNeeded flag, an InParameter, or at least one selected code. For example, an
        /// empty Value with the flag false, no InParameter and one code gives true; with no code it
        /// gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsValid
        {
            get
            {
                if (!String.IsNullOrEmpty(this.Value))
                {
                    return true;
                }
                if (this.ValueNotNeeded)
                {
                    return true;
                }
                if (this.InParameter != null)
                {
                    return true;
                }
                if (this.SelectedCodes.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }
    }
}
