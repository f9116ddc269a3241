/*
 * Pairs an optional methodology type code with a multilingual description, and derives HasValue
 * and DisplayLabel from the two. The TypeOfMethodology setter raises both derived properties and
 * subscribes to the new code value's own changes, so the label refreshes when the code is edited
 * in place.
 */
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class MethodologyItem : IdentifiableBase
    {
        /// <summary>
        /// The type of declaration, for example, an abstract, a questionnaire item, or a note.
        /// </summary>
        public CodeValue TypeOfMethodology
        {
            get => TypeOfMethodologyField;
            set
            {
                if (Equals(TypeOfMethodologyField, value))
                {
                    return;
                }

                TypeOfMethodologyField = value;
                // HasValue and DisplayLabel read TypeOfMethodology, so both are raised whenever it
                // is replaced.
                RaisePropertyChanged(nameof(HasValue));
                RaisePropertyChanged(nameof(TypeOfMethodology));
                WatchProperty(TypeOfMethodology, nameof(TypeOfMethodology));
                OnPropertyChanged(nameof(DisplayLabel));
                if (value != null)
                {
                    // The subscription is made on each new non-null value. Later edits inside that
                    // code value raise DisplayLabel here, because the label shows the code's
                    // Value.
                    value.PropertyChanged += (s, e) =>
                    {
                        OnPropertyChanged(nameof(DisplayLabel));
                    };
                }
            }
        }

        private CodeValue TypeOfMethodologyField;

        public MultilingualString Description
        {
            get => description;
        }
        private MultilingualString description = new MultilingualString();

        /// <summary>
        /// For example, with no type code and an empty description the result is false. A set type
        /// code alone is enough for true.
        /// </summary>
        public bool HasValue 
        { 
            get
            {
                if (TypeOfMethodology != null) { return true; }
                if (Description.HasValue) { return true; }
                return false;
            }
        }

        public string DisplayLabel
        {
            get
            {
                // The type code wins whenever it is set. Otherwise the best plain text of the
                // description is shown.
                if (TypeOfMethodology != null) { return TypeOfMethodology.Value; }
                return Description.BestPlainText;
            }
        }

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking) { return; }
            
            WatchProperty(Description);
            
            base.WatchProperties();
        }
    }
}
