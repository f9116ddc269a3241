using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Data.Metadata;

/// <summary>
/// SSSOM file reader
/// </summary>
public class Sssom
{
	public const string EquivalentPropertyPredicate = "http://www.w3.org/2002/07/owl#equivalentProperty";
	public const string ExactMatchPredicate = "http://www.w3.org/2004/02/skos/core#exactMatch";
	public const string CloseMatchPredicate = "http://www.w3.org/2004/02/skos/core#closeMatch";
	public const string BroadMatchPredicate = "http://www.w3.org/2004/02/skos/core#broadMatch";
	public const string NarrowMatchPredicate = "http://www.w3.org/2004/02/skos/core#narrowMatch";
	public const string RelatedMatchPredicate = "http://www.w3.org/2004/02/skos/core#relatedMatch";

	private const string EmbeddedResourcePrefix = "Renbetra.Data.Metadata.Profiles.";
	private const string TsvSuffix = ".sssom.tsv";
	private const string YamlSuffix = ".sssom.yml";

	/// <summary>
	/// Each key maps to the one shared set for its class, so every member of a class points at the
	/// same instance and a merge only has to repoint the smaller side.
	/// </summary>
	private readonly Dictionary<string, HashSet<string>> equivalentProperties = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
	private readonly List<SssomMapping> mappings = new();

	/// <summary>
	/// The mapping_set_id of every sidecar read
	/// </summary>
	public List<string> MappingSetIds { get; } = new();

	/// <summary>
	/// CURIE -> namespace, from the sidecar
	/// </summary>
	public Dictionary<string, string> CurieMap { get; } = new(StringComparer.Ordinal);

	/// <summary>
	/// Built once, on first use of Embedded, and shared by every caller afterwards.
	/// </summary>
	private static readonly Lazy<Sssom> embedded = new(LoadEmbedded);

	/// <summary>
	/// The concordance built from the mapping sets embedded in this assembly,
	/// normalized and compiled into equivalence classes
	/// </summary>
	public static Sssom Embedded => embedded.Value;

	/// <summary>
	/// The mappings themselves, beyond the derived equivalence classes
	/// </summary>
	public IReadOnlyList<SssomMapping> Mappings => mappings;

	/// <summary>
	/// True when a predicate asserts that two properties coincide in content,
	/// rather than that one narrows, broadens or merely resembles the other
	/// </summary>
	public static bool IsEquivalencePredicate(string predicateIri)
	{
		return predicateIri == EquivalentPropertyPredicate || predicateIri == ExactMatchPredicate;
	}

	/// <summary>
	/// The name is normalized against this concordance's CURIEs first, so a CURIE and its full URL
	/// find the same class.
	/// </summary>
	public bool TryGetEquivalentProperties(string propertyName, [NotNullWhen(true)] out HashSet<string>? equivalencies)
		=> equivalentProperties.TryGetValue(Namespaces.NormalizeUrl(propertyName, CurieMap), out equivalencies);

	/// <summary>
	/// Every non-equivalence mapping whose subject is the property or a member of its
	/// equivalence class. <paramref name="predicateIri"/> narrows to one relation
	/// </summary>
	public IEnumerable<SssomMapping> GetMappingsFrom(string propertyIri, string? predicateIri = null)
	{
		// A property with no equivalences still yields a class holding just itself, so its own
		// mappings are found.
		var subjects = EquivalenceClassOf(propertyIri);
		return mappings.Where(mapping => !mapping.IsEquivalence && subjects.Contains(mapping.SubjectId)
			&& (predicateIri == null || mapping.PredicateId == predicateIri));
	}

	/// <summary>
	/// Every non-equivalence mapping whose object is the property or a member of its
	/// equivalence class
	/// </summary>
	public IEnumerable<SssomMapping> GetMappingsTo(string propertyIri, string? predicateIri = null)
	{
		var objects = EquivalenceClassOf(propertyIri);
		return mappings.Where(mapping => !mapping.IsEquivalence && objects.Contains(mapping.ObjectId)
			&& (predicateIri == null || mapping.PredicateId == predicateIri));
	}

