namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Describes the mapping between a conceptual variable and its hierarchical groups.
    /// </summary>
    public class ConceptualVariableToGroupInformation
    {
        /// <summary>
        /// Matched against the best item name of a conceptual variable.
        /// </summary>
        public string ConceptualVariableName { get; set; }
        public string Group1Label { get; set; }
        /// <summary>
        /// Optional; blank or whitespace means the variable goes straight into the Group1Label
        /// group.
        /// </summary>
        public string Group2Label { get; set; }
    }
}
