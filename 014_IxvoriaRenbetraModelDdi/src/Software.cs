/*
 * Describes a piece of software. It has a multilingual name and description, package and function
 * code values, a version string and a date specification. The package, version and date setters
 * also notify HasValue, since HasValue reads them; Function plays no part in HasValue.
 * DisplayLabel and ToString fall back to the literal "Software" when the name has no best text.
 * The constructor links name changes to DisplayLabel notifications.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{

    public class Software : IdentifiableBase
    {

        private MultilingualString NameField = new MultilingualString();
        public MultilingualString Name
        {
            [DebuggerStepThrough]
            get { return NameField; }
        }

        private CodeValue SoftwarePackageField;
        public CodeValue SoftwarePackage
        {
            [DebuggerStepThrough]
            get { return SoftwarePackageField; }
            set
            {
                if (Equals(SoftwarePackageField, value)) return;
                SoftwarePackageField = value;
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("SoftwarePackage");
                // Watching starts on each newly assigned package code value.
                WatchProperty(SoftwarePackage, "SoftwarePackage");
            }
        }

        private CodeValue FunctionField;
        public CodeValue Function
        {
            [DebuggerStepThrough]
            get { return FunctionField; }
            set
            {
                if (Equals(FunctionField, value)) return;
                FunctionField = value;
                RaisePropertyChanged("Function");
                WatchProperty(Function, "Function");
            }
        }

        private MultilingualString DescriptionField = new MultilingualString();
        public MultilingualString Description
        {
            [DebuggerStepThrough]
            get { return DescriptionField; }

        }

        private string versionField;
        public string Version
        {
            [DebuggerStepThrough]
            get { return versionField; }
            set
            {
                if (versionField == value) return;
                versionField = value;
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("Version");
            }
        }

        /// <summary>
        /// Starts as an empty DateSpecification rather than null, but the setter accepts null,
        /// which HasValue checks for.
        /// </summary>
        private DateSpecification dateField = new DateSpecification();
        public DateSpecification Date
        {
            [DebuggerStepThrough]
            get { return dateField; }
            set
            {
                if (Equals(dateField, value)) return;
                dateField = value;
                RaisePropertyChanged("HasValue");
                RaisePropertyChanged("Date");
            }
        }

        public bool HasValue
        {
            [DebuggerStepThrough]
            get
            {
                // Any one part with content makes this true: a date that is not empty, a version
                // with non-whitespace text, name or description content, or a package CodeValue
                // does not judge null or whitespace. For example, a Version of "  " alone gives
                // false.
                if (
                    (this.Date != null && !this.Date.IsEmpty) ||
                    !string.IsNullOrWhiteSpace(this.Version) ||
                    this.Description.HasValue ||
                    this.Name.HasValue ||
                    !CodeValue.IsNullOrWhiteSpace(SoftwarePackage)
                   )
                {
                    return true;
                }

                return false;
            }
        }

        public Software()
        {
            // Name is read-only, so this one subscription stays attached to the same object for
            // the instance's lifetime.
            RegisterPropertyChangeHack();
        }

        #region Renbetra Code
        private void RegisterPropertyChangeHack()
        {
            if (!DisableChangeTracking) 
                Name.PropertyChanged += (s, e) => RaisePropertyChanged("DisplayLabel");
        }

        public string DisplayLabel
        {
            [DebuggerStepThrough]
            get
            {
                return ToString();
            }
        }

        public override string ToString()
        {
            // Null or empty best text from Name gives the fallback label.
            if (!string.IsNullOrEmpty(Name.Best))
                return Name.Best;
            return "Software";
        }

        protected override void WatchProperties()
        {
            // With change tracking disabled, neither these nor the base subscriptions are made.
            if (DisableChangeTracking) return;
            WatchProperty(Name, "Name");
            WatchProperty(Description, "Description");
            WatchProperty(Date, "Date");
            base.WatchProperties();
        }
        #endregion
    }

}
