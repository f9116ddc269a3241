/*
 * Splits variables into a dependent list and an independent list and hooks both into change
 * tracking. HasValue reports whether either list has any entry.
 */
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using System.Diagnostics.CodeAnalysis;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class VariableSet : IdentifiableBase
    {
        /// <summary>
        /// This is false only when both counts are zero. For example, one independent variable and
        /// no dependent ones gives true.
        /// </summary>
        public bool HasValue
        {
            get { return this.DependentVariables.Count > 0 || this.IndependentVariables.Count > 0; }
        }

        ObservableCollection<Variable> DependentVariablesField = new ObservableCollection<Variable>();
        public ObservableCollection<Variable> DependentVariables
        {
            get { return this.DependentVariablesField; }
        }

        ObservableCollection<Variable> IndependentVariablesField = new ObservableCollection<Variable>();
        public ObservableCollection<Variable> IndependentVariables
        {
            get { return this.IndependentVariablesField; }
        }

        protected override void WatchProperties()
        {
            // Don't bother going further if this isn't tracking changes anyway.
            if (DisableChangeTracking)
            {
                return;
            }

            // Both lists are registered under their property names, and then the base watches the
            // rest.
            WatchCollection(DependentVariables, "DependentVariables");
            WatchCollection(IndependentVariables, "IndependentVariables");

            base.WatchProperties();
        }
    }
}
