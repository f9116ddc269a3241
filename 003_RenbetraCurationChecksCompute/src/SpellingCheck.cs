/*
 * Spell-checks text fields drawn from the request against Hunspell dictionaries stored as embedded
 * assembly resources. The dictionaries are loaded lazily per language and cached on the instance,
 * including languages that have no dictionary. Each field's text is split into tokens, stripped of
 * surrounding quotes and filtered. Each remaining token is then tested against the project
 * dictionary and the language dictionary, with a fallback for dashed compounds. Each unknown word
 * gives one finding per field, carrying up to three suggestion fixes, a free-text replace fix when
 * the field is editable, and two add-to-dictionary fixes.
 */
using System.Collections.Concurrent;
using Renbetra.CurationChecks.Compute;
using Renbetra.Data.CommandContracts.Curation;
using WeCantSpell.Hunspell;

namespace Renbetra.CurationChecks.Compute;

public class SpellingCheck : IEntityCurationCheck
{
    /// <summary>
    /// Apostrophes and dashes are not delimiters, so contractions and hyphenated compounds stay
    /// whole tokens and are handled later by quote normalisation and IsSpelledCorrectly.
    /// </summary>
    private static readonly char[] WordDelimiters =
    {
        ' ', ',', '.', ';', ':', '!', '?', '\r', '\n', '\t',
        '(', ')', '[', ']', '{', '}', '/', '&', '+'
    };
    /// <summary>
    /// Covers the ASCII hyphen plus the en dash and em dash, so "cross–country" splits like
    /// "cross-country".
    /// </summary>
    private static readonly char[] IntraWordDashes = { '-', '–', '—' };
    /// <summary>
    /// Null values are cached too, so a language without a dictionary is not reloaded and its
    /// warning is not repeated on later lookups.
    /// </summary>
    private readonly ConcurrentDictionary<string, WordList?> languageDictionaries = new();

    public int Id => 107;
    public string Name => "Spell check";
    public string Description => "Labels, value labels, and metadata, checked against the language dictionary plus the project dictionary";
    public CurationCheckGroup Group => CurationCheckGroup.TextQuality;
    public CurationCheckSeverity Severity => CurationCheckSeverity.Suggestion;
    public CurationCheckScope Scope => CurationCheckScope.DataFrame;
    public IReadOnlyList<string> TargetShapeUris => new[]
    {
        "http://www.w3.org/ns/dcat#Dataset",
        "http://www.w3.org/ns/dcat#DatasetSeries",
        "https://datadocumentation.org/ns/datadoc#Package",
        "https://datadocumentation.org/ns/datadoc#DataFrame",
        "https://datadocumentation.org/ns/datadoc#DataColumn",
        "https://datadocumentation.org/ns/datadoc#ValueLabels",
        "https://datadocumentation.org/ns/datadoc#ValueLabel"
    };
    public IReadOnlyList<string> DependsOnPropertyUris => Array.Empty<string>();

    public async Task<CurationCheckOutcome> PerformCheckAsync(
        EntityCheckRequest request,
        Action<int, int>? reportProgress,
        CancellationToken cancellationToken)
    {
        var findings = new List<CurationFinding>();
        // The field count is reported as items examined, including fields later skipped because
        // their language has no dictionary.
        var fields = CurationCheckHelpers.EnumerateTextFields(request, includeProjectDescription: false).ToList();

        for (var fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress?.Invoke(fieldIndex, fields.Count);

            var field = fields[fieldIndex];
            // Fields whose language, and its base language, have no dictionary are skipped without
            // a finding.
            var dict = await GetDictionaryForLanguageAsync(field.Language);
            if (dict == null)
            {
                continue;
            }

            var tokens = field.Text.Split(WordDelimiters, StringSplitOptions.RemoveEmptyEntries);
            // Case-insensitive, so "Teh" and "teh" in the same field produce one finding. Only
            // tokens that failed every spelling test reach this set.
            var seenTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string rawToken in tokens)
            {
                // Only leading and trailing quotes are trimmed, so "“don’t”" becomes "don’t" with
                // its inner apostrophe kept.
                var token = rawToken.Trim('\'', '"', '“', '”', '‘', '’');
                if (string.IsNullOrEmpty(token))
                {
                    continue;
                }

                // Tokens with no letter or with any digit are skipped, for example "42", "v2" or
                // "--".
                if (!token.Any(char.IsLetter) || token.Any(char.IsDigit))
                {
                    continue;
                }

                // Skip short initialisms.
                if (token.Length <= 3 && token.All(char.IsUpper))
                {
                    continue;
                }

                // Smart quotes are normalised so that project dictionary entries in either form match.
                var normalizedForDictionary = token.Replace('’', '\'');

                // Both the raw and the straight-apostrophe forms are tried, first against the
                // project dictionary and then against the language dictionary. Any one match
                // accepts the word.
                if (request.ProjectDictionary.Contains(token)
                    || request.ProjectDictionary.Contains(normalizedForDictionary)
                    || IsSpelledCorrectly(dict, token, request.ProjectDictionary)
                    || IsSpelledCorrectly(dict, normalizedForDictionary, request.ProjectDictionary))
                {
                    continue;
                }

                // Report a word once per field, however often it recurs there.
                if (!seenTokens.Add(token))
                {
                    continue;
                }

                var fixes = new List<CurationFix>();
                var primary = true;
                // Suggestions come from the normalised form and at most three are used. The first
                // suggestion that actually changes the text becomes the primary fix.
                foreach (var suggestion in dict.Suggest(normalizedForDictionary).Take(3))
                {
                    var corrected = CurationCheckHelpers.ReplaceWholeWord(field.Text, token, suggestion);
                    // A suggestion is dropped when whole-word replacement leaves the text
                    // unchanged, or when the field has no editable target. In that case primary
                    // stays true for the next suggestion.
                    if (corrected == field.Text || field.Field == null)
                    {
                        continue;
                    }

                    fixes.Add(new ReplaceFieldTextFix
                    {
                        ActionLabel = $"Replace with \"{suggestion}\"",
                        IsPrimary = primary,
                        Field = field.Field,
                        OldText = field.Text,
                        NewText = corrected
                    });
                    primary = false;
                }

                // Manual replacement needs an editable field, while the two dictionary fixes below
                // are offered for every finding.
                if (field.Field != null)
                {
                    fixes.Add(new ReplaceWordFix
                    {
                        ActionLabel = "Replace",
                        RequiresInput = true,
                        InputPrompt = "Corrected spelling...",
                        Field = field.Field,
                        OldText = field.Text,
                        Word = token
                    });
                }

                fixes.Add(new AddToDictionaryFix
                {
                    ActionLabel = $"Add \"{token}\" to dictionary",
                    Word = token
                });
                fixes.Add(new AddToDictionaryFix
                {
                    ActionLabel = "Add for this file only",
                    Word = token,
                    FileScoped = true
                });

                // The id uses the lowercased token, matching the case-insensitive deduplication
                // above. The snippet is built around the first ordinal occurrence of the token in
                // the field text.
                findings.Add(new CurationFinding
                {
                    Id = CurationCheckHelpers.MakeId(Id, field.IdToken, token.ToLowerInvariant()),
                    CheckId = Id,
                    Location = field.Location,
                    Summary = $"\"{token}\" may be misspelled",
                    Body = $"\"{CurationCheckHelpers.BuildSnippet(field.Text, field.Text.IndexOf(token, StringComparison.Ordinal), token.Length)}\"",
                    BodyHighlight = token,
                    NavigationTargets = [field.NavigationTarget],
                    Fixes = fixes
                });
            }
        }

