using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Serializer : Ddi32Base
{
    /// <summary>
    /// Retrieves the URN of an item in the form: urn:ddi:{agencyId}:{id}:{version}
    /// </summary>
    public static string GetItemUrn(IdentifierTriple item)
    {
        // A null triple yields a null URN rather than throwing.
        if (item == null)
        {
            return null;
        }

        return GetItemUrn(item.AgencyId, item.Identifier, item.Version);
    }


    /// <summary>
    /// No null check here, unlike the public overload; a null item throws when its properties are
    /// read.
    /// </summary>
    private static string GetItemUrn(IVersionable item)
    {
        return GetItemUrn(item.AgencyId, item.Identifier, item.Version);
    }


    private static string GetItemUrn(string agency, Guid identifier, long version)
    {
        // Guid.ToString() uses the default "D" format, so the identifier appears as lowercase
        // hyphenated hex, for example urn:ddi:agency:xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx:1.
        return $"urn:ddi:{agency}:{identifier.ToString()}:{version}";
    }



    private XElement GetAggregationVariables(VariableSet item, IVersionable parent)
    {
        if (item == null)
        {
            return null;
        }

        // Without at least one dependent variable no AggregationVariables element is produced and
        // the call returns null, which LINQ to XML ignores when added to a parent.
        if (item.DependentVariables.Count < 1)
        {
            Logger.Instance.Log.Debug("Attempted to save Aggregation Variables without Dependent Variable");
            return null;
        }

        return new XElement(NamespaceDataCollection + "AggregationVariables",
            GetIdentityElements(item, parent.AgencyId, parent.Version),
            GetCustomFields(item, true),
            GetReferenceTypes(NamespaceDataCollection + "IndependentVariableReference", item.IndependentVariables),
            GetReferenceTypes(NamespaceDataCollection + "DependentVariableReference", item.DependentVariables)
        );
    }


    private IEnumerable<XElement> GetCommands(SourceCodeCollection item, IVersionable parent)
    {
        // An empty collection yields no Command elements; each source code entry becomes one
        // Command with its language, parameters, bindings and content in that order.
        if (item.Count == 0)
        {
            yield break;
        }

        foreach (var code in item)
        {
            yield return
            new XElement(NamespaceReusable + "Command",
                new XElement(NamespaceReusable + "ProgramLanguage", code.Language),
                GetParameters(NamespaceReusable + "InParameter", code.InParameters, parent),
                GetParameters(NamespaceReusable + "OutParameter", code.OutParameters, parent),
                GetBindings(code.Bindings),
                new XElement(NamespaceReusable + "CommandContent", code.Code)
            );
        }
    }


    private XElement GetCommandCode(XName name, Condition item, IVersionable parent)
    {
        if (item == null)
        {
            return null;
        }

        // Null SourceCodeExpressions together with an empty description yields no element at all.
        // A non-null but empty expression collection with an empty description still produces the
        // wrapper element.
        if (item.SourceCodeExpressions == null && item.Description.IsEmpty)
        {
            return null;
        }

        var element = new XElement(name);
        element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

        // Add inline commands. Reference commands should already
        // have been added to the owning document.
        if (item.SourceCodeExpressions != null && item.SourceCodeExpressions.Count > 0)
        {
            element.Add(GetCommands(item.SourceCodeExpressions, parent));
        }

        return element;
    }

    public string GetXmlDecimal(double value)
    {
        // The custom format keeps up to 24 fractional digits and drops trailing zeros, and the
        // invariant culture always writes a period as the decimal separator; for example 2.50
        // becomes "2.5" and 3.0 becomes "3". Values too large or small for fixed notation are
        // still written in plain digits rather than exponent form.
        var text = value.ToString("0.########################", CultureInfo.InvariantCulture);
        return text;
    }


    public XElement Serialize(VariableStatistic item)
    {
        var element = new XElement(NamespacePhysicalInstance + "VariableStatistics", GetIdentityElements(item));

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        if (item.VariableReference != null)
        {
            element.Add(GetReferenceType(NamespaceReusable + "VariableReference", item.VariableReference));
        }

        // Null counts are omitted, and adding a null to an XElement is a no-op.
        element.Add(item.TotalResponses == null ? null : new XElement(NamespacePhysicalInstance + "TotalResponses", item.TotalResponses.Value));
        element.Add(GetReferenceType(NamespaceReusable + "WeightVariableReference", item.WeightVariable));

        var statisticElementName = "Statistic";

        // Schema 3.3 names the numeric statistic element StatisticDouble, while 3.2 uses
        // Statistic; this one name is reused for both summary and category statistics below.
        if (this.SchemaVersion == DdiSchemaVersion.DDI33)
        {
            statisticElementName = "StatisticDouble";
        }

        // Add all summary statistics
        foreach (var statistic in item.SummaryStatistics)
        {
            element.Add(
                new XElement(NamespacePhysicalInstance + "SummaryStatistic",
                    GetCodeValueType(NamespacePhysicalInstance + "TypeOfSummaryStatistic", statistic.SummaryStatisticType, false),
                    new XElement(NamespacePhysicalInstance + statisticElementName,
                        GetXmlDecimal(statistic.Value),
                        new XAttribute("isWeighted", statistic.IsWeighted))));
        }

        // Add all unfiltered category statistics (if any exist).
        if (item.UnfilteredCategoryStatistics.Count > 0)
        {
            var categorySummaryStatistics = new XElement(NamespacePhysicalInstance + "UnfilteredCategoryStatistics");
            foreach (var categoryStatistics in item.UnfilteredCategoryStatistics)
            {
                // A category with no statistics is skipped, so no empty VariableCategory is
                // written. If every category is empty, an empty UnfilteredCategoryStatistics
                // element is still added because the outer check only counts categories.
                if (categoryStatistics.Statistics.Count == 0)
                {
                    continue;
                }

                var xmlStatistics =
                    new XElement(NamespacePhysicalInstance + "VariableCategory",
                        new XElement(NamespacePhysicalInstance + "CategoryValue", new XElement(NamespaceReusable + "Value", categoryStatistics.CategoryValue)),
                        from x in categoryStatistics.Statistics
                        select new XElement(NamespacePhysicalInstance + "CategoryStatistic",
                            GetCodeValueType(NamespacePhysicalInstance + "TypeOfCategoryStatistic", x.CategoryStatisticType, false),
                            new XElement(NamespacePhysicalInstance + statisticElementName,
                                GetXmlDecimal(x.Value),
                                new XAttribute("isWeighted", x.IsWeighted)))
                    );
                categorySummaryStatistics.Add(xmlStatistics);
            }

            element.Add(categorySummaryStatistics);
        }

        return element;
    }


    public XElement Serialize(ConceptScheme item)
    {
        var element = new XElement(NamespaceConcept + "ConceptScheme", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceConcept + "ConceptSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(
            GetReferenceOrInline(item.Concepts,
                x => GetReferenceType(NamespaceReusable + "ConceptReference", x),
                x => Serialize(x))
        );

        element.Add(
            GetReferenceOrInline(item.ConceptGroups,
                x => GetReferenceType(NamespaceConcept + "ConceptGroupReference", x),
                x => Serialize(x)
            )
        );

        return element;
    }



    public XElement Serialize(ManagedRepresentationScheme item)
    {
        var element = new XElement(NamespaceReusable + "ManagedRepresentationScheme", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedRepresentationSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        // Won't always process these things in the correct order as they are inline items.
        foreach (var child in item.ManagedRepresentations)
        {
            // Each managed representation is dispatched on ItemType and cast to its concrete type
            // for inline output; an item whose ItemType matches none of these branches is silently
            // left out. Under a concise bounded description only a typed reference is written
            // instead.
            if (child.ItemType == DdiItemType.ManagedMissingValuesRepresentation)
            {
                if (UseConciseBoundedDescription)
                {
                    element.Add(GetReferenceType(NamespaceReusable + "ManagedMissingValuesRepresentationReference", child));
                }
                else
                {
                    element.Add(Serialize((ManagedMissingValuesRepresentation) child));
                }
            }
            else if (child.ItemType == DdiItemType.ManagedDateTimeRepresentation)
            {
                if (UseConciseBoundedDescription)
                {
                    element.Add(GetReferenceType(NamespaceReusable + "ManagedDateTimeRepresentationReference", child));
                }
                else
                {
                    element.Add(Serialize((ManagedDateTimeRepresentation) child));
                }
            }
            else if (child.ItemType == DdiItemType.ManagedNumericRepresentation)
            {
                if (UseConciseBoundedDescription)
                {
                    element.Add(GetReferenceType(NamespaceReusable + "ManagedNumericRepresentationReference", child));
                }
                else
                {
                    element.Add(Serialize((ManagedNumericRepresentation) child));
                }
            }
            else if (child.ItemType == DdiItemType.ManagedScaleRepresentation)
            {
                if (UseConciseBoundedDescription)
                {
                    element.Add(GetReferenceType(NamespaceReusable + "ManagedScaleRepresentationReference", child));
                }
                else
                {
                    element.Add(Serialize((ManagedScaleRepresentation) child));
                }
            }
            else if (child.ItemType == DdiItemType.ManagedTextRepresentation)
            {
                if (UseConciseBoundedDescription)
                {
                    element.Add(GetReferenceType(NamespaceReusable + "ManagedTextRepresentationReference", child));
                }
                else
                {
                    element.Add(Serialize((ManagedTextRepresentation) child));
                }
            }
        }

        element.Add(
            GetReferenceOrInline(item.ManagedRepresentationGroups,
                x => GetReferenceType(NamespaceReusable + "ManagedRepresentationGroupReference", x),
                x => Serialize(x)
            )
        );

        return element;
    }


    public XElement Serialize(UniverseScheme item)
    {
        var element = new XElement(NamespaceConcept + "UniverseScheme", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceConcept + "UniverseSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(
            GetReferenceOrInline(item.Universes,
                x => GetReferenceType(NamespaceReusable + "UniverseReference", x),
                x => Serialize(x))
        );

        element.Add(
            GetReferenceOrInline(item.UniverseGroups,
                x => GetReferenceType(NamespaceConcept + "UniverseGroupReference", x),
                x => Serialize(x)
            )
        );

        return element;
    }

    public XElement Serialize(Universe item)
    {
        var element = new XElement(NamespaceConcept + "Universe", GetIdentityElements(item));

        // The attribute is written only when the universe is exclusive, so an inclusive universe
        // relies on the schema default.
        if (item.IsInclusive == false)
        {
            element.Add(new XAttribute("isInclusive", item.IsInclusive));
        }

        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceConcept + "UniverseName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        // The defining concept reference lives in the Concept namespace for 3.2 and in the
        // Reusable namespace for 3.3; any other schema version writes no defining concept
        // reference.
        if (this.SchemaVersion == DdiSchemaVersion.DDI32)
        {
            element.Add(GetReferenceType(NamespaceConcept + "DefiningConceptReference", item.DefiningConcept));
        }
        else if (this.SchemaVersion == DdiSchemaVersion.DDI33)
        {
            element.Add(GetReferenceType(NamespaceReusable + "DefiningConceptReference", item.DefiningConcept));
        }

        element.Add(GetReferenceTypes(NamespaceConcept + "SubUniverseClassReference", item.SubUniverses));
        return element;
    }


    public XElement Serialize(UniverseGroup item)
    {
        var itemName = "Universe";

        var element = this.SerializeGroupBase(item, NamespaceConcept, itemName);
        // Group item references sit in the Reusable namespace while child group references use the
        // Concept namespace.
        element.Add(GetReferenceTypes(NamespaceReusable + $"{itemName}Reference", item.Items));
        element.Add(GetReferenceTypes(NamespaceConcept + $"{itemName}GroupReference", item.ChildGroups));

        return element;
    }


    public XElement Serialize(GeographicLocation item)
    {
        var element = new XElement(NamespaceReusable + "GeographicLocation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "GeographicLocationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(GetStructuredString(NamespaceReusable + "GeographicLevelDescription", item.GeographicLevelDescription));

        element.Add(GetLocationValue(item.LocationValue, item));
        return element;
    }


    public XElement Serialize(GeographicLocationScheme item)
    {
        var element = new XElement(NamespaceConcept + "GeographicLocationScheme", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceConcept + "GeographicLocationSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(
            GetReferenceOrInline(item.GeographicLocations,
                x => GetReferenceType(NamespaceReusable + "GeographicLocationReference", x),
                x => Serialize(x))
        );

        return element;
    }


    public XElement Serialize(ConceptGroup item)
    {
        var itemName = "Concept";

        var element = this.SerializeGroupBase(item, NamespaceConcept, itemName);
        element.Add(GetReferenceTypes(NamespaceReusable + $"{itemName}Reference", item.Items));
        element.Add(GetReferenceTypes(NamespaceConcept + $"{itemName}GroupReference", item.ChildGroups));

        return element;
    }

    public XElement Serialize(ManagedMissingValuesRepresentation item)
    {
        var element = new XElement(NamespaceReusable + "ManagedMissingValuesRepresentation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedMissingValuesRepresentationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        // Only CodeDomain entries become missing code representations; other kinds of missing
        // representation are not written.
        foreach (var code in item.MissingRepresentations.OfType<CodeDomain>())
        {
            element.Add(GetMissingCodeRepresentationType(code));
        }

        return element;
    }

    public XElement Serialize(ManagedTextRepresentation item)
    {
        var element = new XElement(NamespaceReusable + "ManagedTextRepresentation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedTextRepresentationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(
            item.MaxLength == null ? null : new XAttribute("maxLength", item.MaxLength.Value),
            item.MinLength == null ? null : new XAttribute("minLength", item.MinLength.Value),
            string.IsNullOrWhiteSpace(item.Regex) ? null : new XAttribute("regExp", item.Regex)
        );

        if (item.ClassificationLevel != CategoryRelation.NotApplicable)
        {
            // The enum member name is written verbatim as the attribute value; NotApplicable means
            // the attribute is omitted.
            element.Add(new XAttribute("classificationLevel", Enum.GetName(typeof(CategoryRelation), item.ClassificationLevel)));
        }

        element.Add(GetCodeValueType(NamespaceReusable + "RecommendedDataType", item.RecommendedDataType, false));
        element.Add(GetCodeValueType(NamespaceReusable + "GenericOutputFormat", item.GenericOutputFormat, false));
        return element;
    }


    public XElement Serialize(ManagedScaleRepresentation item)
    {
        var element = new XElement(NamespaceReusable + "ManagedScaleRepresentation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedScaleRepresentationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(GetCodeValueType(NamespaceReusable + "RecommendedDataType", item.RecommendedDataType, false));
        element.Add(GetCodeValueType(NamespaceReusable + "GenericOutputFormat", item.GenericOutputFormat, false));

        if (item.ClassificationLevel != CategoryRelation.NotApplicable)
        {
            element.Add(new XAttribute("classificationLevel", Enum.GetName(typeof(CategoryRelation), item.ClassificationLevel)));
        }

        // Dimension
        element.Add(
            new XElement(NamespaceReusable + "ScaleDimension",
                // Range
                new XElement(NamespaceReusable + "NumberRange",
                    item.Low == null ? null : new XElement(NamespaceReusable + "Low", item.Low.Value),
                    item.High == null ? null : new XElement(NamespaceReusable + "High", item.High.Value)
                ),
                // Anchors
                from x in item.Anchors
                select new XElement(NamespaceReusable + "Anchor",
                    (x.Value == null) ? null : new XAttribute("value", x.Value.Value),
                    GetReferenceType(NamespaceReusable + "CategoryReference", x.Category)
                ),
                // Increments
                (item.MarkedIncrement == null) ? null : new XElement(NamespaceReusable + "MarkedIncrement", new XAttribute("increment", item.MarkedIncrement.Value)),
                (item.ValueIncrement == null) ? null : new XElement(NamespaceReusable + "ValueIncrement", new XAttribute("increment", item.ValueIncrement))
            )
        );

        element.Add(GetCodeValueType(NamespaceReusable + "DisplayLayout", item.DisplayLayout, false));

        return element;
    }


    public XElement Serialize(ManagedNumericRepresentation item)
    {
        var element = new XElement(NamespaceReusable + "ManagedNumericRepresentation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedNumericRepresentationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        // Interval is converted to a whole number with Convert.ToInt64, which rounds to the
        // nearest integer with ties to even, so 2.5 becomes 2 and 3.5 becomes 4; a value outside
        // the Int64 range throws OverflowException.
        element.Add(
            item.Scale == null ? null : new XAttribute("scale", item.Scale.Value),
            item.DecimalPositions == null ? null : new XAttribute("decimalPositions", item.DecimalPositions.Value),
            item.Interval == null ? null : new XAttribute("interval", Convert.ToInt64(item.Interval.Value))
        );

        if (item.ClassificationLevel != CategoryRelation.NotApplicable)
        {
            element.Add(new XAttribute("classificationLevel", Enum.GetName(typeof(CategoryRelation), item.ClassificationLevel)));
        }

        element.Add(GetCodeValueType(NamespaceReusable + "RecommendedDataType", item.RecommendedDataType, false));
        element.Add(GetCodeValueType(NamespaceReusable + "GenericOutputFormat", item.GenericOutputFormat, false));

        // NumberRange is added only when at least one bound exists; each bound carries its own
        // isInclusive flag.
        if (item.Low != null || item.High != null)
        {
            element.Add(
                new XElement(NamespaceReusable + "NumberRange",
                    item.Low == null ? null : new XElement(NamespaceReusable + "Low", new XAttribute("isInclusive", item.InclusiveLow), item.Low.Value),
                    item.High == null ? null : new XElement(NamespaceReusable + "High", new XAttribute("isInclusive", item.InclusiveHigh), item.High.Value)
                )
            );
        }

        element.Add(GetCodeValueType(NamespaceReusable + "NumericTypeCode", item.NumericType, false));

        return element;
    }

    public XElement Serialize(ManagedDateTimeRepresentation item)
    {
        var element = new XElement(NamespaceReusable + "ManagedDateTimeRepresentation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedDateTimeRepresentationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        if (item.ClassificationLevel != CategoryRelation.NotApplicable)
        {
            element.Add(new XAttribute("classificationLevel", Enum.GetName(typeof(CategoryRelation), item.ClassificationLevel)));
        }

        element.Add(GetCodeValueType(NamespaceReusable + "RecommendedDataType", item.RecommendedDataType, false));
        element.Add(GetCodeValueType(NamespaceReusable + "GenericOutputFormat", item.GenericOutputFormat, false));
        element.Add(string.IsNullOrWhiteSpace(item.DateFormat) ? null : new XElement(NamespaceReusable + "DateFieldFormat", item.DateFormat));

        // When no date type code is produced, "Date" is written so the element is always present.
        var el = GetCodeValueType(NamespaceReusable + "DateTypeCode", item.DateTimeType, false)
                 ?? new XElement(NamespaceReusable + "DateTypeCode", "Date");

        element.Add(el);

        return element;
    }

    public XElement Serialize(ManagedRepresentationGroup item)
    {
        var itemName = "ManagedRepresentation";

        var element = this.SerializeGroupBase(item, NamespaceReusable, itemName);
        // Group members are all written as ManagedMissingValuesRepresentationReference regardless
        // of their actual representation type.
        element.Add(GetReferenceTypes(NamespaceReusable + "ManagedMissingValuesRepresentationReference", item.Items));
        element.Add(GetReferenceTypes(NamespaceReusable + $"{itemName}GroupReference", item.ChildGroups));
        return element;
    }


    public XElement Serialize(CategoryGroup item)
    {
        var itemName = "Category";

        var element = this.SerializeGroupBase(item, NamespaceLogical, itemName);
        element.Add(GetReferenceTypes(NamespaceReusable + $"{itemName}Reference", item.Items));
        element.Add(GetReferenceTypes(NamespaceLogical + $"{itemName}GroupReference", item.ChildGroups));
        return element;
    }


    public XElement Serialize(ControlConstructGroup item)
    {
        var itemName = "ControlConstruct";

        var element = this.SerializeGroupBase(item, NamespaceDataCollection, itemName);
        element.Add(GetReferenceTypes(NamespaceDataCollection + $"{itemName}Reference", item.Items));
        element.Add(GetReferenceTypes(NamespaceDataCollection + $"{itemName}GroupReference", item.ChildGroups));
        return element;
    }
}
