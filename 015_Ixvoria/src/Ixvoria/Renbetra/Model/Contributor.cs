/*
 * Models a contributor as a multilingual name, a free-text affiliation and an optional reference
 * to a versionable agent, and derives a display label from them. The label is computed on each
 * read: it prefers the name's best value and falls back to the agent's own label. A name change or
 * an agent change therefore raises a DisplayLabel notification so listeners read it again. When
 * change tracking is disabled globally, neither the constructor nor WatchProperties subscribes to
 * the name.
 */
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// A person or organization
    /// </summary>
    public class Contributor : NotificationObject
    {
        private string affiliation;
        private IVersionable agentReference;

        public Contributor()
        {
            // The flag is read only at construction, so changing DisableChangeTracking later
            // neither adds nor removes this subscription.
            if (!VersionableBase.DisableChangeTracking)
            {
                Name.PropertyChanged += Name_PropertyChanged;
            }
        }

        private void Name_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("DisplayLabel");
        }

        /// <summary>
        /// The name of the contributor.
        /// </summary>
        /// <example>
        /// Office for National Statistics
        /// </example>
        public MultilingualString Name { get; } = new MultilingualString();

        /// <summary>
        /// A free format indication of the affiliation of the contributor.
        /// </summary>
        /// <example>
        /// Beauregard County School District
        /// </example>
        public string Affiliation
        {
            get { return affiliation; }
            set
            {
                // The comparison is ordinal, so a value that differs only in case still counts as
                // a change, while null to null raises nothing.
                if (string.Equals(affiliation, value))
                {
                    return;
                }
                this.affiliation = value;
                this.RaisePropertyChanged("Affiliation");
            }
        }

        [JsonIgnore]
        public IVersionable AgentReference
        {
            get { return agentReference; }
            set
            {
                // This is reference equality on the interface, so assigning a different instance
                // that describes the same agent still raises both notifications.
                if (agentReference == value)
                {
                    return;
                }
                this.agentReference = value;
                this.OnPropertyChanged("AgentReference");
                this.OnPropertyChanged("DisplayLabel");
            }
        }

        public string DisplayLabel
        {
            get
            {
                var n = this.Name.Best;
                if (!string.IsNullOrWhiteSpace(n))
                    return n;
                // Only a VersionableBase supplies a fallback label; any other IVersionable falls
                // through to the empty string. Example: with Name.Best blank and an agent labelled
                // "Survey Unit", the result is "Survey Unit".
                if (AgentReference is VersionableBase versionable && !string.IsNullOrWhiteSpace(versionable.DisplayLabel))
                    return versionable.DisplayLabel;
                return string.Empty;
            }
        }

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking)
                return;

            WatchProperty(this.Name, "Name");

            base.WatchProperties();
        }
    }
}
