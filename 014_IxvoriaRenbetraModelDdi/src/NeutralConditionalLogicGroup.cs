/*
 * One group of logic statements combined under a single BooleanType, with a validity check over
 * all of them.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class NeutralConditionalLogicGroup
    {
        public BooleanType GroupBooleanType { get; set; }

        public Collection<NeutralConditionalLogicStatement> Statements { get; }
            = new Collection<NeutralConditionalLogicStatement>();

        /// <summary>
        /// Not serialized to JSON and computed on each read. An empty group is invalid, and one
        /// invalid statement makes the whole group invalid. For example, three statements where the
        /// second lacks a Subject give false.
        /// </summary>
        [JsonIgnore]
        public bool IsValid
        {
            get
            {
                if (this.Statements.Count == 0)
                {
                    return false;
                }
                foreach (var statement in this.Statements)
                {
                    if (!statement.IsValid)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
