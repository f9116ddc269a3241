/*
 * Models an action step of an activity whose behaviour is stored as a collection of SourceCode
 * entries keyed by language name, with names matched case-insensitively. An entry with language
 * "goto" turns the activity into a jump: its code becomes the target and its display label becomes
 * "goto <target>". The kind of action (computation, edit check or data lookup) is read from a user
 * attribute under TypeOfComputationKey. Finding, replacing and removing child items is left
 * entirely to ActivityBase. SourceCodeCollection offers similar per-language helpers, but a failed
 * lookup returns a fresh empty entry instead of null, and its setter raises no notification of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class ActionActivity : ActivityBase, IVisitable
    {
        /// <summary>
        /// These are user-attribute keys and values. IsComputation, IsEditCheck and
        /// IsBlaise5DataLookup compare the attribute stored under TypeOfComputationKey with the
        /// three type strings that follow.
        /// </summary>
        public static string TypeOfComputationKey = "x:TypeOfComputation";
        public static string ComputationType = "Computation";
        public static string EditCheckType = "EditCheck";
        public static string Blaise5DataLookupType = "Blaise5DataLookup";
        public static string EditCheckEnforcementLevelKey = "extension:EditCheckEnforcementLevel";
        public static string SoftEditCheckEnforcementLevel = "Soft";
        public static string HardEditCheckEnforcementLevel = "Hard";
        public static string EditCheckPromptKey = "extension:EditCheckPrompt";
        public static string OutParameterTypeScopeKey = "extension:OutParameterScopeType";

        public MultilingualString EditCheckPrompt { get; } = new MultilingualString();

        public Dictionary<string, string> OutParameterScopeTypes = new Dictionary<string, string>();


        /// <summary>
        /// This is the language name that marks a jump. Because matching ignores case, an entry
        /// with language "GOTO" also makes IsGoto true.
        /// </summary>
        public const string gotoLanguage = "goto";
        public override Guid ItemType { get { return DdiItemType.ComputationItem; } }


        private SourceCodeCollection actionSourceCode = new SourceCodeCollection();
        public SourceCodeCollection ActionSourceCode
        {
            get { return actionSourceCode; }
            set
            {
                // Assigning the same collection instance does nothing. ObservableCollection keeps
                // reference equality, so a different collection with the same contents still
                // counts as a change.
                if (Object.Equals(actionSourceCode, value)) return;

                actionSourceCode = value;

                // Every property derived from the source code is re-announced, because each of
                // them reads through ActionSourceCode.
                RaisePropertyChanged("CurrentSourceCode");
                RaisePropertyChanged("IsGoto");
                RaisePropertyChanged("TargetName");
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("ActionSourceCode");
            }
        }

        // Help with access to a language-specific source code.
        [DoNotPropagate]
        public SourceCode CurrentSourceCode { get { return GetSourceCodeForLanguage(SourceCode.CurrentLanguage); } }
        /// <summary>
        /// This is a linear scan using String.Compare with ignoreCase true. A null language matches
        /// only an entry whose Language is also null.
        /// </summary>
        public bool HasLanguage(string language)
        {
            foreach (var source in ActionSourceCode)
            {
                if (String.Compare(language, source.Language, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the first entry whose language matches, or null when none does. TargetName and
        /// CurrentSourceCode both pass this null through or check for it.
        /// </summary>
        public SourceCode GetSourceCodeForLanguage(string language)
        {
            foreach (var source in ActionSourceCode)
            {
                if (String.Compare(language, source.Language, true) == 0)
                {
                    return source;
                }
            }
            return null;
        }
        /// <summary>
        /// Every matching entry is overwritten, so duplicates of one language all get the value; if
        /// none matches, a new entry is appended. The notification fires only when a code string
        /// really changed or an entry was added. For example, with ("goto","A") stored, setting
        /// ("GOTO","A") changes nothing and raises nothing, while setting ("goto","B") raises it.
        /// </summary>
        public void SetSourceCodeForLanguage(string language, string value)
        {
            bool found = false;
            bool updated = false;
            foreach (var source in ActionSourceCode)
            {
                if (String.Compare(language, source.Language, true) == 0)
                {
                    if (source.Code != value)
                    {
                        updated = true;
                        source.Code = value;
                    }
                    found = true;
                }
            }
            if (!found)
            {
                updated = true;
                ActionSourceCode.Add(new SourceCode(language, value));
            }
            if (updated)
            {
                OnPropertyChanged("SourceCode");
            }
        }

        /// <summary>
        /// Each kind test is false when the attribute is missing, through the null-conditional.
        /// Only an exact, case-sensitive value match counts.
        /// </summary>
        public bool IsComputation { get { return this.GetUserAttribute(TypeOfComputationKey)?.Value == ComputationType; } }
        public bool IsEditCheck { get { return this.GetUserAttribute(TypeOfComputationKey)?.Value == EditCheckType; } }
        public bool IsBlaise5DataLookup { get { return this.GetUserAttribute(TypeOfComputationKey)?.Value == Blaise5DataLookupType; } }

        /// <summary>
        /// An activity is a jump whenever some entry has the goto language, whatever code that
        /// entry holds.
        /// </summary>
        public bool IsGoto
        {
            get
            {
                return HasLanguage("goto");
            }
        }

        public string TargetName
        {
            get
            {
                // Returns an empty string rather than null for an activity that is not a jump.
                if (!IsGoto)
                {
                    return string.Empty;
                }
                var source = GetSourceCodeForLanguage(gotoLanguage);
                if (source != null)
                {
                    return source.Code;
                }
                return string.Empty;
            }
            set
            {
                // The ordinal check skips the write when nothing changed. Setting a non-empty
                // target on an activity that is not a jump adds a goto entry and so makes it one.
                // Setting "" on such an activity matches the current "" and does nothing.
                if (string.Equals(TargetName, value, StringComparison.Ordinal)) return;
                SetSourceCodeForLanguage(gotoLanguage, value);
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("TargetName");
            }
        }

        public ActionActivity()
        {
        }

        /// <summary>
        /// Adds no children of its own; everything comes from ActivityBase.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection childItems = base.GetChildren();

            return childItems;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // The null check runs before the base class is called; all the actual replacement work
            // happens in the base.
            if (child == null) throw new ArgumentNullException("child");

            int numReplaced = base.ReplaceChild(toReplace, child);


            return numReplaced;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) throw new ArgumentNullException("child");

            int numRemoved = base.RemoveChild(child);


            return numRemoved;
        }

        public override string DisplayLabel
        {
            get
            {
                // A jump shows as "goto " followed by the target; for example, target "Q5" gives
                // "goto Q5". Otherwise the label, name or type label chain from ActivityBase
                // applies.
                if (IsGoto)
                {
                    return "goto " + this.TargetName;
                }

                return base.DisplayLabel;
            }
        }

        #region Model Watching
        /// <summary>
        /// Changes inside the source code entries and the prompt are forwarded as changes of this
        /// activity. Nothing is watched while change tracking is disabled.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking) return;

            PropagateChildChanges(actionSourceCode, "ActionSourceCode");
            WatchProperty(EditCheckPrompt, "EditCheckPrompt");

            base.WatchProperties();
        }
        #endregion

    }

    /// <summary>
    /// Per-language helpers on the collection itself, using the same case-insensitive matching as
    /// ActionActivity.
    /// </summary>
    public class SourceCodeCollection : ObservableCollection<SourceCode>
    {
        public SourceCode GetSourceCodeForLanguage(string language)
        {
            foreach (var source in this)
            {
                if (String.Compare(source.Language, language, true) == 0)
                {
                    return source;
                }
            }
            // A miss returns a new empty entry that is not added to the collection, so writing to
            // its Code stores nothing.
            return new SourceCode(language, string.Empty);
        }
        public bool HasLanguage(string language)
        {
            foreach (var source in this)
            {
                if (String.Compare(language, source.Language, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Overwrites every match without comparing, or appends a new entry. The only notification
        /// comes from the collection's own Add event.
        /// </summary>
        public void SetSourceCodeForLanguage(string language, string value)
        {
            bool found = false;
            foreach (var source in this)
            {
                if (String.Compare(language, source.Language, true) == 0)
                {
                    source.Code = value;
                    found = true;
                }
            }
            if (!found)
            {
                this.Add(new SourceCode(language, value));
            }
        }

        /// <summary>
        /// Never null, because the lookup falls back to a fresh empty entry.
        /// </summary>
        [DoNotPropagate]
        public SourceCode CurrentSourceCode
        {
            get { return GetSourceCodeForLanguage(SourceCode.CurrentLanguage); }
        }
    }
}
