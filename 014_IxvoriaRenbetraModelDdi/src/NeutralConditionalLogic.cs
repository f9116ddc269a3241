/*
 * Top-level container for conditional logic: a free-text synopsis, a format version that is always
 * 1, and a list of logic groups created with the object and never replaced.
 */
using System;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class NeutralConditionalLogic
    {
        public string Synopsis { get; set; }

        public int Version
        {
            get
            {
                return 1;
            }
        }

        public Collection<NeutralConditionalLogicGroup> LogicGroups { get; }
            = new Collection<NeutralConditionalLogicGroup>();
    }
}
