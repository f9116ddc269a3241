namespace Ixvoria.Renbetra.Model.Ddi
{
    public enum SequenceExecutionOrder
    {
        InOrderOfAppearance,
        Random,
        Rotate,
        Other
    }
}