	/// <summary>
	/// The member of the same equivalence class that lives in the target namespace,
	/// or else the other side of a non-equivalence mapping, in either direction, that
	/// lives there. Restricted to <paramref name="acceptedPredicates"/> when any are given
	/// </summary>
	public string? FindCorrespondingProperty(string propertyIri, string targetNamespace, params string[] acceptedPredicates)
	{
		// No accepted predicates means every non-equivalence predicate is accepted.
		bool Accepts(string predicate) => acceptedPredicates.Length == 0 || acceptedPredicates.Contains(predicate);

		var equivalents = EquivalenceClassOf(propertyIri);
		// An equivalent member is preferred over any related one, even when a mapping into the
		// namespace also exists.
		foreach (var equivalent in equivalents)
		{
			if (equivalent.StartsWith(targetNamespace, StringComparison.Ordinal)) {
				return equivalent;
			}
		}
		// Mappings are scanned in the order they were merged, so the first match in file order
		// wins.
		foreach (var mapping in mappings)
		{
			if (mapping.IsEquivalence || !Accepts(mapping.PredicateId)) {
				continue;
			}
			if (equivalents.Contains(mapping.SubjectId) && mapping.ObjectId.StartsWith(targetNamespace, StringComparison.Ordinal)) {
				return mapping.ObjectId;
			}
			if (equivalents.Contains(mapping.ObjectId) && mapping.SubjectId.StartsWith(targetNamespace, StringComparison.Ordinal)) {
				return mapping.SubjectId;
			}
		}
		return null;
	}

	private HashSet<string> EquivalenceClassOf(string propertyIri)
	{
		var normalized = Namespaces.NormalizeUrl(propertyIri, CurieMap);
		// The fallback set is fresh on every call and is never stored, so callers may not rely on
		// changes to it persisting.
		return equivalentProperties.TryGetValue(normalized, out var class_) ? class_ : new HashSet<string>(StringComparer.Ordinal) { normalized };
	}

	/// <summary>
	/// Reads a .sssom.tsv file, together with the .sssom.yml sidecar beside it
	/// when one exists
	/// </summary>
	public static Sssom LoadSssom(string filename)
	{
		if (filename == null) {
			throw new ArgumentNullException(nameof(filename));
		}
		if (!File.Exists(filename)) {
			throw new FileNotFoundException("SSSOM file not found.", filename);
		}
		// The sidecar sits beside the table: for example "a.sssom.tsv" becomes "a.sssom.yml",
		// since only the last extension is replaced.
		var sidecar = Path.ChangeExtension(filename, ".yml");

		using var reader = new StreamReader(filename);
		// A missing sidecar is allowed; the table is then read with no CURIEs of its own.
		using var yaml = File.Exists(sidecar) ? new StreamReader(sidecar) : null;
		return LoadSssom(reader, yaml);
	}

	/// <summary>
	/// Reads a .sssom.tsv file on its own, without its sidecar
	/// </summary>
	public static Sssom LoadSssom(TextReader reader)
	{
		return LoadSssom(reader, null);
	}

	public static Sssom LoadSssom(TextReader reader, TextReader? yamlSidecar)
	{
		var result = new Sssom();
		result.Merge(reader, yamlSidecar);

		return result;
	}

	/// <summary>
	/// Merges every mapping set embedded under Profiles, in ordinal resource name
	/// order so the concordance is the same on every machine
	/// </summary>
	public static Sssom LoadEmbedded()
	{
		var assembly = typeof(Sssom).Assembly;
		var result = new Sssom();
		// Ordinal order keeps the merge order, and so the mapping order and the first match in
		// FindCorrespondingProperty, the same regardless of culture.
		var tsvNames = assembly.GetManifestResourceNames()
			.Where(name => name.StartsWith(EmbeddedResourcePrefix, StringComparison.Ordinal) && name.EndsWith(TsvSuffix, StringComparison.Ordinal))
			.OrderBy(name => name, StringComparer.Ordinal);

		foreach (var tsvName in tsvNames)
		{
			// For example "Profiles.x.sssom.tsv" pairs with "Profiles.x.sssom.yml".
			var yamlName = tsvName.Substring(0, tsvName.Length - TsvSuffix.Length) + YamlSuffix;

			using var tsvStream = assembly.GetManifestResourceStream(tsvName)
				?? throw new InvalidOperationException("The embedded mapping set '" + tsvName + "' is unavailable.");
			// A set without an embedded sidecar yields null here and is merged without one.
			using var yamlStream = assembly.GetManifestResourceStream(yamlName);
			using var tsvReader = new StreamReader(tsvStream);
			using var yamlReader = yamlStream == null ? null : new StreamReader(yamlStream);

			result.Merge(tsvReader, yamlReader);
		}

		return result;
	}

