/*
 * Observable record of a background job for the UI: Name, Status, Message and Progress raise
 * property change notifications when set. StartNew marks the job Running and starts the action on
 * the thread pool. It then registers the job with the application API when one is available, and
 * on completion sets Status to the finished task's state.
 */
using System;
using System.Linq;
using Ixvoria.Renbetra.Model;
using System.Threading.Tasks;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.ViewModel
{
    public class ReportingTask : NotificationObject
    {
        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                OnPropertyChanged("Name");
            }
        }

        private string _Name = null;

        public System.Threading.Tasks.Task Task
        {
            get;
            set;
        }

        public string Status
        {
            get
            {
                return _Status;
            }
            set
            {
                _Status = value;

                OnPropertyChanged("Status");
                // IsActive is derived from Status, so it must be announced here too, or bindings
                // to it would go stale.
                OnPropertyChanged("IsActive");
            }
        }

        public bool IsActive
        {
            get
            {

                // After the task finishes, Status holds a TaskStatus name such as RanToCompletion
                // or Faulted, so IsActive turns false.
                return Status == "Running";
            }
        }

        private string _Status = null;


        public string Message
        {
            get { return _Message; }
            set
            {
                _Message = value;
                OnPropertyChanged("Message");
            }
        }

        private string _Message = null;

        public int Progress
        {
            get { return _Progress; }
            set
            {
                _Progress = value;
                OnPropertyChanged("Progress");
            }
        }

        private int _Progress = 0;

        public ReportingTask(string name)
        {
            Name = name;
        }

        public Task StartNew(System.Action action)
        {
            // Set before the task starts, so IsActive is already true when the job is registered.
            Status = "Running";
            Task = Task.Run(action);

            var api = Bootstrapper.Current.GetInstance<IApplicationApi>();

            if (api != null)
            {
                api.AddTask(this);
            }

            // Runs on the UI scheduler so the notification is raised on the UI thread. Status
            // is set to the finished task's state, and a fault is
            // logged rather than rethrown.
            Task.ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    Logger.Instance.Log.Warn(String.Format("Error from reporting task {0}. {1}", Name, t.Exception.Message));
                }

                Status = t.Status.ToString();
                return;

            }, Bootstrapper.Current.UiTaskScheduler);


            // Returns the work task, not the continuation, so waiting on it can finish before
            // Status is updated.
            return Task;
        }
    }
}
