namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Values are explicit and out of order: Ddi26 is pinned to 9 and Ddi31 restarts at 3, so the
    /// numbers are not in version order; keep existing numbers unchanged if stored.
    /// </summary>
    public enum DdiFileFormat
    {
        Unknown,

        /// <summary>
        /// DDI 2.0 Beta from 2004.
        /// Not supported by Ixvoria.Renbetra, but enumerated here for completeness.
        /// </summary>
        Ddi2,

        /// <summary>
        /// DDI 2.1, 2.5
        /// </summary>
        Ddi25,

        /// <summary>
        /// DDI 2.6
        /// </summary>
        Ddi26 = 9,

        /// <summary>
        /// Single DDI 3.1 file.
        /// </summary>
        Ddi31 = 3,

        /// <summary>
        /// DDI 3.1 fragment file.  Does not contain a DDI CodeBook element.
        /// </summary>
        Ddi31Fragment,

        /// <summary>
        /// Single DDI 3.2 file.
        /// </summary>
        Ddi32,

        /// <summary>
        /// DDI 3.2 fragment file.  Does not contain a DDI CodeBook element.
        /// </summary>
        Ddi32Fragment,

        /// <summary>
        /// Single DDI 3.3 file.
        /// </summary>
        Ddi33,

        /// <summary>
        /// DDI 3.3 fragment file.  Does not contain a DDI CodeBook element.
        /// </summary>
        Ddi33Fragment,
    }
}
