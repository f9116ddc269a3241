/*
 * Holds contact details: a country, a name and a nickname, and collections of addresses, phone
 * numbers, links, e-mail addresses and messaging handles. The country setter raises its own change
 * notice, and WatchProperties registers the names and all the collections. Address, Country,
 * Telephone and InstantMessaging are plain property bags that raise no notices of their own.
 */
using System;
using System.ComponentModel;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Organization address and contact info.
    /// </summary>
    public class Location : NotificationObject
    {
        private Country _country;

        public Country Country
        {
            get { return _country; }
            set
            {
                // Equals is null-safe. Country needs its own notice here because WatchProperties
                // does not register it.
                if (Equals(_country, value))
                    return;
                _country = value;
                RaisePropertyChanged("Country");
            }
        }

        /// <summary>
        /// Content visibility tells designer serialization to write the string's contents, since
        /// the property itself has no setter.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public MultilingualString Name { get; } = new MultilingualString();

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public MultilingualString Nickame { get; } = new MultilingualString();

        public ObservableCollection<Address> Addresses { get; } = new ObservableCollection<Address>();

        public ObservableCollection<Telephone> TelephoneNumbers { get; } = new ObservableCollection<Telephone>();

        public ObservableCollection<Uri> Urls { get; } = new ObservableCollection<Uri>();

        public ObservableCollection<string> Emails { get; } = new ObservableCollection<string>();

        public ObservableCollection<InstantMessaging> IMs { get; } = new ObservableCollection<InstantMessaging>();

        public Location()
        {

        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            WatchProperty(Name, "Name");
            WatchProperty(Nickame, "Nickame");

            // All five collections are registered, including Urls and Emails, whose items are
            // plain Uri and string values.
            PropagateChildChanges(Addresses, "Addresses");
            PropagateChildChanges(TelephoneNumbers, "TelephoneNumbers");
            PropagateChildChanges(Urls, "Urls");
            PropagateChildChanges(Emails, "Emails");
            PropagateChildChanges(IMs, "IMs");

            base.WatchProperties();
        }
    }

    /// <summary>
    /// Plain data holder with no change notification of its own.
    /// </summary>
    public class Address
    {
        public string Line { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Postal { get; set; }

        public string Country { get; set; }

        public CodeValue AddressType { get; set; }
    }

    public class Country
    {
        public string CountryName { get; set; }

        public string Iso2LetterCountryCode { get; set; }
    }

    public class Telephone
    {
        public string TelephoneNumber { get; set; }

        public CodeValue Type { get; set; }
    }

    public class InstantMessaging
    {
        public string Address { get; set; }

        public CodeValue Type { get; set; }
    }
}
