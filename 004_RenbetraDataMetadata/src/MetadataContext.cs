/*
 * Holds a set of DCTAP profiles parsed from embedded CSV resources, one structural profile, an
 * ordered list of activated profiles, and an SSSOM set of equivalent property URIs. Lookups expand
 * a property URI to its SSSOM equivalents and search the profiles for that shape and property,
 * returning profile details, target shapes or child references. Apply fills an entity with empty
 * values for properties that the active profiles define for its shape and then sorts its
 * properties into profile order. LoadEmbedded must run first: until then the profile lists are
 * empty, DataDocProfile and Sssom are null, and most lookups return empty results or false.
 */
using System.Collections;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;

namespace Renbetra.Data.Metadata;

public class MetadataContext
{
    /// <summary>
    /// Backing field for Sssom; it is written only through the property setter so the equivalents
    /// cache is cleared on every change.
    /// </summary>
    private Sssom _sssom;

    /// <summary>
    /// Graph-mandated child references, independent of the authored property constraints.
    /// </summary>
    private static readonly (string ParentShapeUri, string PropertyUri, string ChildShapeUri)[] SystemChildReferences =
    [
        ("https://datadocumentation.org/ns/datadoc#DataFrame", "https://datadocumentation.org/ns/datadoc#valueLabels", "https://datadocumentation.org/ns/datadoc#ValueLabels")
    ];

    /// <summary>
    /// Snapshot of Profiles taken after the first embedded load, so a later LoadEmbedded on an
    /// emptied list refills it without parsing the resources again.
    /// </summary>
    private List<DcTap> _embeddedProfiles;

    /// <summary>
    /// Adds one profile detail for every pair of profile and equivalent URI that matches, in
    /// precedence order. If SSSOM maps datadoc:name to {datadoc:name, ddi:name} and one profile
    /// defines both, that profile contributes two entries.
    /// </summary>
    public MetapropertyInfo GetMetapropertyInfo(string shapeUri, string propertyUri)
    {
        var info = new MetapropertyInfo(propertyUri);

        // Without an SSSOM set or a mapping for this URI, only the URI itself is searched.
        if (this.Sssom is null || (!this.Sssom.TryGetEquivalentProperties(propertyUri, out var equivalentProps) || equivalentProps is null))
            equivalentProps = [propertyUri];

        foreach (var profile in ProfilesInPrecedenceOrder())
        {
            foreach (var eqProp in equivalentProps)
            {
                var property = profile.FindProperty(shapeUri, eqProp);
                
                if (property is not null)
                {
                    var profileInfo = GetMetapropertyProfileInfo(profile, property);
                    info.ProfileDetails.Add(profileInfo);
                }
            }
        }

        return info;
    }

    /// <summary>
    /// Profiles in definition-wins order with the (distinct) system profile appended last
    /// only as a fallback — when a property carries the same URI in both the system profile
    /// and an active profile (skos:exactMatch does, for concepts), the activated definition
    /// must take precedence or the finder would read the wrong value/role/type.
    /// </summary>
    private IEnumerable<DcTap> ProfilesInPrecedenceOrder()
    {
        // Deduplicates by DcTap equality, so a profile that is both active and loaded is yielded
        // once, at its active position.
        var seen = new HashSet<DcTap>();

        foreach (var profile in ActiveProfiles)
        {
            if (seen.Add(profile))
                yield return profile;
        }

        if (DataDocProfile is not null && seen.Add(DataDocProfile))
            yield return DataDocProfile;

        // Loaded but inactive profiles come last, in load order, after DataDocProfile.
        foreach (var profile in Profiles)
        {
            if (seen.Add(profile))
                yield return profile;
        }
    }

