/*
 * Nested holders for allowed states: AllowedTargetStates collects TargetStatesForFamily entries,
 * each listing TargetState options beside a SelectedState.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Repository
{
    public class AllowedTargetStates
    {
        public Collection<TargetStatesForFamily> AllowedStates { get; set; } = new Collection<TargetStatesForFamily>();
    }

    public class TargetStatesForFamily
    {
        public string FamilyToken { get; set; }
        /// <summary>
        /// The name dictionaries have no initializer and stay null until assigned, unlike the
        /// collections, which start empty.
        /// </summary>
        public Dictionary<string, string> FamilyNames { get; set; }
        public TargetState SelectedState { get; set; }
        public Collection<TargetState> TargetStates { get; set; } = new Collection<TargetState>();
    }

    public class TargetState
    {
        public string Token { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> Names { get; set; }
    }
}
