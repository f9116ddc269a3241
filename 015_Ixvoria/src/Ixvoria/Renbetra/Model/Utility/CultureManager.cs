using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Singleton for managing culture settings.
    /// </summary>
    public class CultureManager
    {
        /// <summary>
        /// volatile with double-checked locking, so the instance is created once even when several
        /// threads ask for it first.
        /// </summary>
        private static volatile CultureManager instance = null;
        private static object padlock = new object();

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static CultureManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (padlock)
                    {
                        if (instance == null)
                        {
                            instance = new CultureManager();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CultureManager" /> class.
        /// </summary>
        private CultureManager()
        {
        }

        private ObservableCollection<CultureInfo> culturesField = new ObservableCollection<CultureInfo>();
        /// <summary>
        /// Gets the cultures.
        /// </summary>
        /// <value>
        /// The cultures.
        /// </value>
        public ObservableCollection<CultureInfo> Cultures
        {
            get
            {
                return this.culturesField;
            }
        }

        /// <summary>
        /// Gets the culture string.
        /// </summary>
        /// <returns></returns>
        public string GetCultureString()
        {
            List<string> items = new List<string>();
            foreach (var culture in Cultures)
            {
                items.Add(culture.Name);
            }
            // Names are joined with "::"; for example, en-US and fr give "en-US::fr".
            // LoadFromString reads this back.
            return String.Join("::", items.ToArray());
        }

        /// <summary>
        /// Loads from string.
        /// </summary>
        /// <param name="cultureString">The culture string.</param>
        public void LoadFromString(string cultureString)
        {
            // Clears first, so the string replaces the whole list. cultureString must not be null.
            // Empty entries are skipped, and unknown names are logged and dropped.
            this.Cultures.Clear();
            foreach (var item in cultureString.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries))
            {
                CultureInfo ci = null;
                if (CultureInfoParser.TryParse(item, out ci))
                {
                    this.Cultures.Add(ci);
                }
                else
                {
                    Logger.Instance.Log.Warn("Unknown Culture:" + item);
                }
            }

        }

        /// <summary>
        /// Sets the default culture.
        /// </summary>
        /// <param name="defaultCultureName">Name of the default culture.</param>
        public void SetDefaultCulture(string defaultCultureName)
        {
            CultureInfo ci = null;
            // Nothing changes when the name does not parse. A null name throws from the parser.
            if (CultureInfoParser.TryParse(defaultCultureName, out ci))
            {
                if (!this.Cultures.Contains(ci))
                {
                    this.Cultures.Add(ci);
                }
                // CurrentCulture gets the name as passed, not the parsed culture's Name.
                MultilingualString.CurrentCulture = defaultCultureName;
            }
        }

        /// <summary>
        /// Gets the sort order.
        /// </summary>
        /// <value>
        /// The sort order.
        /// </value>
        public List<string> SortOrder
        {
            get
            {
                List<string> sorter = new List<string>();
                // The current culture comes first, then the others in list order without repeating
                // it. For example, current "fr" with en, fr, de gives fr, en, de.
                sorter.Add(MultilingualString.CurrentCulture);
                foreach (var culture in this.Cultures)
                {
                    var name = string.Intern(culture.Name);
                    if (name == MultilingualString.CurrentCulture)
                    {
                        continue;
                    }
                    sorter.Add(name);
                }
                return sorter;

            }
        }
    }
}
