using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class SourceCode : NotificationObject
    {
        /// <summary>
        /// Static event: it fires for every listener whenever the process-wide CurrentLanguage is
        /// set.
        /// </summary>
        public static event EventHandler CurrentLanguageChanged;

        private ObservableCollection<Parameter> InParametersField = new ObservableCollection<Parameter>();
        public ObservableCollection<Parameter> InParameters
        {
            get { return this.InParametersField; }
        }

        private ObservableCollection<Parameter> OutParametersField = new ObservableCollection<Parameter>();
        public ObservableCollection<Parameter> OutParameters
        {
            get { return this.OutParametersField; }
        }

        private ObservableCollection<Binding> BindingsField = new ObservableCollection<Binding>();
        public ObservableCollection<Binding> Bindings
        {
            get { return this.BindingsField; }
        }

        private string languageField;
        public string Language
        {
            get { return languageField; }
            set
            {
                if (languageField == value) return;
                languageField = value;
                RaisePropertyChanged("Language");
            }
        }

        private string codeField;
        public string Code
        {
            get { return codeField; }
            set
            {
                if (codeField == value) return;
                codeField = value;
                RaisePropertyChanged("Code");
            }
        }

        /// <summary>
        /// The initializer uses the literal pseudocode name. Static fields initialize in textual
        /// order, so at this point Pseudocode is still null and cannot be read here.
        /// </summary>
        private static string CurrentLanguageField = "Pseudocode";

        public static string CurrentLanguage
        {
            get { return CurrentLanguageField; }
            // The event fires on every assignment, even when the value is unchanged; the sender is
            // null.
            set
            {
                CurrentLanguageField = value;
                CurrentLanguageChanged?.Invoke(null, new EventArgs());
            }
        }

        /// <summary>
        /// These language names are mutable statics. Neutral and NeutralAssignment are compared
        /// against Language to decide how to parse Code.
        /// </summary>
        public static string Pseudocode = "Pseudocode";
        public static string Neutral = "Neutral";
        public static string NeutralAssignment = "NeutralAssignment";
        public static string Blaise = "Blaise";
        

        public SourceCode() { }

        /// <summary>
        /// Creates a new SourceCode with the indicated language and code.
        /// </summary>
        /// <param name="language">The language of this source code.</param>
        /// <param name="code">The code for this SourceCode.</param>
        public SourceCode(string language, string code)
        {
            Language = language;
            Code = code;
        }

        /// <summary>
        /// Creates a new SourceCode with code in the Neutral language.
        /// </summary>
        /// <param name="condition">The ConditionalLogic for the SourceCode.</param>
        public SourceCode(NeutralConditionalLogic condition)
        {
            // Code is assigned before Language, so listeners that see the Code change still see
            // the previous Language. These serializer settings must match the ones used when
            // reading Code back.
            Code = JsonConvert.SerializeObject(condition, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateTimeZoneHandling = DateTimeZoneHandling.Utc, Converters = { new Ddi.Utility.IdentifierConverter() } });
            Language = Neutral;
        }

        /// <summary>
        /// Returns a NeutralConditionalLogic equivalent of the code. Throws an exception if the SourceCode is not in the Neutral language.
        /// </summary>
        /// <returns>The NeutralConditionalLogic equivalent of the code.</returns>
        public NeutralConditionalLogic AsNeutralConditionalLogic()
        {
            // Only Neutral code holds serialized conditional logic; other languages are free text,
            // so they are rejected rather than parsed.
            if (this.Language != Neutral) throw new System.InvalidOperationException("Source code language is not 'Neutral'");
            return JsonConvert.DeserializeObject<NeutralConditionalLogic>(Code, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateTimeZoneHandling = DateTimeZoneHandling.Utc, Converters = { new Ddi.Utility.IdentifierConverter() } });
        }

        /// <summary>
        /// Creates a new SourceCode with code in the NeutralAssignment language.
        /// </summary>
        /// <param name="assignment">The NeutralAssignment for the SourceCode.</param>
        public SourceCode(NeutralAssignment assignment)
        {
            Code = JsonConvert.SerializeObject(assignment, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateTimeZoneHandling = DateTimeZoneHandling.Utc, Converters = { new Ddi.Utility.IdentifierConverter() } });
            Language = NeutralAssignment;
        }

        /// <summary>
        /// Returns a NeutralAssignment equivalent of the code. Throws an exception if the SourceCode is not in the NeutralAssignment language.
        /// </summary>
        /// <returns>The NeutralAssignment equivalent of the code.</returns>
        public NeutralAssignment AsNeutralAssignment()
        {
            if (this.Language != NeutralAssignment) throw new System.InvalidOperationException("Source code language is not 'NeutralAssignment'");
            return JsonConvert.DeserializeObject<NeutralAssignment>(Code, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateTimeZoneHandling = DateTimeZoneHandling.Utc, Converters = { new Ddi.Utility.IdentifierConverter() } });
        }

        /// <summary>
        /// Gets the expression synopsis from serialized Neutral source code.
        /// </summary>
        /// <returns>The expression synopsis, or the code itself if no synopsis can be read.</returns>
        public string GetSynopsis()
        {
            if (Language == SourceCode.Neutral)
            {
                NeutralConditionalLogic expression = null;
                try
                {
                    // Parse failures are swallowed so that a malformed or null Code falls back to
                    // returning the raw text.
                    expression = JsonConvert.DeserializeObject<NeutralConditionalLogic>(Code, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateTimeZoneHandling = DateTimeZoneHandling.Utc, Converters = { new Ddi.Utility.IdentifierConverter() } });
                }
                catch (Exception) { }

                if (expression != null)
                    return expression.Synopsis;
            }
            return Code;
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking) return;
            PropagateChildChanges(InParameters, "InParameters");
            PropagateChildChanges(OutParameters, "OutParameters");
            PropagateChildChanges(Bindings, "Bindings");
            base.WatchProperties();
        }
    }
}
