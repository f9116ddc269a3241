namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Tracks the progress of a long-running import.
    /// </summary>
    public class ProgressMonitor
    {
    }
}
