namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Specifies how the members of this group occur through time as compared to each other.
    /// </summary>
    public enum TimeGroupRelationship
    {
        /// <summary>
        /// No time group relationship is specified.
        /// </summary>
        NoSpecifiedRelationship,
        /// <summary>
        /// A single occurrence.
        /// </summary>
        SingleOccurrence,

        /// <summary>
        /// A regularly occurring series of events that it is anticipated will occur on a continuing basis.
        /// </summary>
        MultipleOccurrenceRegularContinuing,

        /// <summary>
        /// A regularly occurring series of events that it is anticipated will occur for a limited period of time.
        /// </summary>
        MultipleOccurrenceRegularLimited,

        /// <summary>
        /// An irregularly occurring series of events that it is anticipated will occur on a continuing basis.
        /// </summary>
        MultipleOccurrenceIrregularContinuing,

        /// <summary>
        /// An irregularly occurring series of events that it is anticipated will occur for a limited period of time.
        /// </summary>
        MultipleOccurrenceIrregularLimited,

        /// <summary>
        /// No relationship is given; written as no attribute.
        /// </summary>
        None = NoSpecifiedRelationship,
    }
}
