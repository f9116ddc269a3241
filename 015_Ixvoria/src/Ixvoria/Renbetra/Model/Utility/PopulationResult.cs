using System.Collections.Generic;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// The outcome of populating an item: complete, or partial with the children not found.
    /// </summary>
    public class PopulationResult
    {
        public PopulationCompletion Completion { get; set; } = PopulationCompletion.Complete;

        public List<UnfoundChild> UnfoundChildren { get; } = new List<UnfoundChild>();
    }
}