    /// <summary>
    /// Unlike GetMetapropertyInfo, this searches every loaded profile regardless of activation, in
    /// Profiles order.
    /// </summary>
    public List<string> GetReferenceTargetShapeUris(string shapeUri, string propertyUri)
    {
        if (this.Sssom is null || (!this.Sssom.TryGetEquivalentProperties(propertyUri, out var equivalentProps) || equivalentProps is null))
            equivalentProps = [propertyUri];

        var targetShapeUris = new List<string>();

        foreach (var profile in Profiles)
        {
            foreach (var eqProp in equivalentProps)
            {
                var property = profile.FindProperty(shapeUri, eqProp);

                // Only properties whose ValueShape resolves to a known shape URI contribute; the
                // Contains check keeps the list distinct in first-seen order.
                if (property is not null && MetadataShapeUris.TryGetShapeUriForProfileShape(property.ValueShape, out var targetShapeUri) && !targetShapeUris.Contains(targetShapeUri))
                    targetShapeUris.Add(targetShapeUri);
            }
        }

        // Fallback: Person or Organization
        if (targetShapeUris.Count == 0)
        {
            // Because of this fallback, the returned list always holds at least one shape.
            targetShapeUris.Add("https://datadocumentation.org/ns/datadoc#Person");
            targetShapeUris.Add("https://datadocumentation.org/ns/datadoc#Organization");
        }

        return targetShapeUris;
    }

    /// <summary>
    /// Returns the first resolvable value shape, in Profiles order and then equivalent order,
    /// ignoring activation. On false, valueShapeUri is left as string.Empty.
    /// </summary>
    public bool TryGetValueShapeUri(string shapeUri, string propertyUri, out string valueShapeUri)
    {
        valueShapeUri = string.Empty;

        if (this.Sssom is null || (!this.Sssom.TryGetEquivalentProperties(propertyUri, out var equivalentProps) || equivalentProps is null))
            equivalentProps = [propertyUri];

        foreach (var profile in Profiles)
        {
            foreach (var eqProp in equivalentProps)
            {
                var property = profile.FindProperty(shapeUri, eqProp);

                if (property is not null && MetadataShapeUris.TryGetShapeUriForProfileShape(property.ValueShape, out var resolvedShapeUri))
                {
                    valueShapeUri = resolvedShapeUri;
                    return true;
                }
            }
        }

        return false;
    }

    private MetapropertyProfileInfo GetMetapropertyProfileInfo(DcTap profile, DcTapProperty property)
    {
        // A null Slug becomes "unknown". ActiveProfile is also true for DataDocProfile, which
        // SetActive never places in ActiveProfiles.
        return new MetapropertyProfileInfo
        {
            ProfileName = profile.Slug ?? "unknown",
            ProfileLabel = profile.Label,
            Uri = property.PropertyId,
            Label = property.PropertyLabel,
            Mandatory = property.Mandatory,
            Recommended = property.Recommended,
            PicklistValues = property.PicklistValues,
            IsConcept = property.IsConcept,
            ConceptSchemeUris = property.ConceptSchemeUris,
            AllowsFreeText = property.AllowsLiteral,
            ActiveProfile = ActiveProfiles.Contains(profile) || profile == DataDocProfile,
            Topic = property.Topic,
            Description = property.Description,
        };
    }

