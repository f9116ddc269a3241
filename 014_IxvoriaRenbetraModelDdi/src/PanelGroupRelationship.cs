namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Specifies how the members of this group rotate, as compared to each other.
    /// </summary>
    public enum PanelGroupRelationship
    {
        /// <summary>
        /// No specific panel group relationship will be used.
        /// </summary>
        NoSpecifiedRelationship,

        /// <summary>
        /// Designates a single panel of respondents, each of whom is surveyed multiple times.
        /// </summary>
        SinglePanelSurveyedMultipleTimes,

        /// <summary>
        /// Designates a single panel of respondents, each of whom is surveyed only once.
        /// </summary>
        SinglePanelSurveyedOnce,

        /// <summary>
        /// Designates a rolling panel.  A set of respondents is retired from the panel each cycle, and new respondents are brought in. Respondents themselves may select from among several questions asked.
        /// </summary>
        RollingPanel,

        /// <summary>
        /// Designates that a different panel of respondents is surveyed each survey cycle.
        /// </summary>
        DifferentPanelEachSurvey,

        /// <summary>
        /// No relationship is given; written as no attribute.
        /// </summary>
        None = NoSpecifiedRelationship,
    }
}
