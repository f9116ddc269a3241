/*
 * Holds an optional aggregation method code and an optional variable set, and HasValue reports
 * whether either carries content. Each setter re-announces HasValue along with itself, then
 * watches the newly assigned value so that changes inside it are tracked.
 */
using System;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class Aggregation : NotificationObject
    {
        private CodeValue MethodField;
        private VariableSet variableSet;

        public bool HasValue
        {
            get
            {
                // True when the method is not blank under CodeValue.IsNullOrWhiteSpace, or when a
                // variable set is present and itself has a value. A null method with a set lacking
                // a value gives false.
                return !CodeValue.IsNullOrWhiteSpace(Method) || (this.VariableSet != null && this.VariableSet.HasValue);
            }
        }

        public CodeValue Method
        {
            get { return MethodField; }
            set
            {
                if (Object.Equals(MethodField, value)) return;
                MethodField = value;
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("Method");
                WatchProperty(Method, "Method");
            }
        }

        public VariableSet VariableSet
        {
            get { return variableSet; }
            set
            {
                if (Object.Equals(variableSet, value)) return;
                variableSet = value;
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("VariableSet");
                WatchProperty(this.VariableSet, "VariableSet");
            }
        }

        #region Model Watching
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking) return;

            // At start only the variable set is watched; the method is watched once a value is
            // assigned through its setter.
            WatchProperty(this.VariableSet, "VariableSet");
            base.WatchProperties();
        }
        #endregion
    }
}
