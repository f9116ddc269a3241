using System;
using System.ComponentModel;
using Ixvoria.Renbetra.Model;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>
    /// A base implemenation of an IVersionableCommand. Provides a 
    /// shared implemenations of some of the interface properties
    /// and methods.
    /// </summary>
    public abstract class VersionableCommandBase : IVersionableCommand
    {
        /// <summary>
        /// Allows for storing information temporarily.
        /// </summary>
        public object Parameter { get; set; }

        /// <summary>
        /// Execute the command in the given context.
        /// </summary>
        /// <param name="context"></param>
        public abstract void Execute(VersionableCommandContext context);

        /// <summary>
        /// The ability for this command to ever execute.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public virtual bool CanEverExecute(VersionableCommandContext context)
        {
            return true;
        }

        /// <summary>
        /// The ability of the command to execute the command given
        /// the context.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public virtual bool CanExecute(VersionableCommandContext context)
        {
            return true;
        }

        /// <summary>
        /// An opportunity to change the item being edited before
        /// saving.
        /// </summary>
        /// <param name="context"></param>
        public virtual void PreExecute(VersionableCommandContext context)
        {
        }

        /// <summary>
        /// An opportunity to change the item being edited after
        /// saving.
        /// </summary>
        /// <param name="context"></param>
        public virtual void PostExecute(VersionableCommandContext context)
        {
        }

        /// <summary>
        /// Optional information that will be passed along to 
        /// the undo or redo list so that the user understands what 
        /// has changed.
        /// </summary>
        private CommandResult result = new CommandResult();
        public CommandResult Result
        {
            get
            {
                return result;
            }
        }

        /// <summary>
        /// For progress reporting.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Calculate the ratio of completed/total and call ReportProgress
        /// with a new percent completed.
        /// </summary>
        /// <param name="completed"></param>
        /// <param name="total"></param>
        /// <param name="userState"></param>
        protected void ReportProgress(int completed, int total, object userState)
        {
            // Guards division by zero: a zero total reports 0 percent rather than NaN or infinity.
            if (total == 0 || completed == 0)
            {
                ReportProgress(0, userState);
                return;
            }

            // For example 3 of 8 gives 37.5, which Convert.ToInt32 rounds to even as 38; completed
            // above total yields over 100.
            var percent = ((double)completed / total) * 100;

            ReportProgress(System.Convert.ToInt32(percent), userState);
        }

        protected void ReportProgress(int percent, object userState)
        {
            // Copied to a local so a handler removed on another thread between the check and the
            // call does not cause a null call.
            var handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, new ProgressChangedEventArgs(percent, userState));
            }
        }

        public string Name { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public string Image { get; set; }
        /// <summary>
        /// Weight, IsLongRunning and IncludeInTaskMode are set only by subclasses.
        /// </summary>
        public int Weight { get; protected set; }

        public bool IsLongRunning { get; protected set; }
        public bool IncludeInTaskMode { get; protected set; }

        public bool IsFeatured { get; set; }

        public Collection<Guid> SupportedTypes { get; protected set; }

        public VersionableCommandBase()
        {
            // Starts empty so callers can add to it without a null check.
            SupportedTypes = new Collection<Guid>();
        }
    }
}
