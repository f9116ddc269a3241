using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GeoJSON.Text.Feature;
using GeoJSON.Text.Geometry;
using Renbetra.Catalog.Domain.Serialization;
using Renbetra.Figures;

namespace Renbetra.Catalog.Domain.Entities
{
    /// <summary>
    /// Represents a property that is a Variable Role.
    /// </summary>
    public class PropertyVariableRole : MetapropertyBase
    {
        /// <summary>
        /// The discriminator strings are the persisted type tags; changing one breaks reading
        /// values already stored under the old tag, and each must be unique among the property
        /// types.
        /// </summary>
        public const string TypeDiscriminatorValue = "variableRole";

        public PropertyVariableRole(string uri) : base(uri) { }
        /// <summary>
        /// Null means no value was given; the role object itself is held by reference and not
        /// copied.
        /// </summary>
        public VariableRole? Value { get; set; }
        /// <summary>
        /// Emptiness is null only, so a value of zero, false, an all-default struct or a default
        /// instant still counts as filled.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    /// <summary>
    /// Represents a property that is a Geographic Role.
    /// </summary>
    public class PropertyGeographicRole : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "geographicRole";

        public PropertyGeographicRole(string uri) : base(uri) { }
        public GeographicRole? Value { get; set; }
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    /// <summary>
    /// Represents a property that is a DateTime with offset.
    /// </summary>
    public class PropertyDateTimeOffset : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "dateTime";

        public PropertyDateTimeOffset(string uri) : base(uri) { }
        /// <summary>
        /// The offset is kept with the instant, so two values for the same moment with different
        /// offsets are distinct values.
        /// </summary>
        public DateTimeOffset? Value { get; set; }
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    /// <summary>
    /// Represents a property that is a 32 bit integer.
    /// </summary>
    public class PropertyInt32 : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "int32";

        public PropertyInt32(string uri) : base(uri) { }
        public int? Value { get; set; }
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    /// <summary>
    /// Represents a property that is a list of Int32
    /// </summary>
    public class PropertyInt32Collection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "int32Collection";

        public PropertyInt32Collection(string uri) : base(uri) { }
        public List<int>? Values { get; set; }
        /// <summary>
        /// A collection with zero elements counts as empty, the same as a null list, so an empty
        /// list and a missing one are not told apart by IsEmpty.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValues(Values);
    }

    /// <summary>
    /// Represents a property that is a 64 bit integer.
    /// </summary>
    public class PropertyInt64 : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "int64";

        public PropertyInt64(string uri) : base(uri) { }
        public long? Value { get; set; }
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    /// <summary>
    /// Represents a property that is a list of Int64
    /// </summary>
    public class PropertyInt64Collection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "int64Collection";

