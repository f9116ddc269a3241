namespace Ixvoria.Renbetra.Model.Ddi
{
    public enum RepresentationType
    {
        /// <summary>
        /// Unknown is zero, so an unset value reads as Unknown.
        /// </summary>
        Unknown,
        Mixed,
        Category,
        Code,
        DateTime,
        Geography,
        Numeric,
        Text,
        Scale,
        Nominal,
        Ranking,
        Distribution,
        /// <summary>
        /// A yes/no flag for one choice of a select-many question (the survey specification's output
        /// columns).
        /// </summary>
        MultipleChoice
    }
}