	/// <summary>
	/// Folds a mapping set into the concordance. Each set declares its own CURIEs in its
	/// sidecar, so they are read per file rather than once
	/// </summary>
	public void Merge(TextReader reader, TextReader? yamlSidecar)
	{
		// The sidecar is read first so its CURIEs can name prefixes the set itself leaves undeclared
		if (yamlSidecar != null) {
			// CURIEs accumulate across merges, and a later sidecar overwrites a prefix an earlier
			// one declared.
			ReadSidecar(yamlSidecar);
		}

		// Missing fields and header mismatches are tolerated, so a table without the optional
		// justification column still loads.
		var tsvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
		{
			Delimiter = "\t",
			MissingFieldFound = null,
			HeaderValidated = null
		};

		// CsvHelper does not skip the commented metadata block, so its lines are dropped first
		var withoutMetadata = reader.ReadToEnd().Split('\n').Where(line => !line.StartsWith('#'));

		using var tableReader = new StringReader(string.Join('\n', withoutMetadata));
		using var csv = new CsvReader(tableReader, tsvConfiguration);

		foreach (var entry in csv.GetRecords<SssomEntry>())
		{
			// Rows lacking a subject, predicate or object are skipped rather than failing the
			// whole set.
			if (string.IsNullOrWhiteSpace(entry.Subject) || string.IsNullOrWhiteSpace(entry.Predicate) || string.IsNullOrWhiteSpace(entry.Object)) {
				continue;
			}

			// Identities are kept only in normalized form, so every comparison agrees on one
			var normalizedSubject = Namespaces.NormalizeUrl(entry.Subject.Trim(), CurieMap);
			var normalizedPredicate = Namespaces.NormalizeUrl(entry.Predicate.Trim(), CurieMap);
			var normalizedObject = Namespaces.NormalizeUrl(entry.Object.Trim(), CurieMap);
			var normalizedJustification = string.IsNullOrWhiteSpace(entry.MappingJustification)
				? null : Namespaces.NormalizeUrl(entry.MappingJustification.Trim(), CurieMap);
			mappings.Add(new SssomMapping(normalizedSubject, normalizedPredicate, normalizedObject, normalizedJustification));

			// Only the equivalence predicates may collapse members into one behaviourally-identical
			// class. Treating mappings that narrow, broaden or merely resemble one another as
			// equivalence would say two properties behave the same when one only covers some of
			// the other's cases, and would let a chain relate two concepts that no mapping
			// ever connects directly
			if (IsEquivalencePredicate(normalizedPredicate))
			{
				// Mappings are appended even when duplicated; repeated equivalences leave the
				// classes unchanged.
				AddEquivalence(normalizedSubject, normalizedObject);
			}
		}
	}

