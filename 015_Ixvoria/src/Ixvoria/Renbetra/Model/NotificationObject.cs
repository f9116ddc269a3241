using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Provides a base model that allows classes library-wide to raise events when things change.
    /// You can call <c>OnPropertyChanged</c> to invoke notifications for all cases.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace="http://ns.metadata.example/2009/07/")]
    [JsonObject(MemberSerialization.OptOut)]
    public class NotificationObject : INotifyPropertyChanged
    {
        /// <summary>
        /// This is a counter, not a flag, so nested Suspend/Resume pairs work. Events resume only
        /// when every Suspend has been matched by a Resume.
        /// </summary>
        private int propertyEventSuspendCount = 0;

        /// <summary>
        /// An event that is raised if dependent objects change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets a value indicating whether [disable change tracking].
        /// </summary>
        /// <value>
        /// <c>true</c> if [disable change tracking]; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// Change tracking constantly checks child items to see if they are dirty and marks the parent dirty if so. Although useful for tracking during editing, this is overkill for operations like loading a file when the change tracking is useless.
        /// </remarks>
        public static bool DisableChangeTracking
        {
            // Static, so it applies to every object created or watched while it is set.
            get;
            set;
        }

        /// <summary>
        /// Raises a property change event.
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyEventsSuspended) return;
            // The global switch silences every notification object at once, regardless of its own
            // suspend count.
            if (DisableChangeTracking) return;
            
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Sends an event about a property change.
        /// </summary>
        /// <param name="propertyName"></param>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyEventsSuspended) return;
            RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// Resumes sending events, so that any PropertyChanged with
        /// the parameter “name” will start being sent to registered
        /// members.
        /// </summary>
        public void ResumePropertyEvents()
        {
            // Nothing prevents the count from going negative. A Resume without a matching Suspend
            // leaves the object reporting events as suspended until another Suspend brings it back
            // to zero.
            this.propertyEventSuspendCount--;
        }

        /// <summary>
        /// Suspends events until ResumePropertyEvents is called,
        /// so that any PropertyChanged with the parameter “name” 
        /// will not be sent to registered members.
        /// </summary>
        public void SuspendPropertyEvents()
        {
            this.propertyEventSuspendCount++;
        }

        /// <summary>
        /// Specifies if Property Events are suspended.
        /// </summary>
        [JsonIgnore]
        [UIHint("skip")]
        public bool PropertyEventsSuspended
        {
            get
            {
                return propertyEventSuspendCount != 0;
            }
        }

        /// <summary>
        /// Creates a new NotificationObject.
        /// </summary>
        public NotificationObject()
        {
            // This virtual call runs before derived constructors' bodies. Overrides therefore see
            // only fields that were set by field initializers.
            WatchProperties();
        }
        
        /// <summary>
        /// Propagate changes in a collection of objects that implement
        /// INotifyPropertyChanged.
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="name"></param>
        protected void PropagateChildChanges(System.Collections.Specialized.INotifyCollectionChanged collection, string name)
        {
            if (VersionableBase.DisableChangeTracking) return;
            var list = collection as System.Collections.IList;
            if (list != null)
            {
                // Handlers are attached only to items that are present when watching starts. Items
                // added later are handled through CollectionChanged below.
                foreach (var item in list.OfType<INotifyPropertyChanged>())
                {
                    item.PropertyChanged += (s,e)=> {
                        // A versionable item's own property changes are not forwarded, so they do
                        // not mark the owner as changed. Changes that a versionable item relays
                        // from its nested objects still propagate.
                        if(item != s || !(item is IVersionable))
                        {
                            OnPropertyChanged(name);
                        }
                    };
                }
            }
            if (collection == null) return;
            collection.CollectionChanged += (s, e) =>
            {
                // Any add, remove, move or reset counts as a change of the named property. Removed
                // items keep their handlers attached.
                OnPropertyChanged(name);
                if (e.NewItems != null)
                {
                    foreach (var item in e.NewItems.OfType<INotifyPropertyChanged>())
                    {
                        item.PropertyChanged += (s2, e2) =>
                        {
                            if (item != s2 || !(item is IVersionable))
                            {
                                OnPropertyChanged(name);
                            }
                        };
                    }
                }
            };
        }
        /// <summary>
        /// Attaches events to properties to propagate them.
        /// </summary>
        protected virtual void WatchProperties() { }

        /// <summary>
        /// Attaches an event linked to the property as a child that propagates the event.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="name"></param>
        protected virtual void WatchProperty(INotifyPropertyChanged property, [CallerArgumentExpression(nameof(property))] string name = null)
        {
            name = PropertyName(name);
            if (property == null || VersionableBase.DisableChangeTracking) return;
            property.PropertyChanged += (s, e) =>
                                            {
                                                this.OnPropertyChanged(name);
                                            };
        }

        /// <summary>
        /// Attaches an event linked to the property as a child that propagates the event.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="name"></param>
        protected virtual void WatchCollection(INotifyCollectionChanged property, [CallerArgumentExpression(nameof(property))] string name = null)
        {
            name = PropertyName(name);
            if (property == null) return;
            if(VersionableBase.DisableChangeTracking) return;
            property.CollectionChanged += (s, e) =>
                {
                    
                    this.OnPropertyChanged(name);
                };
        }

        /// <summary>
        /// The property named by a watch call given only the property, e.g. "Summary" for
        /// WatchProperty(this.Summary).
        /// </summary>
        private static string PropertyName(string expression)
        {
            return expression?.Substring(expression.LastIndexOf('.') + 1);
        }
    }
}
