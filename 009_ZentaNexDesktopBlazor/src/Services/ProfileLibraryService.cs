/*
 * Keeps a library of custom metadata profiles, one JSON file each in a directory, beside read-only
 * built-in profiles loaded from embedded resources. The constructor loads the built-ins first and
 * then reads the saved files into an in-memory index keyed by current slug; later reads come from
 * that index. A renamed profile remembers its earlier slugs, so lookups by an old slug still find
 * it and those slugs stay reserved. The index is guarded by one lock. Every creating, importing,
 * duplicating, deleting or saving call first checks that the license allows customization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.ProfileEditing;
using ZentaNex.Blazor.Services;

namespace ZentaNex.DesktopBlazor.Services
{
    /// <summary>The local library of editable metadata profiles.</summary>
    /// <remarks>
    /// Profiles are plain application data, so they live in ApplicationData — never
    /// next to user data. Each profile is one file named after its lowercased slug,
    /// with a <c>.json</c> extension. The slug is validated by the domain's
    /// <see cref="ProfileSlugs"/>.
    /// </remarks>
    public sealed class ProfileLibraryService : IMetadataProfileStore
    {
        /// <summary>
        /// One indexed custom profile: the profile as stored, the slugs it had before renames, and
        /// the file it was loaded from or written to.
        /// </summary>
        private sealed record Entry(DcTap Profile, List<string> PreviousSlugs, string Path);

        const int FormatVersion = 1;
        /// <summary>
        /// Shared by reading and writing: output is indented, read-only properties are skipped and
        /// null properties are left out on write.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            IgnoreReadOnlyProperties = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private readonly string directory;
        private readonly IReadOnlyList<DcTap> builtIn;
        private readonly IDatasetsLicenseContext? license;
        /// <summary>
        /// Guards entries; the public members that read or change the index take this lock.
        /// </summary>
        private readonly object gate = new();

        // Keyed by the current slug, compared case-insensitively, so lookup by
        // the current slug is a direct hit rather than a scan.
        private readonly Dictionary<string, Entry> entries = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stores profiles in a fixed subfolder of the per-user application data folder.
        /// </summary>
        public ProfileLibraryService(IDatasetsLicenseContext license)
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Renbetra", "Datasets", "profiles"), license)
        {
        }

        /// <summary>
        /// A null license allows every customization, as CanCustomize shows. The built-ins must be
        /// loaded before LoadSaved, which skips files whose slug matches a built-in.
        /// </summary>
        public ProfileLibraryService(string directory, IDatasetsLicenseContext? license = null)
        {
            this.directory = directory;
            this.license = license;
            var builtInContext = new MetadataContext();
            builtInContext.LoadEmbedded();
            builtIn = builtInContext.Profiles;
            LoadSaved();
        }

        /// <summary>
        /// Whether the current license lets the user create, import, save, delete
        /// and duplicate profiles. Built-in profiles are always readable.
        /// </summary>
        public bool CanCustomize => license?.Current is not { } current
            || DatasetsEditionFeatures.CanCustomizeProfilesAndVocabularies(current.Edition);

        /// <summary>
        /// Returns the embedded list itself, not clones.
        /// </summary>
        public IReadOnlyList<DcTap> BuiltIn => builtIn;

        /// <summary>
        /// Returns a snapshot of clones taken under the lock and ordered by display label, ignoring
        /// case in the current culture, so callers cannot change the stored profiles.
        /// </summary>
        public IReadOnlyList<DcTap> Custom
        {
            get
            {
                lock (gate)
                {
                    return [.. entries.Values
                        .Select(entry => entry.Profile.Clone())
                        .OrderBy(profile => FileSettingsDisplay.ProfileLabel(profile),
                            StringComparer.CurrentCultureIgnoreCase)];
                }
            }
        }

        public bool IsBuiltIn(string slug) =>
            slug is not null && builtIn.Any(profile => string.Equals(
                profile.Slug, slug, StringComparison.OrdinalIgnoreCase));

        /// <summary>Returns the current slug of a custom profile, even when it was renamed.</summary>
        public string? ResolveCustomSlug(string slug)
        {
            // Blank input returns null without a lookup; otherwise an earlier slug of a renamed
            // profile maps to its current slug.
            if (string.IsNullOrWhiteSpace(slug)) return null;
            lock (gate) return FindEntry(slug)?.Profile.Slug;
        }

        public DcTap? GetCustom(string slug)
        {
            lock (gate) return FindEntry(slug)?.Profile.Clone();
        }

        /// <summary>Creates an empty profile in each of the file's languages.</summary>
        public DcTap Create(IReadOnlyList<string> languages)
        {
            ArgumentNullException.ThrowIfNull(languages);
            EnsureCanCustomize();
            // The languages are resolved against an empty profile, and the first resolved language
            // becomes the key of the default label.
            var cleanedLanguages = ProfileLanguages.Resolve(new DcTap(), languages);
            lock (gate)
            {
                // The slug is made unique against built-in slugs and the current and earlier
                // custom slugs, so it is NewProfile or a variant when that is taken.
                var profile = new DcTap
                {
                    Slug = ProfileSlugs.Unique("NewProfile", TakenSlugs()),
                    Label = new Dictionary<string, string> { [cleanedLanguages[0]] = "New profile" },
                    Languages = cleanedLanguages,
                };
                Write(profile, []);
                return profile.Clone();
            }
        }

        /// <summary>Imports a profile from a DC TAP CSV file.</summary>
        public DcTap Import(string csvPath)
        {
            EnsureCanCustomize();
            // The CSV is parsed before the lock is taken, so reading the file does not hold up
            // other callers.
            var profile = DcTap.LoadDcTapProfile(csvPath);
            var name = Path.GetFileNameWithoutExtension(csvPath);
            lock (gate)
            {
                // The CSV format carries no slug, so the file name is
                // normalized into one.
                profile.Slug = ProfileSlugs.FromName(name, TakenSlugs());
                // An English label comes from the file name only when the CSV gave none; importing
                // people.csv with no en label yields the label people.
                if (!profile.Label.ContainsKey("en"))
                    profile.Label["en"] = name;
                Write(profile, []);
                return profile.Clone();
            }
        }

        public DcTap Duplicate(DcTap source)
        {
            ArgumentNullException.ThrowIfNull(source);
            EnsureCanCustomize();
            var copy = source.Clone();
            lock (gate)
            {
                // The base slug is the source slug plus Copy, normalized with no taken list, then
                // made unique against every taken slug.
                copy.Slug = ProfileSlugs.Unique(
                    ProfileSlugs.FromName(source.Slug + "Copy", []), TakenSlugs());
                // Iterates over a copy of the labels because the loop writes into copy.Label; each
                // language gets the suffix, so Survey becomes Survey (Copy).
                foreach (var (language, label) in new Dictionary<string, string>(copy.Label))
                    copy.Label[language] = label + " (Copy)";
                // A source with no labels still gets an English one, built from its slug or from
                // Profile when the slug is null.
                if (copy.Label.Count == 0)
                    copy.Label["en"] = (source.Slug ?? "Profile") + " (Copy)";
                Write(copy, []);
                return copy.Clone();
            }
        }

        public bool Delete(string slug)
        {
            EnsureCanCustomize();
            lock (gate)
            {
                // Matching by current or earlier slug lets an old name delete the renamed profile.
                if (FindEntry(slug) is not { } entry) return false;
                // Removes the current-slug key, which may differ from the argument.
                entries.Remove(entry.Profile.Slug);
                if (File.Exists(entry.Path)) File.Delete(entry.Path);
                return true;
            }
        }

        public Task<DcTap?> FindAsync(string slug, CancellationToken cancellationToken)
        {
            var profile = builtIn.FirstOrDefault(profile =>
                string.Equals(profile.Slug, slug, StringComparison.OrdinalIgnoreCase)) ?? GetCustom(slug);
            return Task.FromResult(profile);
        }

        /// <param name="originalSlug">
        /// The custom profile's slug when this implementation last saved it, or
        /// <see langword="null"/> when the editor had just created it.
        /// </param>
        public Task<MetadataProfileSaveResult> SaveAsync(string? originalSlug, DcTap profile, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(profile);
            EnsureCanCustomize();
            if (!ProfileSlugs.IsValid(profile.Slug))
                throw new ArgumentException("A profile slug can contain only letters and digits.", nameof(profile));
            var slug = profile.Slug;
            lock (gate)
            {
                // self is the edited entry, found by the slug it was saved under or by an earlier
                // one; null means a newly created profile.
                var self = originalSlug is null ? null : FindEntry(originalSlug);
                // An originalSlug with no custom entry is an error: it names a built-in, or the
                // profile was deleted or renamed since.
                if (originalSlug is not null && self is null)
                    throw new InvalidOperationException(IsBuiltIn(originalSlug)
                        ? "Built-in profiles cannot be changed. Duplicate the profile to customize it."
                        : $"The profile {originalSlug} is no longer in the Library.");
                // Refuses a slug held by a built-in or by another custom profile, current or
                // earlier, before writing anything. Reusing its own current or earlier slug is
                // allowed, because the holder is self.
                if (IsBuiltIn(slug) || IsTakenByAnother(slug, self))
                    return Task.FromResult(MetadataProfileSaveResult.SlugTaken);

                // Builds the history for the new file: the old list, plus the current slug when
                // renaming, minus the new slug, without case-insensitive duplicates. With history
                // [A], current B and new slug A, the result is [B].
                var previousSlugs = new List<string>();
                if (self is not null)
                {
                    previousSlugs.AddRange(self.PreviousSlugs);
                    var current = self.Profile.Slug;
                    // A change only of case counts here, so the old spelling is added and then
                    // removed again by the case-insensitive RemoveAll.
                    if (!string.Equals(current, slug, StringComparison.Ordinal))
                        previousSlugs.Add(current);
                    previousSlugs.RemoveAll(previous =>
                        string.Equals(previous, slug, StringComparison.OrdinalIgnoreCase));
                    previousSlugs = [.. previousSlugs.Distinct(StringComparer.OrdinalIgnoreCase)];
                }
                // The new file is written before the old entry or file is removed, so a failed
                // write leaves the previous version in place.
                var saved = Write(profile.Clone(), previousSlugs);
                if (self is not null)
                {
                    // After a real rename Write added a new key, so the old one is dropped; a
                    // case-only change shares the key, because the dictionary ignores case.
                    if (!string.Equals(self.Profile.Slug, slug, StringComparison.OrdinalIgnoreCase))
                        entries.Remove(self.Profile.Slug);
                    // File names are lowercased slugs, so a case-only rename writes to the same
                    // path and nothing is deleted.
                    if (!string.Equals(self.Path, saved.Path, StringComparison.Ordinal)
                        && File.Exists(self.Path))
                        File.Delete(self.Path);
                }
            }
            return Task.FromResult(MetadataProfileSaveResult.Saved);
        }

        /// <summary>
        /// Expected file-access and validation failures show their own message plus a note that the
        /// draft is kept; other exceptions get the caller's fallback text.
        /// </summary>
        public string DescribeError(Exception exception, string fallback) => exception
            is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException
            ? exception.Message + " Your draft is preserved."
            : fallback;

        private void EnsureCanCustomize()
        {
            if (!CanCustomize)
                throw new InvalidOperationException("Custom profiles need the Enterprise edition.");
        }

        /// <summary>
        /// Takes no lock itself; each caller already holds gate.
        /// </summary>
        private Entry Write(DcTap profile, List<string> previousSlugs)
        {
            // Creates the folder on first write, since loading never does.
            Directory.CreateDirectory(directory);

            // One file per profile, named after its lowercased slug, written
            // to a temp file and renamed so a crash cannot leave a half-written
            // profile behind — the old one would otherwise have been lost. The
            // slug is file-safe, so the name needs no further cleaning.
            var path = Path.Combine(directory, profile.Slug.ToLowerInvariant() + ".json");
            var temp = path + ".tmp";
            var stored = new StoredProfile
            {
                Version = FormatVersion,
                PreviousSlugs = previousSlugs,
                Profile = profile,
            };
            File.WriteAllText(temp, JsonSerializer.Serialize(stored, JsonOptions));
            File.Move(temp, path, overwrite: true);

            var entry = new Entry(profile, previousSlugs, path);
            // Replaces any entry under the same slug, ignoring case.
            entries[profile.Slug] = entry;
            return entry;
        }

        private Entry? FindEntry(string slug)
        {
            // A current slug hits directly; otherwise the earlier slugs are scanned and the first
            // entry that lists the slug wins.
            if (entries.TryGetValue(slug, out var exact)) return exact;
            return entries.Values.FirstOrDefault(candidate =>
                candidate.PreviousSlugs.Contains(slug, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>True when <paramref name="slug"/> belongs to a profile other than <paramref name="self"/>.</summary>
        private bool IsTakenByAnother(string slug, Entry? self)
        {
            var holder = FindEntry(slug);
            // Compared by reference, so the profile holding its own slug does not count as taken.
            return holder is not null && !ReferenceEquals(holder, self);
        }

        /// <summary>
        /// Collected into a list so later changes to entries do not alter the result; a null
        /// built-in slug adds an empty string.
        /// </summary>
        private IEnumerable<string> TakenSlugs() =>
            builtIn.Select(profile => profile.Slug ?? "")
                .Concat(entries.Keys)
                .Concat(entries.Values.SelectMany(entry => entry.PreviousSlugs))
                .ToList();

        private void LoadSaved()
        {
            if (!Directory.Exists(directory)) return;
            // Files are read in ordinal name order, so when two files claim one slug, the one
            // whose name sorts first wins.
            foreach (var file in Directory.EnumerateFiles(directory, "*.json").Order(StringComparer.Ordinal))
            {
                try
                {
                    var stored = JsonSerializer.Deserialize<StoredProfile>(File.ReadAllText(file), JsonOptions);
                    var profile = stored?.Profile;
                    if (profile is null || !ProfileSlugs.IsValid(profile.Slug))
                    {
                        Serilog.Log.Warning("Skipping the library profile {Path}: it has no valid slug", file);
                        continue;
                    }
                    // A file the user placed here by hand must not shadow a
                    // built-in profile or another saved one.
                    if (IsBuiltIn(profile.Slug) || entries.ContainsKey(profile.Slug))
                    {
                        Serilog.Log.Warning("Skipping the library profile {Path}: the slug {Slug} is already in use",
                            file, profile.Slug);
                        continue;
                    }
                    // Keeps the actual file path, which may differ from the lowercased slug name;
                    // a later save deletes this file after writing under the new name.
                    entries[profile.Slug] = new Entry(profile, stored!.PreviousSlugs ?? [], file);
                }
                catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
                {
                    // Only read, access and parse failures are skipped; other exceptions escape
                    // the constructor.
                    Serilog.Log.Warning(exception, "Skipping the unreadable library profile {Path}", file);
                }
            }
        }

        /// <summary>
        /// The on-disk shape: format version, earlier slugs and the profile.
        /// </summary>
        private sealed class StoredProfile
        {
            public int Version { get; set; }
            public List<string>? PreviousSlugs { get; set; }
            public DcTap? Profile { get; set; }
        }
    }
}
