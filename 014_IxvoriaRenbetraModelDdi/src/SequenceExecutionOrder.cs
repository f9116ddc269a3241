namespace Ixvoria.Renbetra.Model.Ddi
{
    public enum SequenceExecutionOrder
    {
        InOrderOfAppearance,
        Random,
        Rotate,
        Other,

        /// <summary>
        /// The default order, which is the order of appearance.
        /// </summary>
        Default = InOrderOfAppearance,
    }
}