    /// <summary>
    /// Runs in four steps: upgrade legacy enum strings, pull out empty user-editable values, add
    /// values missing for the active profiles, then sort. Without an SSSOM set it returns before
    /// any step, leaving the entity unchanged.
    /// </summary>
    public void Apply(EntityResponse entity)
    {
        if (Sssom is null)
            return;

        var shape = entity.ShapeUri;
        // URIs already on the entity, plus those added below; used to skip profile properties that
        // are present directly or through an equivalent.
        var existing = new HashSet<String>();

        // Convert legacy enum properties stored as plain strings into the correct types.
        UpgradeLegacyEnumProperties(entity);

        var fallbacks = new Dictionary<string, EntityProperty>(StringComparer.Ordinal);

        for (int i = 0; i < entity.Properties.Count; i++)
        {
            var prop = entity.Properties[i];

            // Empty user-editable values are removed and kept by URI. They return only if an
            // active profile still defines that URI; otherwise they are dropped. TryAdd keeps the
            // first of duplicate URIs and discards the rest.
            if (prop.UserEditable && prop.Value.IsEmpty)
            {
                fallbacks.TryAdd(prop.Value.Uri, prop);
                entity.Properties.RemoveAt(i);
                // RemoveAt shifts the next item into index i, so the index steps back to avoid
                // skipping it.
                i--;
                continue;
            }

            existing.Add(prop.Value.Uri);
        }

        // SetActive refuses DataDocProfile, so it is appended here and contributes after every
        // activated profile.
        var activeProfilesInPrecedenceOrder = DataDocProfile is null
            ? (IEnumerable<DcTap>)ActiveProfiles
            : ActiveProfiles.Append(DataDocProfile);
        // Maps each property URI to the position where it was first seen across the profiles;
        // later profiles never move a URI.
        var order = new Dictionary<string, int>();

        foreach (var profile in activeProfilesInPrecedenceOrder)
        {
            // An unknown shape yields null for every profile. Nothing is added and order stays
            // empty, so the final sort keeps the original order through the index tiebreak.
            var properties = shape switch
            {
                "https://datadocumentation.org/ns/datadoc#Package" => profile.PackageProperties,
                "http://www.w3.org/ns/dcat#Dataset" => profile.DatasetProperties,
                "http://www.w3.org/ns/dcat#DatasetSeries" => profile.DatasetSeriesProperties,
                "https://datadocumentation.org/ns/datadoc#Figure" => profile.FigureProperties,
                "http://www.w3.org/ns/dcat#Distribution" => profile.DistributionProperties,
                "https://datadocumentation.org/ns/datadoc#DataFrame" => profile.DataFrameProperties,
                "https://datadocumentation.org/ns/datadoc#DataColumn" => profile.DataColumnProperties,
                "https://datadocumentation.org/ns/datadoc#ValueLabels" => profile.ValueLabelsProperties,
                "https://datadocumentation.org/ns/datadoc#ValueLabel" => profile.ValueLabelProperties,
                "https://datadocumentation.org/ns/datadoc#Person" => profile.PersonProperties,
                "https://datadocumentation.org/ns/datadoc#Organization" => profile.OrganizationProperties,
                _ => null
            };

            if (properties is null)
                continue;

            foreach (var sp in properties)
            {
                if (sp.PropertyId is null)
                    continue;

                if (!order.ContainsKey(sp.PropertyId))
                {
                    // Sequences can skip numbers because equivalents take entries too. If the
                    // first property has two other equivalents, all three get 0 and the next
                    // property gets 3; only relative order matters.
                    var sequence = order.Count;
                    order[sp.PropertyId] = sequence;

                    // SSSOM sets are undirected ({datadoc:name, ddi:name}): a property written
                    // with its equivalent must sort where the other one would.
                    if (Sssom is not null && Sssom.TryGetEquivalentProperties(sp.PropertyId, out var sssomEquivalents) && sssomEquivalents is not null)
                    {
                        foreach (var equivalentUri in sssomEquivalents)
                        {
                            if (!order.ContainsKey(equivalentUri))
                                order[equivalentUri] = sequence;
                        }
                    }
                }

                if (existing.Contains(sp.PropertyId))
                    continue;

                // A value stored under any SSSOM equivalent counts as present, so a value under
                // ddi:name stops datadoc:name from being added.
                if (Sssom is not null &&
                    Sssom.TryGetEquivalentProperties(sp.PropertyId, out var equivalentProps) &&
                    equivalentProps is not null &&
                    existing.Overlaps(equivalentProps))
                {
                    continue;
                }

                // A null result for an unsupported type adds nothing and leaves the URI unmarked,
                // so a later profile with a supported type for the same URI can still add it.
                var metaProp = GetMetapropertyForType(sp);

                if (metaProp is not null)
                {
                    if (fallbacks.TryGetValue(sp.PropertyId, out var fallback))
                    {
                        // The removed property object is reused, but its value is replaced when
                        // its runtime type differs from the profile's type: a stored empty
                        // PropertyString becomes a new empty PropertyBool if the profile says
                        // xsd:boolean.
                        if (fallback.Value.GetType() != metaProp.GetType())
                            fallback.Value = metaProp;

                        entity.Properties.Add(fallback);
                    }
                    else
                    {
                        entity.Properties.Add(new EntityProperty
                        {
                            Etag = string.Empty,
                            UserEditable = true,
                            Value = metaProp,
                        });
                    }

                    // Marks the URI so later, lower-precedence profiles that define it again do
                    // not add a duplicate.
                    existing.Add(sp.PropertyId);
                }
            }
        }

        // Orders by profile sequence, with unknown URIs at int.MaxValue. Ties, including all
        // unknown URIs, keep their original relative order through the index.
        var sortedProperties = entity.Properties
            .Select((property, index) => (property, index))
            .OrderBy(x => order.TryGetValue(x.property.Value.Uri, out var sequence) ? sequence : int.MaxValue)
            .ThenBy(x => x.index)
            .Select(x => x.property)
            .ToList();
        // The list is rebuilt in place, so anyone holding the same Properties list sees the sorted
        // result.
        entity.Properties.Clear();
        entity.Properties.AddRange(sortedProperties);
    }

