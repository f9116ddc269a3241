using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Text in several languages, optionally for several audiences. The indexer, Keys, Values and
    /// enumeration work on the default audience; the audience methods reach the others. Views of
    /// the texts are marked NoDiff, so difference detection compares the languages alone.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MultilingualString : INotifyPropertyChanged, IEnumerable<KeyValuePair<string, string>>
    {
        /// <summary>
        /// The audience that the indexer and the culture members read and write.
        /// </summary>
        public const string DefaultAudience = "";

        private static readonly AsyncLocal<string> asyncLocalCurrentCulture = new AsyncLocal<string>();

        private static string currentCulture = "en";

        public MultilingualString()
        {
            AudienceStrings = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Creates a string holding <paramref name="value"/> in the current culture.
        /// </summary>
        public MultilingualString(string value) : this(value, CurrentCulture)
        {
        }

        public MultilingualString(string value, string lang) : this()
        {
            this[lang] = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The culture that Current reads and writes, and the one Best prefers after
        /// AsyncLocalCurrentCulture.
        /// </summary>
        public static string CurrentCulture
        {
            get { return currentCulture; }
            set { currentCulture = value; }
        }

        /// <summary>
        /// A culture that takes precedence over CurrentCulture in Best, for the current async flow
        /// only, so concurrent exports in different languages do not disturb each other.
        /// </summary>
        public static string AsyncLocalCurrentCulture
        {
            get { return asyncLocalCurrentCulture.Value; }
            set { asyncLocalCurrentCulture.Value = value; }
        }

        /// <summary>
        /// Texts by audience, then by language.
        /// </summary>
        [NoDiff]
        [JsonProperty]
        public Dictionary<string, Dictionary<string, string>> AudienceStrings { get; private set; }

        /// <summary>
        /// Whether the values may hold XHTML formatting.
        /// </summary>
        [NoDiff]
        [JsonProperty]
        public bool SupportsFormatting { get; set; }

        /// <summary>
        /// Gets or sets the text of a language in the default audience. A language without text
        /// reads as an empty string.
        /// </summary>
        public string this[string lang]
        {
            get { return GetString(lang, DefaultAudience, false) ?? string.Empty; }
            set { SetString(lang, DefaultAudience, value); }
        }

        /// <summary>
        /// The text in the current culture.
        /// </summary>
        [NoDiff]
        public string Current
        {
            get { return this[CurrentCulture]; }
            set { this[CurrentCulture] = value; }
        }

        /// <summary>
        /// The culture whose text Best returns: the async-local culture, then the current culture,
        /// then the first language with text; the current culture when no language has text.
        /// </summary>
        [NoDiff]
        public string BestCulture
        {
            get
            {
                string async = AsyncLocalCurrentCulture;
                if (async != null && HasText(async))
                {
                    return async;
                }
                if (HasText(CurrentCulture))
                {
                    return CurrentCulture;
                }
                string first = KeysWithValues.FirstOrDefault();
                return first ?? CurrentCulture;
            }
        }

        /// <summary>
        /// The text in the best culture, or an empty string when there is none.
        /// </summary>
        [NoDiff]
        public string Best
        {
            get { return this[BestCulture]; }
        }

        [NoDiff]
        public string BestPlainText
        {
            get { return GetPlainTextForLanguage(BestCulture) ?? string.Empty; }
        }

        [NoDiff]
        public string CurrentPlainText
        {
            get { return GetPlainTextForLanguage(CurrentCulture) ?? string.Empty; }
        }

        /// <summary>
        /// True when any language of any audience has text.
        /// </summary>
        public bool HasValue
        {
            get { return AudienceStrings.Values.Any(x => x.Values.Any(v => !string.IsNullOrEmpty(v))); }
        }

        [NoDiff]
        public bool IsEmpty
        {
            get { return !HasValue; }
        }

        public int Count
        {
            get { return Default(false)?.Count ?? 0; }
        }

        [NoDiff]
        public ICollection<string> Keys
        {
            get { return Default(false)?.Keys.ToList() ?? new List<string>(); }
        }

        [NoDiff]
        public ICollection<string> Values
        {
            get { return Default(false)?.Values.ToList() ?? new List<string>(); }
        }

        /// <summary>
        /// The languages of the default audience that have text.
        /// </summary>
        [NoDiff]
        public List<string> KeysWithValues
        {
            get
            {
                var texts = Default(false);
                if (texts == null)
                {
                    return new List<string>();
                }
                return texts.Where(x => !string.IsNullOrEmpty(x.Value)).Select(x => x.Key).ToList();
            }
        }

        /// <summary>
        /// The languages that have text in at least one audience, in first-seen order.
        /// </summary>
        [NoDiff]
        public List<string> KeysWithValuesInAnyAudience
        {
            get
            {
                return AudienceStrings.Values
                    .SelectMany(x => x.Where(v => !string.IsNullOrEmpty(v.Value)).Select(v => v.Key))
                    .Distinct()
                    .ToList();
            }
        }

        /// <summary>
        /// True when an audience other than the default one has text.
        /// </summary>
        [NoDiff]
        public bool HasMultipleAudiences
        {
            get
            {
                return AudienceStrings.Any(x => x.Key != DefaultAudience && x.Value.Values.Any(v => !string.IsNullOrEmpty(v)));
            }
        }

        /// <summary>
        /// The audiences that have text.
        /// </summary>
        public string[] GetAudiences()
        {
            return AudienceStrings.Where(x => x.Value.Values.Any(v => !string.IsNullOrEmpty(v))).Select(x => x.Key).ToArray();
        }

        public bool ContainsKey(string lang)
        {
            return lang != null && (Default(false)?.ContainsKey(lang) ?? false);
        }

        /// <summary>
        /// Gets the text of a language in the default audience; false when it has none.
        /// </summary>
        public bool TryGetValue(string lang, out string value)
        {
            value = GetString(lang);
            return value != null;
        }

        public void Add(string lang, string value)
        {
            this[lang] = value;
        }

        public void Clear()
        {
            if (AudienceStrings.Count == 0)
            {
                return;
            }
            AudienceStrings.Clear();
            RaiseChanged();
        }

        /// <summary>
        /// Replaces the texts of this string with copies of those of <paramref name="other"/>; a
        /// null source empties it.
        /// </summary>
        public void Copy(MultilingualString other)
        {
            if (ReferenceEquals(other, this))
            {
                return;
            }
            AudienceStrings.Clear();
            if (other != null)
            {
                foreach (var audience in other.AudienceStrings)
                {
                    AudienceStrings[audience.Key] = new Dictionary<string, string>(audience.Value);
                }
            }
            RaiseChanged();
        }

        /// <summary>
        /// Adds the texts of <paramref name="other"/>. A language already present is overwritten,
        /// or, when <paramref name="append"/> is true, gets the new text after its own, separated
        /// by a space.
        /// </summary>
        public void Merge(MultilingualString other, bool append = false)
        {
            if (other == null)
            {
                return;
            }
            foreach (var audience in other.AudienceStrings)
            {
                foreach (var text in audience.Value)
                {
                    string existing = GetString(text.Key, audience.Key, false);
                    string value = append && !string.IsNullOrEmpty(existing) && !string.IsNullOrEmpty(text.Value)
                        ? existing + " " + text.Value
                        : text.Value;
                    SetString(text.Key, audience.Key, value);
                }
            }
        }

        /// <summary>
        /// Gets the text of a language in the default audience, or null when it has none.
        /// </summary>
        public string GetString(string lang)
        {
            return GetString(lang, DefaultAudience, false);
        }

        /// <summary>
        /// Gets the text of a language for an audience (null means the default audience). With
        /// <paramref name="useDefaultAudience"/>, an audience without text for the language falls
        /// back to the default audience's text. Returns null when there is no text.
        /// </summary>
        public string GetString(string lang, string audience, bool useDefaultAudience)
        {
            if (lang == null)
            {
                return null;
            }
            string value = null;
            if (AudienceStrings.TryGetValue(audience ?? DefaultAudience, out var texts))
            {
                texts.TryGetValue(lang, out value);
            }
            if (string.IsNullOrEmpty(value) && useDefaultAudience && (audience ?? DefaultAudience) != DefaultAudience)
            {
                return GetString(lang, DefaultAudience, false);
            }
            return value;
        }

        public void SetString(string lang, string value)
        {
            SetString(lang, DefaultAudience, value);
        }

        /// <summary>
        /// Sets the text of a language for an audience (null means the default audience).
        /// </summary>
        public void SetString(string lang, string audience, string value)
        {
            if (lang == null)
            {
                throw new ArgumentNullException(nameof(lang));
            }
            value = value ?? string.Empty;
            audience = audience ?? DefaultAudience;
            if (!AudienceStrings.TryGetValue(audience, out var texts))
            {
                texts = new Dictionary<string, string>();
                AudienceStrings[audience] = texts;
            }
            else if (texts.TryGetValue(lang, out var old) && old == value)
            {
                return;
            }
            texts[lang] = value;
            RaiseChanged();
        }

        /// <summary>
        /// The text of a language with any XHTML markup removed, or null when the language has
        /// no text.
        /// </summary>
        public string GetPlainTextForLanguage(string lang)
        {
            string value = GetString(lang);
            if (value == null || value.IndexOf('<') < 0)
            {
                return value;
            }
            try
            {
                return XElement.Parse("<root>" + value + "</root>", LoadOptions.PreserveWhitespace).Value;
            }
            catch (XmlException)
            {
                return value;
            }
        }

        /// <summary>
        /// Writes the texts as a MultilingualString XML element, the form DDI 3.1 notes carry.
        /// </summary>
        public string ToString31Serialization()
        {
            return ToXElement31Serialization().ToString(SaveOptions.DisableFormatting);
        }

        public XElement ToXElement31Serialization()
        {
            var root = new XElement("MultilingualString");
            foreach (var audience in AudienceStrings)
            {
                foreach (var text in audience.Value)
                {
                    var element = new XElement("String", new XAttribute(XNamespace.Xml + "lang", text.Key), text.Value);
                    if (audience.Key != DefaultAudience)
                    {
                        element.Add(new XAttribute("audience", audience.Key));
                    }
                    root.Add(element);
                }
            }
            return root;
        }

        /// <summary>
        /// Reads texts written by ToString31Serialization into this string; text that is not such
        /// an element changes nothing.
        /// </summary>
        public void FromString31Serialization(string serialized)
        {
            if (string.IsNullOrWhiteSpace(serialized))
            {
                return;
            }
            XElement root;
            try
            {
                root = XElement.Parse(serialized);
            }
            catch (XmlException)
            {
                Logger.Instance.Log.Warn("Not a serialized MultilingualString: " + serialized);
                return;
            }
            foreach (var element in root.Elements("String"))
            {
                string lang = (string)element.Attribute(XNamespace.Xml + "lang");
                if (lang != null)
                {
                    SetString(lang, (string)element.Attribute("audience"), element.Value);
                }
            }
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            var texts = Default(false);
            return (texts ?? new Dictionary<string, string>()).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Two strings are equal when every audience holds the same texts; languages without text
        /// are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as MultilingualString;
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            var mine = Filled();
            var theirs = other.Filled();
            return mine.Count == theirs.Count && mine.All(x => theirs.TryGetValue(x.Key, out var v) && v == x.Value);
        }

        public override int GetHashCode()
        {
            int hash = 0;
            foreach (var text in Filled())
            {
                hash ^= text.Key.GetHashCode() ^ text.Value.GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// Returns the best text.
        /// </summary>
        public override string ToString()
        {
            return Best;
        }

        private bool HasText(string lang)
        {
            return !string.IsNullOrEmpty(GetString(lang));
        }

        private Dictionary<string, string> Default(bool create)
        {
            if (!AudienceStrings.TryGetValue(DefaultAudience, out var texts) && create)
            {
                texts = new Dictionary<string, string>();
                AudienceStrings[DefaultAudience] = texts;
            }
            return texts;
        }

        private Dictionary<(string, string), string> Filled()
        {
            var result = new Dictionary<(string, string), string>();
            foreach (var audience in AudienceStrings)
            {
                foreach (var text in audience.Value.Where(x => !string.IsNullOrEmpty(x.Value)))
                {
                    result[(audience.Key, text.Key)] = text.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Tells listeners that the texts changed.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void RaiseChanged()
        {
            OnPropertyChanged("Item[]");
        }
    }
}