        return new CurationCheckOutcome(findings, fields.Count, "No misspellings in labels, value labels, or metadata.");
    }

    /// <summary>
    /// Accepts a word the dictionary knows as a whole, or a dashed compound whose parts each pass.
    /// A part passes if it has no letter or is known to the project dictionary or the word list.
    /// For example, "well–being" passes when both "well" and "being" are known.
    /// </summary>
    private static bool IsSpelledCorrectly(WordList wordList, string word, IReadOnlySet<string> projectDictionary)
    {
        if (wordList.Check(word))
        {
            return true;
        }

        // Hyphenated or dashed compounds (mid-century, well-being, cross–country) may be spelled
        // word-by-word; each alphabetic part just needs to be known to some dictionary.
        if (word.IndexOfAny(IntraWordDashes) < 0)
        {
            return false;
        }

        return word.Split(IntraWordDashes, StringSplitOptions.RemoveEmptyEntries)
            .All(part => !part.Any(char.IsLetter)
                 || projectDictionary.Contains(part)
                 || wordList.Check(part));
    }

    /// <summary>
    /// A regional code that loads nothing falls back to its base, so "en-US" tries "en". Only the
    /// first hyphen-separated part is kept, so "zh-Hant-TW" falls back to "zh". The result,
    /// possibly null, is cached under both codes, so the next lookup for either returns at once.
    /// The lookup and store are separate steps, so concurrent callers may each load the same
    /// dictionary before one result is stored.
    /// </summary>
    private async Task<WordList?> GetDictionaryForLanguageAsync(string language)
    {
        if (languageDictionaries.TryGetValue(language, out var cached))
        {
            return cached;
        }

        var dictionary = await LoadDictionaryAsync(language);
        if (dictionary == null && language.Contains('-'))
        {
            // Fall back to the base language (e.g. "en" for "en-US") when no dictionary ships
            // for the specific regional variant.
            var neutralLanguage = language.Split('-')[0];
            if (!languageDictionaries.TryGetValue(neutralLanguage, out dictionary))
            {
                dictionary = await LoadDictionaryAsync(neutralLanguage);
                languageDictionaries[neutralLanguage] = dictionary;
            }
        }

        if (dictionary == null)
        {
            Serilog.Log.Warning("Dictionary files not found for language: {Language}", language);
        }

        languageDictionaries[language] = dictionary;
        return dictionary;
    }

    /// <summary>
    /// Resource names are built from the language code, and both the .dic and .aff streams are
    /// required. Any exception is logged and turned into null, so a broken dictionary behaves like
    /// a missing one.
    /// </summary>
    private static async Task<WordList?> LoadDictionaryAsync(string languageCode)
    {
        try
        {
            var assembly = typeof(SpellingCheck).Assembly;
            var dicResourceName = $"Renbetra.CurationChecks.Compute.Dictionaries.{languageCode}.dic";
            var affResourceName = $"Renbetra.CurationChecks.Compute.Dictionaries.{languageCode}.aff";

            await using var dicStream = assembly.GetManifestResourceStream(dicResourceName);
            await using var affStream = assembly.GetManifestResourceStream(affResourceName);

            // A missing resource returns null without logging here. The caller logs the warning
            // once it has tried the fallback as well.
            if (dicStream == null || affStream == null)
            {
                return null;
            }

            return await WordList.CreateFromStreamsAsync(dicStream, affStream);
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Failed to load dictionary for language: {Language}", languageCode);
            return null;
        }
    }
}