    /// <summary>
    /// Consults only DataDocProfile, not the hard-coded SystemChildReferences. It keeps IRI-valued
    /// properties whose value shape resolves, first occurrence per PropertyId.
    /// </summary>
    public List<ReferenceProperty> GetChildReferenceProperties(string shapeUri)
    {
        var references = new List<ReferenceProperty>();

        if (DataDocProfile is null)
            return references;

        var seenPropertyUris = new HashSet<string>();

        foreach (var property in DataDocProfile.GetProperties(shapeUri))
        {
            if (property.PropertyId is null)
                continue;

            if (!string.Equals(property.ValueNodeType, "IRI", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!MetadataShapeUris.TryGetShapeUriForProfileShape(property.ValueShape, out var targetShapeUri))
                continue;

            if (!seenPropertyUris.Add(property.PropertyId))
                continue;

            references.Add(new ReferenceProperty(property, targetShapeUri));
        }

        return references;
    }

    public bool IsChildReference(string parentShapeUri, string propertyUri, string childShapeUri)
    {
        if (string.IsNullOrWhiteSpace(parentShapeUri) || string.IsNullOrWhiteSpace(propertyUri))
            return false;

        // The hard-coded list is matched on normalized, case-insensitive property URIs and exact
        // shape URIs. The profile lookup below receives the raw propertyUri.
        var normalizedProperty = Namespaces.NormalizeUrl(propertyUri);

        foreach (var (definedParentShapeUri, definedPropertyUri, definedChildShapeUri) in SystemChildReferences)
        {
            if (definedParentShapeUri == parentShapeUri
                && definedChildShapeUri == childShapeUri
                && string.Equals(Namespaces.NormalizeUrl(definedPropertyUri), normalizedProperty, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        if (DataDocProfile is null)
            return false;

        var property = DataDocProfile.FindProperty(parentShapeUri, propertyUri);

        return property is not null
            && string.Equals(property.ValueNodeType, "IRI", StringComparison.OrdinalIgnoreCase)
            && MetadataShapeUris.TryGetShapeUriForProfileShape(property.ValueShape, out var resolvedShapeUri)
            && string.Equals(resolvedShapeUri, childShapeUri, StringComparison.Ordinal);
    }

    /// <summary>
    /// An unparseable or null string produces the enum-typed property with a null Value, so the
    /// original text is not kept. Enum.TryParse also accepts numeric strings.
    /// </summary>
    private static void UpgradeLegacyEnumProperties(EntityResponse entity)
    {
        foreach (var prop in entity.Properties)
        {
            if (prop.Value is not PropertyString ps)
                continue;

            if (ps.Uri == "https://datadocumentation.org/ns/datadoc#levelOfMeasurement")
            {
                prop.Value = new PropertyLevelOfMeasurement(ps.Uri)
                {
                    Value = Enum.TryParse<LevelOfMeasurement>(ps.Value, ignoreCase: true, out var lom) ? lom : null,
                };
            }
            else if (ps.Uri == "https://datadocumentation.org/ns/datadoc#variableRole")
            {
                prop.Value = new PropertyVariableRole(ps.Uri)
                {
                    Value = Enum.TryParse<VariableRole>(ps.Value, ignoreCase: true, out var vr) ? vr : null,
                };
            }
            else if (ps.Uri == "https://datadocumentation.org/ns/datadoc#geographicRole")
            {
                prop.Value = new PropertyGeographicRole(ps.Uri)
                {
                    Value = Enum.TryParse<GeographicRole>(ps.Value, ignoreCase: true, out var gr) ? gr : null,
                };
            }
        }
    }

    /// <summary>
    /// Picks the empty value type for a profile property. A bnode with a resolvable shape becomes
    /// an inline entity; otherwise ValueDataType is preferred over ValueShape and matched exactly
    /// as a prefixed name. Unknown types give null. The data type, the three enum roles and figure
    /// definitions ignore Repeatable.
    /// </summary>
    private MetapropertyBase GetMetapropertyForType(DcTapProperty property)
    {
        if (property.PropertyId is null)
            return null;

        // "bnode" is compared case-sensitively, unlike the "IRI" checks, which ignore case.
        if (property.ValueNodeType == "bnode" && MetadataShapeUris.TryGetShapeUriForProfileShape(property.ValueShape, out _))
        {
           return property.Repeatable
               ? new PropertyInlineEntityCollection(property.PropertyId)
               : new PropertyInlineEntity(property.PropertyId);
        }

        var type = property.ValueDataType ?? property.ValueShape;

        return type switch
        {
            "rdf:langString" => property.Repeatable
                ? new PropertyLangStringCollection(property.PropertyId)
                : new PropertyLangString(property.PropertyId),
            "datadoc:ISO8601" => property.Repeatable
                ? new PropertyIso8601Collection(property.PropertyId)
                : new PropertyIso8601(property.PropertyId),
            "dc:Agent" => property.Repeatable
                ? new PropertyEntityReferenceCollection(property.PropertyId)
                : new PropertyEntityReference(property.PropertyId),
            "skos:Concept" => property.Repeatable
                ? new PropertyConceptCollection(property.PropertyId)
                : new PropertyConcept(property.PropertyId),
            "geojson:geometry" => property.Repeatable
                ? new PropertyGeoCollection(property.PropertyId)
                : new PropertyGeo(property.PropertyId),
            "schema:URL" or "xsd:anyURI" => property.Repeatable
                ? new PropertyUrlCollection(property.PropertyId)
                : new PropertyUrl(property.PropertyId),
            "xsd:double" or "xsd:decimal" => property.Repeatable
                ? new PropertyDoubleCollection(property.PropertyId)
                : new PropertyDouble(property.PropertyId),
            "datadoc:dataType" => new PropertyDataType(property.PropertyId),
            "xsd:string" => property.Repeatable
                ? new PropertyStringCollection(property.PropertyId)
                : new PropertyString(property.PropertyId),
            "xsd:boolean" => property.Repeatable
                ? new PropertyBoolCollection(property.PropertyId)
                : new PropertyBool(property.PropertyId),
            "xsd:int" => property.Repeatable
                ? new PropertyInt32Collection(property.PropertyId)
                : new PropertyInt32(property.PropertyId),
            "xsd:long" => property.Repeatable
                ? new PropertyInt64Collection(property.PropertyId)
                : new PropertyInt64(property.PropertyId),
            "datadoc:levelOfMeasurement" => new PropertyLevelOfMeasurement(property.PropertyId),
            "datadoc:variableRole" => new PropertyVariableRole(property.PropertyId),
            "datadoc:geographicRole" => new PropertyGeographicRole(property.PropertyId),
            "datadoc:FigureDefinition" => new PropertyFigureDefinition(property.PropertyId),
            _ => null,
        };
    }

    public const string HealthDcatApProfileSlug = "HealthDcatAp";

    public const string StructuralProfileSlug = "DataDoc";
    public const string StructuralProfileLabel = "DataDocumentation.org Structural Metadata";

    public const string CoreDescriptiveProfileSlug = "CoreDescriptive";
    public const string CoreDescriptiveProfileLabel = "DataDocumentation.org Core Descriptive Metadata";

    /// <summary>
    /// The two slugs that LoadEmbedded assigns to the structural and core descriptive profiles.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultActiveProfileSlugs = [StructuralProfileSlug, CoreDescriptiveProfileSlug];

    /// <summary>
    /// Set by the first LoadEmbedded to the structural profile. It cannot be activated or
    /// deactivated, yet it always counts as active.
    /// </summary>
    public DcTap DataDocProfile { get; internal set; }
    public List<DcTap> Profiles { get; internal set; } = [];
    /// <summary>
    /// List order is precedence: earlier profiles win in GetMetapropertyInfo and in the sort order
    /// used by Apply.
    /// </summary>
    public List<DcTap> ActiveProfiles { get; internal set; } = [];

    public Sssom Sssom
    {
        get => _sssom;
        // Clearing the cache stops GetEquivalentProperties from returning mappings from a replaced
        // SSSOM set.
        internal set
        {
            _sssom = value;
            _equivalentPropertiesCache.Clear();
        }
    }

    /// <summary>
    /// Appends, so a newly activated profile ranks below those activated earlier. Duplicates and
    /// DataDocProfile are ignored.
    /// </summary>
    public void SetActive(DcTap profile)
    {
        if (profile == DataDocProfile)
            return;

        if (!ActiveProfiles.Contains(profile))
            ActiveProfiles.Add(profile);
    }

    public void SetInactive(DcTap profile)
    {
        if (profile == DataDocProfile)
            return;

        // Removing a profile that is not active does nothing.
        ActiveProfiles.Remove(profile);
    }
   
    /// <summary>
    /// Keyed by property URI. Under contention, GetOrAdd can run the factory more than once but
    /// stores a single result.
    /// </summary>
    private readonly ConcurrentDictionary<string, string[]> _equivalentPropertiesCache = new ConcurrentDictionary<string, string[]>();

    /// <summary>
    /// Each call for a URI returns the same cached array instance, so mutating it changes what
    /// later calls see. Unmapped URIs give a one-element array holding the URI.
    /// </summary>
    public string[] GetEquivalentProperties(string propertyUri)
    {
        return _equivalentPropertiesCache.GetOrAdd(propertyUri, uri => 
        {
            if (Sssom is null || (!Sssom.TryGetEquivalentProperties(uri, out var equivalentProps) || equivalentProps is null))
                return [uri];
            return equivalentProps.ToArray();
        });
    }

    /// <summary>
    /// Acts only when Profiles is empty. The first call parses nine embedded profiles, sets
    /// DataDocProfile and Sssom, and takes the snapshot. Later calls on an emptied list restore the
    /// snapshot and leave DataDocProfile, Sssom and ActiveProfiles as they are.
    /// </summary>
    public void LoadEmbedded()
    {
        var wasEmpty = Profiles.Count == 0;

        if (wasEmpty)
        {
            if (_embeddedProfiles is not null)
            {
                Profiles.AddRange(_embeddedProfiles);
                return;
            }

            var dataDocProfile = LoadEmbeddedProfile("Renbetra.Data.Metadata.Profiles.DataDoc.csv");
            // Overwrites the English label from the CSV with the fixed label used across the
            // application.
            dataDocProfile.Label["en"] = StructuralProfileLabel;
            dataDocProfile.Slug = StructuralProfileSlug; // Canonical slug for structural profile
            Profiles.Add(dataDocProfile);
            DataDocProfile = dataDocProfile;

            var dctDcatcoreProfile = LoadEmbeddedProfile("Renbetra.Data.Metadata.Profiles.CoreDescriptive.csv");
            dctDcatcoreProfile.Label["en"] = CoreDescriptiveProfileLabel;
            dctDcatcoreProfile.Slug = CoreDescriptiveProfileSlug; // Canonical slug for core descriptive profile
            Profiles.Add(dctDcatcoreProfile);

            var dublinCoreProfile = LoadEmbeddedProfile("Renbetra.Data.Metadata.Profiles.DublinCoreTerms.csv");
            dublinCoreProfile.Label["en"] = "Dublin Core (DCMI Terms)";
            dublinCoreProfile.Slug = "DublinCore";
            Profiles.Add(dublinCoreProfile);

            var dataCiteProfile = LoadEmbeddedProfile("Renbetra.Data.Metadata.Profiles.DataCite.csv");
            dataCiteProfile.Label["en"] = "DataCite";
            dataCiteProfile.Slug = "DataCite";
            Profiles.Add(dataCiteProfile);

            var schemaOrgProfile = LoadEmbeddedProfile("Renbetra.Data.Metadata.Profiles.SchemaOrg.csv");
            schemaOrgProfile.Label["en"] = "Schema.org Dataset";
            schemaOrgProfile.Slug = "SchemaOrg";
            Profiles.Add(schemaOrgProfile);

            var dcatProfile = LoadEmbeddedProfile("Renbetra.Data.Metadata.Profiles.Dcat.csv");
            dcatProfile.Label["en"] = "DCAT";
            dcatProfile.Slug = "Dcat";
            Profiles.Add(dcatProfile);

            var healthDcatApProfile = LoadEmbeddedProfile("Renbetra.Data.Metadata.Profiles.HealthDcatAp.csv");
            healthDcatApProfile.Label["en"] = "HealthDCAT-AP";
            healthDcatApProfile.Slug = HealthDcatApProfileSlug;
            Profiles.Add(healthDcatApProfile);

            var ddiCodebookProfile = LoadEmbeddedProfile("Renbetra.Data.Metadata.Profiles.DdiCodebook.csv");
            ddiCodebookProfile.Label["en"] = "DDI Codebook";
            ddiCodebookProfile.Slug = "DdiCodebook";
            Profiles.Add(ddiCodebookProfile);

            var ddiLifecycleProfile = LoadEmbeddedProfile("Renbetra.Data.Metadata.Profiles.DdiLifecycle.csv");
            ddiLifecycleProfile.Label["en"] = "DDI Lifecycle";
            ddiLifecycleProfile.Slug = "DdiLifecycle";
            Profiles.Add(ddiLifecycleProfile);

            // Assigning through the property also clears the equivalents cache.
            Sssom = Renbetra.Data.Metadata.Sssom.Embedded;
            // Copies the list, so later changes to Profiles do not alter the snapshot; the profile
            // objects themselves are shared.
            _embeddedProfiles = Profiles.ToList();
        }
    }

    private DcTap LoadEmbeddedProfile(string profilePath)
    {
        // Both the resource stream and the reader are disposed when parsing returns, and the CSV
        // is read as UTF-8.
        using var stream = GetEmbeddedResourceStream(profilePath);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return DcTap.LoadDcTapProfile(reader);
    }

    /// <summary>
    /// Looks in the assembly that defines DcTap. A name containing the Catalog.Domain prefix is
    /// also tried with the Metadata prefix; names passed here already carry the Metadata prefix, so
    /// one candidate is tried. If nothing is found, or the assembly is null, it throws
    /// InvalidOperationException.
    /// </summary>
    private static Stream GetEmbeddedResourceStream(string resourcePath)
    {
        var catalogAssembly = Assembly.GetAssembly(typeof(DcTap));
        string[] resourcePaths = resourcePath.Contains("Renbetra.Catalog.Domain.", StringComparison.Ordinal)
            ? [resourcePath, resourcePath.Replace("Renbetra.Catalog.Domain.", "Renbetra.Data.Metadata.", StringComparison.Ordinal)]
            : [resourcePath];
        
        foreach (var candidatePath in resourcePaths.Distinct(StringComparer.Ordinal))
        {
            var stream = catalogAssembly?.GetManifestResourceStream(candidatePath);

            if (stream is not null)
                return stream;
        }

        throw new InvalidOperationException($"Embedded resource '{resourcePath}' was not found.");
    }

    /// <summary>
    /// Pairs a structural-profile property with the shape URI that its value shape resolved to.
    /// </summary>
    public sealed record ReferenceProperty(DcTapProperty Property, string TargetShapeUri);
}
