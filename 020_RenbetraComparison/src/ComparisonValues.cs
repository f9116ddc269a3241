/*
 * Compares an old and a new version of questionnaire model values and appends a FieldChange record
 * to a caller-supplied list for each difference it finds. Text is normalized first, so line-ending
 * and surrounding-whitespace differences are ignored. Equal values are skipped, and the rest are
 * classified by GetKind and recorded through AddFieldChange. Multilingual text and source code are
 * compared per language. Response domains are compared position by position and dispatched on
 * their runtime type to field-specific formatters. Choice lists and scale anchors go through
 * CompareCodeOptions, which records per-option details or, failing that, an ordering change.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Renbetra.Comparison
{
    /// <summary>
    /// The class keeps no state of its own. Every comparer only appends to the results list it is
    /// given and never clears it, so a caller can collect changes from many fields into one list.
    /// </summary>
    public static class ComparisonValues
    {
        public static void CompareMultilingual(string fieldName, MultilingualString oldText, MultilingualString newText, List<FieldChange> results)
        {
            // Compare per language so a new translation shows up as an addition
            // rather than an edit. Languages are only named in the output when
            // more than one language is involved.
            List<string> languages = new List<string>();
            // A null old text adds no languages, so every language in the new text compares
            // against an empty string and comes out as Added.
            if (oldText != null)
            {
                // The language list keeps first-seen order: old-text languages come first, then
                // any languages found only in the new text. That order is the order the changes
                // are appended in.
                foreach (string key in oldText.KeysWithValues)
                {
                    if (!languages.Contains(key))
                    {
                        languages.Add(key);
                    }
                }
            }

            if (newText != null)
            {
                foreach (string key in newText.KeysWithValues)
                {
                    if (!languages.Contains(key))
                    {
                        languages.Add(key);
                    }
                }
            }

            // Example: old has only "en" and new has "en" and "fr", so the count is 2. If "en" is
            // unchanged it is skipped, and "fr" is recorded as Added with Language set to "fr".
            bool showLanguages = languages.Count > 1;
            foreach (string language in languages)
            {
                // A null result from either side normalizes to an empty string, so GetKind treats
                // that language as absent on that side.
                string oldValue = oldText != null ? NormalizeText(oldText.GetPlainTextForLanguage(language)) : string.Empty;
                string newValue = newText != null ? NormalizeText(newText.GetPlainTextForLanguage(language)) : string.Empty;

                // Comparison happens after normalization, so "Yes\r\n" and "Yes" are equal and
                // produce no change.
                if (oldValue == newValue)
                {
                    continue;
                }

                FieldChangeKind kind = GetKind(oldValue, newValue);
                AddFieldChange(results, fieldName, kind, FieldChangeStyle.Text, oldValue, newValue, showLanguages ? language : null);
            }
        }

        /// <summary>
        /// A condition is reported as two parts: its expressions under fieldName and its
        /// description under fieldName plus " description". A null condition on either side passes
        /// nulls, which both callees treat as empty, so a newly added condition shows its parts as
        /// additions.
        /// </summary>
        public static void CompareCondition(string fieldName, Condition oldCondition, Condition newCondition, List<FieldChange> results)
        {
            CompareSourceCodeCollections(fieldName, oldCondition?.SourceCodeExpressions, newCondition?.SourceCodeExpressions, results);
            CompareMultilingual(fieldName + " description", oldCondition?.Description, newCondition?.Description, results);
        }

        public static void CompareSourceCodeCollections(string fieldName, SourceCodeCollection oldCodes, SourceCodeCollection newCodes, List<FieldChange> results)
        {
            // Compare per language - one change per language whose code differs
            Dictionary<string, string> oldCodesByLanguage = GetDisplayCodeByLanguage(oldCodes);
            // Both maps are keyed case-insensitively and already have blank, "goto" and duplicate
            // entries filtered out.
            Dictionary<string, string> newCodesByLanguage = GetDisplayCodeByLanguage(newCodes);

            List<string> languages = new List<string>(oldCodesByLanguage.Keys);
            foreach (string language in newCodesByLanguage.Keys)
            {
                if (!languages.Contains(language))
                {
                    languages.Add(language);
                }
            }

            // Only name the languages in the output when there's more than one to tell apart
            bool showLanguages = languages.Count > 1;
            foreach (string language in languages)
            {
                string oldCode;
                // TryGetValue leaves null when a language exists on only one side. NormalizeText
                // then turns that null into an empty string, so GetKind yields Added or Removed.
                oldCodesByLanguage.TryGetValue(language, out oldCode);
                string newCode;
                newCodesByLanguage.TryGetValue(language, out newCode);
                oldCode = NormalizeText(oldCode);
                newCode = NormalizeText(newCode);

                if (oldCode == newCode)
                {
                    continue;
                }

                FieldChangeKind kind = GetKind(oldCode, newCode);
                AddFieldChange(results, fieldName, kind, FieldChangeStyle.Code, oldCode, newCode, showLanguages ? language : null);
            }
        }

        /// <summary>
        /// Builds a language-to-display-text map for one collection. A null collection yields an
        /// empty map, which makes every language on the other side an addition or a removal.
        /// </summary>
        private static Dictionary<string, string> GetDisplayCodeByLanguage(SourceCodeCollection codes)
        {
            // The keys ignore case, so two entries whose language names differ only in case are
            // treated as the same language.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (codes == null)
            {
                return result;
            }

            foreach (SourceCode sourceCode in codes)
            {
                // Entries with a blank code or blank language are dropped and never reach the
                // comparison.
                if (sourceCode == null || string.IsNullOrWhiteSpace(sourceCode.Code) || string.IsNullOrWhiteSpace(sourceCode.Language))
                {
                    continue;
                }

                // "goto" entries are left out of the comparison.
                if (string.Compare(sourceCode.Language, "goto", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    continue;
                }

                string displayCode = sourceCode.Code;

                // For the Neutral languages compare the human-readable synopsis
                // instead. Fall back to the code if there is no synopsis.
                if (string.Compare(sourceCode.Language, SourceCode.Neutral, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(sourceCode.Language, SourceCode.NeutralAssignment, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // The synopsis is used only when it is non-blank. Otherwise the raw code stays
                    // as the displayed value.
                    string synopsis = sourceCode.GetSynopsis();
                    if (!string.IsNullOrWhiteSpace(synopsis))
                    {
                        displayCode = synopsis;
                    }
                }

                // When a language appears more than once, the first entry wins and later ones are
                // ignored.
                if (!result.ContainsKey(sourceCode.Language))
                {
                    result.Add(sourceCode.Language, displayCode);
                }
            }

            return result;
        }

        /// <summary>
        /// This is the scalar path that most domain comparisons use. Null and empty normalize to
        /// the same string, so a field going from null to "" records nothing.
        /// </summary>
        public static void CompareValue(string fieldName, string oldValue, string newValue, List<FieldChange> results)
        {
            string oldText = NormalizeText(oldValue);
            string newText = NormalizeText(newValue);

            if (oldText == newText)
            {
                return;
            }

            FieldChangeKind kind = GetKind(oldText, newText);
            AddFieldChange(results, fieldName, kind, FieldChangeStyle.Value, oldText, newText);
        }

        /// <summary>
        /// Example: ("", "x") gives Added, ("x", "") gives Removed, and ("x", "y") gives Modified.
        /// ("", "") would also give Modified, but every caller skips equal values before calling.
        /// The check is IsNullOrEmpty, which works for whitespace-only values because callers pass
        /// trimmed text.
        /// </summary>
        public static FieldChangeKind GetKind(string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(oldValue) && !string.IsNullOrEmpty(newValue))
            {
                return FieldChangeKind.Added;
            }
            else if (!string.IsNullOrEmpty(oldValue) && string.IsNullOrEmpty(newValue))
            {
                return FieldChangeKind.Removed;
            }

            return FieldChangeKind.Modified;
        }

        /// <summary>
        /// Returns the new change so a caller can attach details to it, as CompareCodeOptions does
        /// with OptionChanges. The results list must be non-null.
        /// </summary>
        public static FieldChange AddFieldChange(List<FieldChange> results, string fieldName, FieldChangeKind kind,
            FieldChangeStyle style, string oldValue = null, string newValue = null, string language = null)
        {
            FieldChange fieldChange = new FieldChange()
            {
                FieldName = fieldName,
                Kind = kind,
                Style = style,
                OldValue = oldValue,
                NewValue = newValue,
                Language = language
            };
            results.Add(fieldChange);
            return fieldChange;
        }

        /// <summary>
        /// A null text gives an empty string. Otherwise the model's BestPlainText is normalized in
        /// the same way as every other compared value.
        /// </summary>
        public static string GetBestPlainText(MultilingualString text)
        {
            if (text == null)
            {
                return string.Empty;
            }

            return NormalizeText(text.BestPlainText);
        }

        /// <summary>
        /// Only CRLF pairs are converted, then leading and trailing whitespace is trimmed. Example:
        /// "  Yes\r\n" becomes "Yes".
        /// </summary>
        public static string NormalizeText(string text)
        {
            if (text == null)
            {
                return string.Empty;
            }

            return text.Replace("\r\n", "\n").Trim();
        }

        /// <summary>
        /// Compares a code list's value/label options, in option order. Produces an
        /// Options change with its per-option added/removed/reworded details,
        /// or a plain ordering change when the options match but their order differs.
        /// </summary>
        public static void CompareCodeOptions(string fieldName, List<KeyValuePair<string, string>> oldOptions, List<KeyValuePair<string, string>> newOptions, List<FieldChange> results)
        {
            // A null list means the options are unknown, as GetComparableCodes signals, so nothing
            // is recorded at all. An empty list is known and is still compared.
            if (oldOptions == null || newOptions == null)
            {
                return;
            }

            // Both indexes map an option value (the key) to its zero-based index, using default
            // case-sensitive string keys.
            Dictionary<string, int> oldPositions = BuildPositionIndex(oldOptions);
            Dictionary<string, int> newPositions = BuildPositionIndex(newOptions);

            List<OptionChange> details = new List<OptionChange>();

            // The first pass walks the new options. Values absent from the old list become Added,
            // and values present in both become Modified if their normalized labels differ. A move
            // alone records nothing here, and positions are stored 1-based.
            for (int newPosition = 0; newPosition < newOptions.Count; newPosition++)
            {
                KeyValuePair<string, string> newOption = newOptions[newPosition];

                if (!oldPositions.ContainsKey(newOption.Key))
                {
                    details.Add(new OptionChange()
                    {
                        Kind = FieldChangeKind.Added,
                        Value = newOption.Key,
                        NewLabel = newOption.Value,
                        NewPosition = newPosition + 1
                    });
                    continue;
                }

                int oldPosition = oldPositions[newOption.Key];
                // When values are duplicated, the label is compared against the first old
                // occurrence of that value.
                if (NormalizeText(oldOptions[oldPosition].Value) != NormalizeText(newOption.Value))
                {
                    details.Add(new OptionChange()
                    {
                        Kind = FieldChangeKind.Modified,
                        Value = newOption.Key,
                        OldLabel = oldOptions[oldPosition].Value,
                        NewLabel = newOption.Value,
                        OldPosition = oldPosition + 1,
                        NewPosition = newPosition + 1
                    });
                }
            }

            // The second pass walks the old options and records values absent from the new list as
            // Removed.
            for (int oldPosition = 0; oldPosition < oldOptions.Count; oldPosition++)
            {
                KeyValuePair<string, string> oldOption = oldOptions[oldPosition];
                if (!newPositions.ContainsKey(oldOption.Key))
                {
                    details.Add(new OptionChange()
                    {
                        Kind = FieldChangeKind.Removed,
                        Value = oldOption.Key,
                        OldLabel = oldOption.Value,
                        OldPosition = oldPosition + 1
                    });
                }
            }

            // The details are ordered as follows: additions and rewordings in new-list order, then
            // removals in old-list order.
            if (details.Count > 0)
            {
                FieldChangeKind kind = FieldChangeKind.Modified;
                // Example: old is empty and new is [("1","Yes"),("2","No")], giving two Added
                // details under an Added change. Old [("1","Yes")] and new [("1","Yes!")] give one
                // Modified detail under a Modified change.
                if (oldOptions.Count == 0)
                {
                    // Created the list of response options
                    kind = FieldChangeKind.Added;
                }
                else if (newOptions.Count == 0)
                {
                    // Removed/deleted the list of response options
                    kind = FieldChangeKind.Removed;
                }

                // Options-style changes carry no old or new value; the detail lives in
                // OptionChanges.
                FieldChange fieldChange = AddFieldChange(results, fieldName, kind, FieldChangeStyle.Options, null, null);
                fieldChange.OptionChanges.AddRange(details);
                return;
            }

            // Nothing added, removed or reworded - just report a reordering, if there is one
            List<string> oldOrder = oldOptions.Select(x => x.Key).ToList();
            List<string> newOrder = newOptions.Select(x => x.Key).ToList();
            if (!oldOrder.SequenceEqual(newOrder))
            {
                CompareValue(fieldName + " order",
                    string.Join(", ", oldOptions.Select(FormatOption)),
                    string.Join(", ", newOptions.Select(FormatOption)),
                    results);
            }
        }

        /// <summary>
        /// The label is shown when present; otherwise the option value is shown.
        /// </summary>
        private static string FormatOption(KeyValuePair<string, string> option)
        {
            if (string.IsNullOrEmpty(option.Value))
            {
                return option.Key;
            }

            return option.Value;
        }

        /// <summary>
        /// Builds the value-to-index lookup that both passes of CompareCodeOptions use to test
        /// membership and find old labels.
        /// </summary>
        private static Dictionary<string, int> BuildPositionIndex(List<KeyValuePair<string, string>> options)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();

            for (int position = 0; position < options.Count; position++)
            {
                // First occurrence wins for duplicate values
                if (!result.ContainsKey(options[position].Key))
                {
                    result.Add(options[position].Key, position);
                }
            }

            return result;
        }

        /// <summary>
        /// Compares a question's answer domains position by position, and reports
        /// domains added or removed beyond the positions both versions share.
        /// </summary>
        public static void CompareResponseDomainLists(ObservableCollection<ResponseDomain> oldDomains, ObservableCollection<ResponseDomain> newDomains, List<FieldChange> results)
        {
            // A null collection counts as empty, so none of the loops index into it.
            int oldCount = oldDomains != null ? oldDomains.Count : 0;
            int newCount = newDomains != null ? newDomains.Count : 0;
            int shared = Math.Min(oldCount, newCount);

            // Name each domain in the output when a question has more than one;
            // a question with a single domain just has it compared without a prefix.
            bool multipleDomains = Math.Max(oldCount, newCount) > 1;

            for (int position = 0; position < shared; position++)
            {
                CompareResponseDomains(multipleDomains ? $"Answer {position + 1}: " : string.Empty, oldDomains[position], newDomains[position], results);
            }

            for (int position = shared; position < oldCount; position++)
            {
                // Only the type label of a domain beyond the shared positions is recorded, not its
                // contents.
                AddFieldChange(results, "Answer domains", FieldChangeKind.Removed, FieldChangeStyle.Value, GetDomainTypeLabel(oldDomains[position]), null);
            }

            for (int position = shared; position < newCount; position++)
            {
                AddFieldChange(results, "Answer domains", FieldChangeKind.Added, FieldChangeStyle.Value, null, GetDomainTypeLabel(newDomains[position]));
            }
        }

        /// <summary>
        /// If either domain is null, nothing is recorded. When the runtime types differ, only the
        /// type change is recorded and the type-specific details are skipped.
        /// </summary>
        public static void CompareResponseDomains(string prefix, ResponseDomain oldDomain, ResponseDomain newDomain, List<FieldChange> results)
        {
            if (oldDomain == null || newDomain == null)
            {
                return;
            }

            if (oldDomain.GetType() != newDomain.GetType())
            {
                CompareValue(prefix + "Answer type", GetDomainTypeLabel(oldDomain), GetDomainTypeLabel(newDomain), results);
                return;
            }

            if (oldDomain is CodeDomain oldCodeDomain)
            {
                // This cast cannot throw, because the exact runtime types were checked to be equal
                // above.
                CodeDomain newCodeDomain = (CodeDomain)newDomain;
                CompareValue(prefix + "Selection type", GetSelectionTypeLabel(oldCodeDomain), GetSelectionTypeLabel(newCodeDomain), results);
                // GetComparableCodes may return null for an unpopulated list, and
                // CompareCodeOptions then records nothing for the options.
                CompareCodeOptions(prefix + "Response options", GetComparableCodes(oldCodeDomain), GetComparableCodes(newCodeDomain), results);
            }

            if (oldDomain is NumericDomain oldNumeric)
            {
                NumericDomain newNumeric = (NumericDomain)newDomain;
                // Range is compared as one formatted string, so a change in either bound shows as
                // a single Modified range.
                CompareValue(prefix + "Range", FormatRange(oldNumeric.Low, oldNumeric.High), FormatRange(newNumeric.Low, newNumeric.High), results);
                CompareValue(prefix + "Number type", oldNumeric.NumericType?.Value, newNumeric.NumericType?.Value, results);
                CompareValue(prefix + "Decimal places", oldNumeric.DecimalPositions?.ToString(), newNumeric.DecimalPositions?.ToString(), results);
            }

            if (oldDomain is TextDomain oldText)
            {
                TextDomain newText = (TextDomain)newDomain;
                CompareValue(prefix + "Length limits", FormatLengthLimits(oldText), FormatLengthLimits(newText), results);
                CompareValue(prefix + "Pattern", oldText.Regex, newText.Regex, results);
            }

            if (oldDomain is DateTimeDomain oldDateTime)
            {
                DateTimeDomain newDateTime = (DateTimeDomain)newDomain;
                CompareValue(prefix + "Date type", oldDateTime.DateTimeType?.Value, newDateTime.DateTimeType?.Value, results);
                CompareValue(prefix + "Date format", oldDateTime.DateFormat, newDateTime.DateFormat, results);
            }

            if (oldDomain is ScaleDomain oldScale)
            {
                ScaleDomain newScale = (ScaleDomain)newDomain;
                CompareValue(prefix + "Scale range", FormatRange(oldScale.Low, oldScale.High), FormatRange(newScale.Low, newScale.High), results);
                CompareValue(prefix + "Scale increments", FormatScaleIncrements(oldScale), FormatScaleIncrements(newScale), results);
                CompareValue(prefix + "Scale layout", oldScale.DisplayLayout?.Value, newScale.DisplayLayout?.Value, results);
                // Scale anchors are reshaped into value/label pairs so they can reuse the option
                // comparison, including its ordering check.
                CompareCodeOptions(prefix + "Scale labels", GetAnchorsAsOptions(oldScale), GetAnchorsAsOptions(newScale), results);
            }

            if (oldDomain is ResponseText oldResponseText)
            {
                ResponseText newResponseText = (ResponseText)newDomain;
                CompareMultilingual(prefix + "Display text", oldResponseText.Text, newResponseText.Text, results);
            }

            // Domain types without a block above, such as Category or Ranking, only get this
            // comparison. Missing values are joined in order, so a reordering alone shows as
            // Modified.
            CompareValue(prefix + "Missing values", string.Join(" ", oldDomain.MissingValues), string.Join(" ", newDomain.MissingValues), results);
        }

        /// <summary>
        /// A choice list's options as (value, label) pairs, in option order, for comparison.
        /// Returns null when the domain's code list or classification isn't populated,
        /// so no option comparison is made from options that aren't known.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetComparableCodes(CodeDomain domain)
        {
            // A null domain yields a known empty list. This differs from an unpopulated code list
            // or classification, which yields null and suppresses the option comparison.
            if (domain == null)
            {
                return new List<KeyValuePair<string, string>>();
            }

            if (domain.Codes != null && !domain.Codes.IsPopulated)
            {
                return null;
            }

            if (domain.Classification != null && !domain.Classification.IsPopulated)
            {
                return null;
            }

            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            foreach (Code code in domain.GetLabelsAsCodes())
            {
                string label = code.Category != null ? GetBestPlainText(code.Category.Label) : string.Empty;
                // A null code value becomes an empty key, and a missing category becomes an empty
                // label.
                result.Add(new KeyValuePair<string, string>(code.Value ?? string.Empty, label));
            }

            return result;
        }

        private static List<KeyValuePair<string, string>> GetAnchorsAsOptions(ScaleDomain domain)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();

            foreach (Anchor anchor in domain.Anchors)
            {
                // An anchor without a value gets an empty key. Several such anchors share that key
                // in the position index, where the first one wins.
                string value = anchor.Value.HasValue ? anchor.Value.Value.ToString() : string.Empty;
                string label = anchor.Category != null ? GetBestPlainText(anchor.Category.Label) : string.Empty;
                result.Add(new KeyValuePair<string, string>(value, label));
            }

            return result;
        }

        /// <summary>
        /// Example: SelectUpToN with SelectUpTo 3 gives "Select up to 3", so a change of the limit
        /// alone shows as a Modified selection type. Unlisted enum members fall back to their enum
        /// name.
        /// </summary>
        private static string GetSelectionTypeLabel(CodeDomain domain)
        {
            switch (domain.MultipleChoiceType)
            {
                case MultipleChoiceType.SelectOne:
                    return "Select one";
                case MultipleChoiceType.SelectAllThatApply:
                    return "Select all that apply";
                case MultipleChoiceType.SelectUpToN:
                    if (domain.SelectUpTo != null)
                    {
                        return $"Select up to {domain.SelectUpTo.Value}";
                    }

                    return "Select up to N";
                default:
                    return domain.MultipleChoiceType.ToString();
            }
        }

        /// <summary>
        /// Gives the user-facing name shown when a domain's type changes or a whole domain is added
        /// or removed. An unlisted type falls back to its class name, and a null domain gives an
        /// empty string.
        /// </summary>
        public static string GetDomainTypeLabel(ResponseDomain domain)
        {
            if (domain is CodeDomain)
            {
                return "Choice list";
            }
            else if (domain is NumericDomain)
            {
                return "Numeric";
            }
            else if (domain is TextDomain)
            {
                return "Text";
            }
            else if (domain is DateTimeDomain)
            {
                return "Date/Time";
            }
            else if (domain is ScaleDomain)
            {
                return "Scale";
            }
            else if (domain is ResponseText)
            {
                return "Display text";
            }
            else if (domain is CategoryDomain)
            {
                return "Category";
            }
            else if (domain is NominalDomain)
            {
                return "Checkbox";
            }
            else if (domain is RankingDomain)
            {
                return "Ranking";
            }
            else if (domain is DistributionDomain)
            {
                return "Distribution";
            }

            return domain?.GetType().Name ?? string.Empty;
        }

        /// <summary>
        /// Example: (1, 10) gives "1 to 10", (5, null) gives "at least 5", and (null, 20) gives "at
        /// most 20". Both bounds null gives an empty string, so a newly set range is recorded as
        /// Added.
        /// </summary>
        private static string FormatRange(decimal? low, decimal? high)
        {
            if (low == null && high == null)
            {
                return string.Empty;
            }
            else if (low != null && high != null)
            {
                return $"{low.Value} to {high.Value}";
            }
            else if (low != null)
            {
                return $"at least {low.Value}";
            }

            return $"at most {high.Value}";
        }

        /// <summary>
        /// Follows the same pattern as FormatRange but counts characters. Example: a MaxLength of
        /// 50 alone gives "up to 50 characters".
        /// </summary>
        private static string FormatLengthLimits(TextDomain domain)
        {
            if (domain.MinLength == null && domain.MaxLength == null)
            {
                return string.Empty;
            }
            else if (domain.MinLength != null && domain.MaxLength != null)
            {
                return $"{domain.MinLength.Value} to {domain.MaxLength.Value} characters";
            }
            else if (domain.MinLength != null)
            {
                return $"at least {domain.MinLength.Value} characters";
            }

            return $"up to {domain.MaxLength.Value} characters";
        }

        /// <summary>
        /// Example: MarkedIncrement 2 with no ValueIncrement gives "marks every 2, values every -".
        /// Both missing gives an empty string.
        /// </summary>
        private static string FormatScaleIncrements(ScaleDomain domain)
        {
            if (domain.MarkedIncrement == null && domain.ValueIncrement == null)
            {
                return string.Empty;
            }

            string marked = domain.MarkedIncrement != null ? domain.MarkedIncrement.Value.ToString() : "-";
            string value = domain.ValueIncrement != null ? domain.ValueIncrement.Value.ToString() : "-";
            return $"marks every {marked}, values every {value}";
        }
    }
}
