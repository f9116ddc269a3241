/*
 * Holds a series description with four parts: a repository URI, a multilingual name and
 * description, and a list of code-value abbreviations. The name, description and abbreviations are
 * read-only references created once, so callers edit them in place, and WatchProperties subscribes
 * to those same objects. AbbreviationsString shows the abbreviation list as one newline-joined
 * text and parses edits back into the list. HasValue reports whether any of the four parts holds
 * content.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Corresponds to the reusable complex type SeriesType in DDI 3.2.
    /// </summary>
    public class SeriesStatement : NotificationObject
    {
        /// <summary> 
        /// Corresponds to the SeriesName element of a DDI SeriesType (see DDI 3.2)
        /// </summary>
        private MultilingualString SeriesNameField = new MultilingualString();
        /// <summary> 
        /// Corresponds to the Description element of a DDI SeriesType (see DDI 3.2)
        /// </summary>
        private MultilingualString DescriptionField = new MultilingualString();
        /// <summary> 
        /// Corresponds to the Abbreviation element (a CodeValueType) of a DDI SeriesType (see DDI 3.2)
        /// </summary>
        private ObservableCollection<CodeValue> AbbreviationsField = new ObservableCollection<CodeValue>();
        /// <summary> 
        /// Corresponds to the SeriesRepositoryLocation element of a DDI SeriesType (see DDI 3.2)
        /// </summary>
        private Uri SeriesRepositoryLocationField = default(Uri);

        [Display(GroupName = "Series:Misc", Order = 500)]
        public Uri SeriesRepositoryLocation
        {
            get { return SeriesRepositoryLocationField; }
            set
            {
                if (SeriesRepositoryLocationField != value)
                {
                    SeriesRepositoryLocationField = value;
                    // HasValue reads the location, so it is notified along with the location
                    // itself.
                    RaisePropertyChanged("HasValue");                    
                    OnPropertyChanged("SeriesRepositoryLocation");
                }
            }
        }

        [Display(GroupName = "Series:Misc", Order = 520)]
        public MultilingualString SeriesName
        {
            get { return this.SeriesNameField; }
        }

        [Display(GroupName = "Series:Misc", Order = 530)]
        public MultilingualString Description
        {
            get { return this.DescriptionField; }
        }

        [Display(GroupName = "Series:Misc", Order = 540)]
        public ObservableCollection<CodeValue> Abbreviations
        {
            get { return this.AbbreviationsField; }
        }

        [UIHint("hidden")]
        public string AbbreviationsString
        {
            // string.Join renders each CodeValue through its ToString, one per line.
            get { return string.Join("\n", this.Abbreviations); }
            set
            {
                // Comparing with the current joined text lets an unchanged edit skip clearing and
                // rebuilding the list.
                if (AbbreviationsString == value) return;
                // Splitting on CR and LF with empty entries removed accepts either line ending and
                // drops blank lines; for example "A\r\n\r\nB" yields two abbreviations, A and B.
                var abbreviations = value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
                this.Abbreviations.Clear();
                foreach (var abbreviation in abbreviations)
                {
                    this.Abbreviations.Add((CodeValue)abbreviation);
                }
                OnPropertyChanged("Abbreviations");
                RaisePropertyChanged("AbbreviationsString");
            }
        }

        public bool HasValue
        {
            get
            {
                // Returns at the first part with content; an empty list and a null URI count as
                // empty.
                if (SeriesName.HasValue) return true;
                if (SeriesRepositoryLocation != null) return true;
                if (Abbreviations.Count > 0) return true;
                if (Description.HasValue) return true;

                return false;
            }
        }

        protected override void WatchProperties()
        {
            // Returns before any subscriptions, including the base ones.
            if (DisableChangeTracking) return;
            WatchProperty(SeriesName, "SeriesName");
            WatchProperty(Description, "Description");
            PropagateChildChanges(Abbreviations, "Abbreviations");
            base.WatchProperties();
        }
    }
}