	private void AddEquivalence(string subject, string obj)
	{
		// Either lookup may leave its class null when that term has not been seen in an
		// equivalence yet.
		equivalentProperties.TryGetValue(subject, out var currentSubjectClass);
		equivalentProperties.TryGetValue(obj, out var currentObjectClass);

		if (currentSubjectClass == null && currentObjectClass == null)
		{
			var newSet = new HashSet<string>(StringComparer.Ordinal) { subject, obj };
			equivalentProperties[subject] = newSet;
			equivalentProperties[obj] = newSet;
			return;
		}
		else if (currentSubjectClass != null && currentObjectClass == null)
		{
			currentSubjectClass.Add(obj);
			equivalentProperties[obj] = currentSubjectClass;
			return;
		}
		else if (currentSubjectClass == null && currentObjectClass != null)
		{
			currentObjectClass.Add(subject);
			equivalentProperties[subject] = currentObjectClass;
			return;
		}
		else if (currentSubjectClass != null && currentObjectClass != null && !ReferenceEquals(currentSubjectClass, currentObjectClass))
		{
			// The smaller class is folded into the larger so fewer entries need repointing.
			var (larger, smaller) = currentSubjectClass.Count >= currentObjectClass.Count
				? (currentSubjectClass, currentObjectClass)
				: (currentObjectClass, currentSubjectClass);

			larger.UnionWith(smaller);
			foreach (var member in smaller)
			{
				equivalentProperties[member] = larger;
			}
		}
	}

	private void ReadSidecar(TextReader yaml)
	{
		bool inCurieMap = false;
		string? line;
		while ((line = yaml.ReadLine()) != null)
		{
			if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) {
				continue;
			}

			// Only a flat key/value layout is understood: an unindented key opens a section and
			// indented lines belong to it.
			bool indented = line.StartsWith(' ') || line.StartsWith('\t');
			// Split at the first colon only, so values that are URLs keep their own colons.
			var parts = line.Trim().Split(':', 2);
			if (parts.Length != 2 || parts[0].Length == 0) {
				continue;
			}

			var key = parts[0].Trim();
			// Surrounding quotes are stripped, so quoted and bare values give the same prefix.
			var value = parts[1].Trim().Trim('"', '\'');

			if (!indented) {
				// Any other unindented key ends the curie_map section.
				inCurieMap = key == "curie_map";
				if (key == "mapping_set_id" && !string.IsNullOrEmpty(value)) {
					MappingSetIds.Add(value);
				}
			} else if (inCurieMap && !string.IsNullOrEmpty(value)) {
				CurieMap[key] = value;
			}
		}
	}
}

/// <summary>
/// One row of a <c>.sssom.tsv</c> mapping set: the subject and object it relates, the
/// <see href="https://mapping-commons.github.io/sssom/">SKOS</see>, OWL or RDFS predicate
/// that relates them, and the <c>semapv:</c> terms that attest why it was asserted.
/// Identities are read as written and reach comparison only once normalized against a
/// <see cref="Sssom.CurieMap"/>
/// 
/// <list type="table">
///   <listheader>
///     <term>Column</term>
///     <term>Field</term>
///     <term>Use</term>
///   </listheader>
///   <item>
///     <term><c>subject_id</c></term>
///     <term><see cref="Subject"/></term>
///     <term>The term being mapped from, as a CURIE or a full URL</term>
///   </item>
///   <item>
///     <term><c>predicate_id</c></term>
///     <term><see cref="Predicate"/></term>
///     <term>The mapping predicate, e.g. skos:exactMatch or owl:equivalentProperty</term>
///   </item>
///   <item>
///     <term><c>object_id</c></term>
///     <term><see cref="Object"/></term>
///     <term>The term being mapped to, as a CURIE or a full URL</term>
///   </item>
///   <item>
///     <term><c>mapping_justification</c></term>
///     <term><see cref="MappingJustification"/></term>
///     <term>The semapv: term that attests why the mapping was asserted</term>
///   </item>
/// </list>
/// The predicate is what decides whether subject and object may ever collapse into one
/// behaviourally-identical class. Only the equivalence predicates do so; other mappings
/// are kept exactly as the set states them
/// </summary>
public class SssomEntry
{
	[Name("subject_id")]
	public string Subject { get; set; }

	[Name("predicate_id")]
	public string Predicate { get; set; }

	[Name("object_id")]
	public string Object { get; set; }

	/// <summary>
	/// The semapv: term attesting to why the mapping was made, e.g. manual or logical — not a source, source is defined in the headers
	/// </summary>
	[Name("mapping_justification")]
	[Optional]
	public string MappingJustification { get; set; }
}