        public PropertyInt64Collection(string uri) : base(uri) { }
        public List<long>? Values { get; set; }
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValues(Values);
    }

    /// <summary>
    /// Represents a property that is a double precision floating point number.
    /// </summary>
    public class PropertyDouble : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "double";

        public PropertyDouble(string uri) : base(uri) { }
        /// <summary>
        /// NaN and infinities are values here, not empty; only null is empty.
        /// </summary>
        public double? Value { get; set; }
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    /// <summary>
    /// Represents a property that is a list of Double precision floating point numbers.
    /// </summary>
    public class PropertyDoubleCollection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "doubleCollection";

        public PropertyDoubleCollection(string uri) : base(uri) { }
        public List<double>? Values { get; set; }
        /// <summary>
        /// A list of only NaN entries still counts as filled.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValues(Values);
    }

    /// <summary>
    /// Represents a property that is a Boolean
    /// </summary>
    public class PropertyBool : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "bool";

        public PropertyBool(string uri) : base(uri) { }
        public bool? Value { get; set; }
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    /// <summary>
    /// Represents a property that is a collection of Booleans
    /// </summary>
    public class PropertyBoolCollection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "boolCollection";

        public PropertyBoolCollection(string uri) : base(uri) { }
        public List<bool>? Values { get; set; }
        /// <summary>
        /// A list holding only false entries still counts as filled.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValues(Values);
    }

    /// <summary>
    /// Represents a property that is a GUID/UUID.
    /// </summary>
    public class PropertyGuid : MetapropertyBase
    {
        /// <summary>
        /// The tag is "uuid" rather than the .NET type name, so it must stay in step with
        /// "uuidCollection" and with stored data.
        /// </summary>
        public const string TypeDiscriminatorValue = "uuid";

        public PropertyGuid(string uri) : base(uri) { }
        public Guid? Value { get; set; }
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    /// <summary>
    /// An identifier of a catalog record and the catalog-record shape that records of the expected
    /// kind use, qualifying a <see cref="Guid"/> record identifier for an entity-reference
    /// metaproperty value.
    /// </summary>
    /// <param name="Value">The identifier of the referenced catalog record.</param>
    /// <param name="ShapeUri">The shape, such as "StudyView" or "CaseView", that records of the
    /// expected kind use. It is null when the link does not fix a shape, as the "Dataset and Geographic
    /// Version" link does not, being satisfied by more than one kind of record.</param>
    public record EntityRef(Guid? Value, string? ShapeUri);

    /// <summary>
    /// Represents a property whose value is entity references, each consisting of an identifier of a
    /// catalog record together with the shape that records of the expected kind use.
    /// </summary>
    public class PropertyEntityReferenceCollection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "entityCollection";

        public PropertyEntityReferenceCollection(string uri) : base(uri) { }
        public List<EntityRef>? Values { get; set; }
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        /// <summary>
        /// Each reference is formatted individually with FormatEntityReference before joining; a
        /// null Values list passes null on to FormatRepresentations.
        /// </summary>
        protected override string ValueRepresentation => FormatRepresentations(Values?.Select(FormatEntityReference));
    }

    /// <summary>
    /// Represents a property whose value is a reference to one entity, each consisting of an identifier
    /// of a catalog record together with the shape that records of the expected kind use. This is
    /// distinct from <see cref="PropertyEntityReferenceCollection"/>, which represents an ordered
    /// collection of entity references.
    /// </summary>
    public class PropertyEntityReference : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "entity";

        public PropertyEntityReference(string uri) : base(uri) { }
        public Guid? Value { get; set; }
        public string? ShapeUri { get; set; }
        /// <summary>
        /// Only the identifier decides emptiness; a ShapeUri set with no Value still leaves the
        /// property empty.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        /// <summary>
        /// The shape text is appended even when Value is null, so an empty reference still formats
        /// with the shape or "unknown shape" after FormatValue's null text.
        /// </summary>
        protected override string ValueRepresentation => FormatValue(Value) + $" ({ShapeUri ?? "unknown shape"})";
    }

    /// <summary>
    /// A concept carried by a concept value: a code and label drawn from a controlled
    /// vocabulary, identified by the scheme that defines its meaning. Its notation and its label
    /// <b>translations</b> are located by asking the scheme itself, which carries the authority's own
    /// identifier.
    /// </summary>
    public sealed class ConceptValue
    {
        /// <summary>The concept's URI, when it has one. Some concepts are notation-only and have no URI.</summary>
        public string? Uri { get; set; }

        /// <summary>
        /// The code the authority publishes for the concept. It is located by asking the scheme which
        /// property it published the code under, rather than by the domain holding an ontology
        /// identifier for it.
        /// </summary>
        public string? Notation { get; set; }

        /// <summary>
        /// The concept's label, per language, located by asking the scheme which property the
        /// authority publishes labels under.
        /// </summary>
        /// <remarks>
        /// The language keys use the same convention as <see cref="CatalogRecord.Title"/>: one with
        /// sub-tags strips to its base subtag, so "de-DE" is stored and found as "de", while a
        /// distinct three-letter language code is stored as it is written and looked up under the
        /// same spelling.
        /// </remarks>
        public Dictionary<string, string>? Label { get; set; }

        /// <summary>
        /// The scheme that defines the concept: its URI, and the record it locates the concept's
        /// meaning through. For a value read from the catalog this is the scheme's own identifier,
        /// carried with it, which <see cref="Metaproperty{T}.Semantics"/> is not.
        /// </summary>
        public string? SchemeUri { get; set; }

        /// <summary>The scheme's title, kept so that a caller can show what the authority is without following the URI.</summary>
        public string? SchemeTitle { get; set; }

        /// <summary>True when the value carries neither a URI nor a notation nor a label, that is, nothing.</summary>
        [JsonIgnore]
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(Uri) &&
            string.IsNullOrWhiteSpace(Notation) &&
            !HasLabel;

        /// <summary>True when the value carries a label in at least one language.</summary>
        [JsonIgnore]
        public bool HasLabel =>
            Label is not null && Label.Values.Any(text => !string.IsNullOrWhiteSpace(text));

        /// <summary>
        /// True when the value is a term from a controlled list, rather than free text: it names the
        /// scheme it comes from, and it has either the concept's URI or its notation.
        /// </summary>
        [JsonIgnore]
        public bool IsControlled =>
            !string.IsNullOrWhiteSpace(SchemeUri) &&
            (!string.IsNullOrWhiteSpace(Uri) || !string.IsNullOrWhiteSpace(Notation));

        /// <summary>
        /// The label to display for a language, preferring the requested language, then English, then
        /// any label that is present, then the notation, then the URI.
        /// </summary>
        public string Text(string language)
        {
            // Fallback order: the requested language, then "en", then the first non-blank label in
            // dictionary order, then Notation, then Uri, then the empty string. A blank label is
            // never returned; a blank entry is skipped as if it were absent.
            if (Label is not null)
            {
                // The lookup is by exact key, so the caller must pass the same normalized key the
                // dictionary is stored under; "de-DE" does not match a label stored as "de".
                if (Label.TryGetValue(language, out string? preferred) && !string.IsNullOrWhiteSpace(preferred))
                {
                    return preferred;
                }
                if (Label.TryGetValue("en", out string? english) && !string.IsNullOrWhiteSpace(english))
                {
                    return english;
                }
                // Dictionary enumeration order is not defined as insertion order by contract, so
                // which language wins here is not fixed when several non-blank labels exist and
                // neither the requested language nor English is present.
                string? anyLanguage = Label.Values.FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
                if (anyLanguage is not null)
                {
                    return anyLanguage;
                }
            }

            // Only null is skipped here, not blank text: a Notation of "" or whitespace is
            // returned in preference to a non-blank Uri, even though IsEmpty treats such a
            // notation as absent.
            return Notation ?? Uri ?? string.Empty;
        }

        public override string ToString()
        {
            // Always renders through the English fallback chain, so the text is
            // language-independent. For a concept with no label, notation "A1" and no scheme, this
            // gives "A1 [A1] (no scheme)".
            return $"{Text("en")} [{Notation ?? Uri ?? "free text"}] ({SchemeUri ?? "no scheme"})";
        }
    }

    /// <summary>
    /// Represents a property whose value is a single concept from a controlled vocabulary.
    /// </summary>
    public class PropertyConcept : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "concept";

        public PropertyConcept(string uri) : base(uri) { }
        public ConceptValue? Value { get; set; }
        /// <summary>
        /// A concept value that exists but carries no URI, notation or label counts as empty, so an
        /// empty ConceptValue object never makes the property look filled.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Value == null || Value.IsEmpty;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    /// <summary>
    /// Represents a property whose value is a collection of concepts, each from a controlled
    /// vocabulary or carrying its own free text.
    /// </summary>
    /// <remarks>
    /// Each concept is a separate <see cref="ConceptValue"/>, identified by the scheme that defines
    /// it, so a record's collection of concepts can mix concepts drawn from different authorities.
    /// </remarks>
    public class PropertyConceptCollection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "conceptCollection";

        public PropertyConceptCollection(string uri) : base(uri) { }
        public List<ConceptValue>? Values { get; set; }
        /// <summary>
        /// Unlike the other collection properties, an empty list and a list whose every concept is
        /// itself empty both count as empty, while null members of the list are not tolerated and
        /// would throw on value.IsEmpty. A list with one empty and one non-empty concept is not
        /// empty.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.All(value => value.IsEmpty);
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValues(Values);
    }

    /// <summary>
    /// Represents a property that is a collection of GUIDs.
    /// </summary>
    public class PropertyGuidCollection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "uuidCollection";

        public PropertyGuidCollection(string uri) : base(uri) { }
        public List<Guid>? Values { get; set; }
        /// <summary>
        /// Guid.Empty entries count as members, so a list of them is not empty.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValues(Values);
    }

    /// <summary>
    /// Represents a property whose value is a single ISO 8601 temporal expression, such as a date or datetime.
    /// </summary>
    public class PropertyIso8601 : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "iso8601";

        public PropertyIso8601(string uri) : base(uri) { }
        public Iso8601TemporalExpression? Value { get; set; }
        /// <summary>
        /// Emptiness is null only; whether the expression is well formed is not checked here.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    /// <summary>
    /// Represents a property whose value is a collection of ISO 8601 temporal expressions.
    /// </summary>
    public class PropertyIso8601Collection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "iso8601Collection";

        public PropertyIso8601Collection(string uri) : base(uri) { }
        public List<Iso8601TemporalExpression>? Values { get; set; }
        /// <summary>
        /// Only a null or zero-length list is empty; the expressions in it are not inspected.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValues(Values);
    }

    public class PropertyGeo : MetapropertyBase {

        public const string TypeDiscriminatorValue = "geo";

        public PropertyGeo(string uri) : base(uri) { }
        public Feature? Value { get; set; }
        /// <summary>
        /// Only a null feature counts as empty; a feature with no geometry or no properties is
        /// still a value.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }
    public class PropertyGeoCollection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "geoCollection";

        public PropertyGeoCollection(string uri) : base(uri) { }
        public List<Feature>? Values { get; set; }
        /// <summary>
        /// A list holding only features with no geometry is still not empty; only a null or
        /// zero-length list is.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValues(Values);
    }
    public class PropertyChecksum : MetapropertyBase {
        public const string TypeDiscriminatorValue = "checksum";

        public PropertyChecksum(string uri) : base(uri) { }
        public Checksum? Value {get;set;}
        /// <summary>
        /// A checksum object counts as a value whatever its content; only null is empty.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    public class PropertyChecksumCollection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "checksumCollection";

        public PropertyChecksumCollection(string uri) : base(uri) { }
        /// <summary>
        /// Duplicate checksums are kept as separate members; only a null or zero-length list is
        /// empty.
        /// </summary>
        public List<Checksum>? Values { get; set; }
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValues(Values);
    }

    public class PropertySummaryStatistics : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "summaryStatistics";

        public PropertySummaryStatistics(string uri) : base(uri) { }
        public SummaryStatistics? Value { get; set; }
        /// <summary>
        /// Statistics with no figures filled in still count as a value; only null is empty.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValue(Value);
    }

    public class PropertySummaryStatisticsCollection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "summaryStatisticsCollection";

        public PropertySummaryStatisticsCollection(string uri) : base(uri) { }
        /// <summary>
        /// Only a null or zero-length list is empty; the statistics in it are not inspected.
        /// </summary>
        public List<SummaryStatistics>? Values { get; set; }
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        protected override string ValueRepresentation => FormatValues(Values);
    }


    /// <summary>
    /// Stores a <see cref="FigureDefinition"/> as the value of one metaproperty. The
    /// figure is serialized with the <see cref="FigureDefinition"/> type discriminator
    /// rather than .NET's polymorphic discriminator, by handing the type resolver the
    /// concrete type (see <see cref="JsonMetadataSerializer.ForValueWrapper"/>).
    /// </summary>
    public class PropertyFigureDefinition : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "figureDefinition";

        public PropertyFigureDefinition(string uri) : base(uri) { }
        public FigureDefinition? Value { get; set; }
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        /// <summary>
        /// Summarizes only the figure's Mode and Type rather than the full definition, so the
        /// representation stays short; a null Value gives the literal "null".
        /// </summary>
        protected override string ValueRepresentation => Value != null
            ? $"figure({Value.Mode}/{Value.Type})"
            : "null";
    }

    /// <summary>
    /// Stores a <see cref="WorkbookDefinition"/> as the value of one metaproperty.
    /// Uses the <see cref="JsonMetadataSerializer"/> custom converter, so the same
    /// type's polymorphic provenance members are not also given the polymorphic
    /// discriminator.
    /// </summary>
    public class PropertyWorkbookDefinition : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "workbookDefinition";

        public PropertyWorkbookDefinition(string uri) : base(uri) { }
        public WorkbookDefinition? Value { get; set; }
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        /// <summary>
        /// Summarizes only the Layout, so two workbooks with the same layout describe themselves
        /// identically.
        /// </summary>
        protected override string ValueRepresentation => Value != null
            ? $"workbook({Value.Layout})"
            : "null";
    }

    /// <summary>
    /// Represents a property that is a single inline entity: an embedded catalog
    /// record in the subject shape with no RecordState and no record of its own.
    /// Such a value is alternative key information for one entity (for example a
    /// country or an individual) rather than a link to a catalog record, and it may
    /// carry its own metaproperties exactly as the project root does. Inline
    /// entities do not nest.
    /// </summary>
    public class PropertyInlineEntity : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "inlineEntity";

        public PropertyInlineEntity(string uri) : base(uri) { }
        public InlineEntity? Value { get; set; }
        /// <summary>
        /// An inline entity with no metaproperties of its own is still a value; only null is empty.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Value == null;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        /// <summary>
        /// Uses the inline-entity formatter rather than FormatValue, so an embedded entity is
        /// described through its own content instead of a default text.
        /// </summary>
        protected override string ValueRepresentation => FormatInlineEntity(Value);
    }

    /// <summary>
    /// Represents a property whose value is an ordered collection of inline
    /// entities. This is the repeatable counterpart of
    /// <see cref="PropertyInlineEntity"/>; because its members are unnamed
    /// references, one member may appear any number of times, such as an
    /// individual appearing as both mother and child.
    /// </summary>
    public class PropertyInlineEntityCollection : MetapropertyBase
    {
        public const string TypeDiscriminatorValue = "inlineEntityCollection";

        public PropertyInlineEntityCollection(string uri) : base(uri) { }
        public List<InlineEntity>? Values { get; set; }
        /// <summary>
        /// Repeated entities are allowed, and only a null or zero-length list is empty.
        /// </summary>
        [JsonIgnore] public override bool IsEmpty => Values == null || Values.Count == 0;
        protected override string TypeDiscriminator => TypeDiscriminatorValue;
        /// <summary>
        /// Formats each inline entity with FormatInlineEntity; the same entity may appear more than
        /// once, and each occurrence is formatted in list order.
        /// </summary>
        protected override string ValueRepresentation =>
            FormatRepresentations(Values?.Select(FormatInlineEntity));
    }
}
