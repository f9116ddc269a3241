namespace Ixvoria.Renbetra.ViewModel.Import
{
    /// <summary>
    /// The page on which an import step shows its options; the host program supplies it.
    /// </summary>
    public interface IImportOptionsPage
    {
    }
}
