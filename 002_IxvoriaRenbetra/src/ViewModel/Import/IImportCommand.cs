using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.ViewModel.Commands;

namespace Ixvoria.Renbetra.ViewModel.Import
{
    /// <summary>
    /// Implements a way for the user to import some custom fragment and convert to instances.
    /// </summary>
    /// <remarks>The user can also specify the fragments to import in the manifest (instances).
    /// Only the importer itself can be specified in the manifest.
    /// </remarks>
    public interface IImportCommand : IStandAloneCommand
    {
        /// <summary>
        /// When true the host picks files, bounded by FileFilter and DefaultFileExtension.
        /// </summary>
        bool UseDefaultFileSelection { get; }
        ObservableCollection<string> FileNames { get; }
        FragmentInstance ImportedData { get; set; }
        List<ResultMessage> Messages { get; }
        ProgressMonitor ProgressMonitor { get; }
        /// <summary>
        /// Steps run in list order, as the wizard pages.
        /// </summary>
        List<ImportStep> Steps { get; }
        string FileFilter { get; set; }
        string DefaultFileExtension { get; set; }

        /// <summary>
        /// Gets a value indicating if the importer supports more than one file.
        /// </summary>
        bool CanUseMultipleFiles { get; set; }
    }
}
