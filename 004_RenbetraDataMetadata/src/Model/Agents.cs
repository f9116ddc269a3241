/*
 * Defines the agent types of the metadata model, a person and an organization, with serialization
 * through System.Text.Json. Each public value property reads and writes a matching wrapper object
 * that carries a fixed property IRI, so the JSON view and the wrappers hold the same value. Each
 * constructor registers its wrappers in BuiltInProperties. The polymorphism attributes on Agent
 * let a value typed as Agent round-trip as the right subclass.
 */
using System.Text.Json.Serialization;
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Data.Metadata.Model;

/// <summary>
/// The discriminator strings are written when an Agent-typed value is serialized and are used on
/// deserialization to choose Person or Organization, so renaming them breaks reading existing JSON.
/// </summary>
[JsonDerivedType(typeof(Organization), "Organization")]
[JsonDerivedType(typeof(Person), "Person")]
public abstract class Agent : Entity
{
    protected Agent()
    {
    }
}

public class Person : Agent
{
    /// <summary>
    /// The wrappers are hidden from JSON, and the plain string properties below are serialized in
    /// their place. Each IRI is the prefix followed by the member name after
    /// Extensions.ToCamelCase, so renaming a property also changes its IRI.
    /// </summary>
    [JsonIgnore]
    public PropertyString NameProperty { get; } = new("https://schema.org/" + Extensions.ToCamelCase(nameof(Name)));

    [JsonIgnore]
    public PropertyString GivenNameProperty { get; } = new("https://schema.org/" + Extensions.ToCamelCase(nameof(GivenName)));

    [JsonIgnore]
    public PropertyString FamilyNameProperty { get; } = new("https://schema.org/" + Extensions.ToCamelCase(nameof(FamilyName)));

    [JsonIgnore]
    public PropertyString HonorificPrefixProperty { get; } = new("https://schema.org/" + Extensions.ToCamelCase(nameof(HonorificPrefix)));

    [JsonIgnore]
    public PropertyString HonorificSuffixProperty { get; } = new("https://schema.org/" + Extensions.ToCamelCase(nameof(HonorificSuffix)));

    [JsonIgnore]
    public PropertyString EmailProperty { get; } = new("https://schema.org/" + Extensions.ToCamelCase(nameof(Email)));

    /// <summary>
    /// Unlike the other Person properties, Orcid takes its IRI prefix from the datadoc namespace
    /// and not from schema.org.
    /// </summary>
    [JsonIgnore]
    public PropertyString OrcidProperty { get; } = new("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Orcid)));

    public Person()
    {
        // Registration follows the alphabetical order of the member names, not their declaration
        // order.
        BuiltInProperties =
        [
            EmailProperty,
            FamilyNameProperty,
            GivenNameProperty,
            HonorificPrefixProperty,
            HonorificSuffixProperty,
            NameProperty,
            OrcidProperty
        ];
    }

    /// <summary>
    /// Hidden from JSON because the derived-type discriminator already records which kind of agent
    /// this is.
    /// </summary>
    [JsonIgnore]
    public override ProfileShape ProfileShape => ProfileShape.Person;

    /// <summary>
    /// A null value is left out of the JSON output. The getter and setter go straight through
    /// NameProperty.Value, so nothing is stored on Person itself.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name {
        get { return this.NameProperty.Value; }
        set { this.NameProperty.Value = value; }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GivenName {
        get { return this.GivenNameProperty.Value; }
        set { this.GivenNameProperty.Value = value; }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyName {
        get { return this.FamilyNameProperty.Value; }
        set { this.FamilyNameProperty.Value = value; }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HonorificPrefix {
        get { return this.HonorificPrefixProperty.Value; }
        set { this.HonorificPrefixProperty.Value = value; }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HonorificSuffix {
        get { return this.HonorificSuffixProperty.Value; }
        set { this.HonorificSuffixProperty.Value = value; }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Email {
        get { return this.EmailProperty.Value; }
        set { this.EmailProperty.Value = value; }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Orcid {
        get { return this.OrcidProperty.Value; }
        set { this.OrcidProperty.Value = value; }
    }
}

/// <summary>
/// Unlike Person, the organization's names are language-keyed dictionaries, while its links are
/// single URL values.
/// </summary>
public class Organization : Agent
{
    [JsonIgnore]
    public PropertyLangStringCollection NameProperty { get; } = new("https://schema.org/" + Extensions.ToCamelCase(nameof(Name)));

    [JsonIgnore]
    public PropertyLangStringCollection LegalNameProperty { get; } = new("https://schema.org/" + Extensions.ToCamelCase(nameof(LegalName)));

    [JsonIgnore]
    public PropertyUrl LogoProperty { get; } = new("https://schema.org/" + Extensions.ToCamelCase(nameof(Logo)));

    [JsonIgnore]
    public PropertyUrl UrlProperty { get; } = new("https://schema.org/" + Extensions.ToCamelCase(nameof(Url)));

    /// <summary>
    /// RorId uses the datadoc namespace, and its wrapper is a URL property rather than a plain
    /// string.
    /// </summary>
    [JsonIgnore]
    public PropertyUrl RorIdProperty { get; } = new("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(RorId)));

    public Organization()
    {
        // This list is also alphabetical by member name.
        BuiltInProperties =
        [
            LegalNameProperty,
            LogoProperty,
            NameProperty,
            RorIdProperty,
            UrlProperty
        ];
    }

    [JsonIgnore]
    public override ProfileShape ProfileShape => ProfileShape.Organization;

    /// <summary>
    /// Name and LegalName have no WhenWritingNull condition, so under default serializer options a
    /// null dictionary is written as an explicit null rather than being omitted.
    /// </summary>
    public Dictionary<string, string>? Name {
        get { return this.NameProperty.Values; }
        set { this.NameProperty.Values = value; }
    }

    public Dictionary<string, string>? LegalName {
        get { return this.LegalNameProperty.Values; }
        set { this.LegalNameProperty.Values = value; }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Logo {
        get { return this.LogoProperty.Value; }
        set { this.LogoProperty.Value = value; }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Url {
        get { return this.UrlProperty.Value; }
        set { this.UrlProperty.Value = value; }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RorId {
        get { return this.RorIdProperty.Value; }
        set { this.RorIdProperty.Value = value; }
    }
}
