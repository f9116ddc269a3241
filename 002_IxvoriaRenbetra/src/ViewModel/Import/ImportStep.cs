/*
 * Holds the shared state of one step in an import sequence: its title, importer, options page,
 * validity, and the back-navigation and skip flags. The constructor starts every step as valid and
 * allowed to move back. The virtual hooks do nothing unless a subclass overrides them.
 */
using Ixvoria.Renbetra.Model;

namespace Ixvoria.Renbetra.ViewModel.Import
{
    /// <summary>Base class for steps in the import process.</summary>
    public abstract class ImportStep : NotificationObject
    {
        public string Title { get; protected set; }

        public IImportCommand Importer { get; protected set; }

        public IImportOptionsPage OptionsPage { get;protected set; }

        private bool IsValidField;
        public bool IsValid
        {
            get
            {
                return IsValidField;
            }
            set
            {
                // Setting IsValid always raises a change notification, even when the value is
                // unchanged.
                IsValidField = value;
                this.OnPropertyChanged("IsValid");
            }
        }

        public bool CanMoveBack { get; set; }

        public ImportStep(IImportCommand importer)
        {
            Importer = importer;
            IsValid = true;
            CanMoveBack = true;
        }


        public virtual void PerformImport()
        {
        }

        public virtual void PostPerformImport()
        {
        }

        public virtual void OnNextPage()
        {

        }

        public bool Skip { get; set; }
    }
}
