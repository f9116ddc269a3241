using System.Xml.Linq;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer
    {
        internal void Populate(XElement element, ManagedNumericRepresentation item)
        {
            AddVersionInfo(element, item);

            // User attributes are appended to the item's collection rather than replacing it.
            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "ManagedNumericRepresentationName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // ClassificationLevel is assigned only when the attribute exists, so an absent
            // attribute leaves the item's default value in place.
            var classificationLevel = (string)element.Attribute("classificationLevel");
            if (classificationLevel != null)
            {
                item.ClassificationLevel = classificationLevel.ToEnum<CategoryRelation>();
            }

            // A missing attribute leaves these null. Non-integer text throws FormatException
            // instead of being skipped.
            item.Scale = (int?)element.Attribute("scale");
            item.DecimalPositions = (int?)element.Attribute("decimalPositions");

            item.Interval = GetDoubleSafe(element.Attribute("interval"));

            // Only the first Low in the first NumberRange that has one is read, and any further
            // ranges are ignored. Casting a missing element to decimal? gives null, and text that
            // is not a valid decimal throws FormatException.
            item.Low = (decimal?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "Low").FirstOrDefault();
            // When there is no NumberRange, Low or isInclusive, the sequence is empty and
            // FirstOrDefault gives null. The bool? cast then gives null, which falls back to
            // false, so an absent attribute means an exclusive bound.
            item.InclusiveLow = (bool?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "Low").Attributes("isInclusive").FirstOrDefault() ?? false;
            item.High = (decimal?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "High").FirstOrDefault();
            item.InclusiveHigh = (bool?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "High").Attributes("isInclusive").FirstOrDefault() ?? false;

            item.NumericType = GetCodeValueType(element.Element(NamespaceReusable + "NumericTypeCode"));
            item.RecommendedDataType = GetCodeValueType(element.Element(NamespaceReusable + "RecommendedDataType"));
            item.GenericOutputFormat = GetCodeValueType(element.Element(NamespaceReusable + "GenericOutputFormat"));

            // IsPopulated is set last, after every field has been assigned.
            item.IsPopulated = true;
        }

        /// <summary>
        /// The rule is that a null identifier gives null and no cache entry. Otherwise this returns
        /// the single cached instance for the identifier, creating an unpopulated one if needed.
        /// </summary>
        private ManagedScaleRepresentation GetManagedScaleRepresentation(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ManagedScaleRepresentation managedScaleRepresentation = null;

            // A cache hit returns the existing instance whether or not it has been populated yet.
            // Identity per identifier is kept this way.
            if (ItemCache.TryGetItem(triple, out managedScaleRepresentation))
            {
                return managedScaleRepresentation;
            }

            // The item goes into the cache unpopulated before any of its content is read. A
            // reference met later, or a reference back to this same item during population, then
            // resolves to this one instance instead of starting a second read.
            managedScaleRepresentation = new ManagedScaleRepresentation
            {
                CompositeId = triple,
                IsPopulated = false
            };

            // This stub keeps IsPopulated false until a Populate call for its element finishes. A
            // reference seen before the defining element therefore yields an empty item that fills
            // in later.
            ItemCache[triple] = managedScaleRepresentation;
            return managedScaleRepresentation;
        }

        /// <summary>
        /// This reads the identifier from the element, then returns the cached item, populating it
        /// from this element only if no element with the same identifier was populated before.
        /// </summary>
        public ManagedScaleRepresentation GetManagedScaleRepresentation(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            ManagedScaleRepresentation managedScaleRepresentation = GetManagedScaleRepresentation(triple);

            // Each identifier is populated at most once. A second element with the same identifier
            // is ignored, so the first definition read wins.
            if (managedScaleRepresentation.IsPopulated)
            {
                return managedScaleRepresentation;
            }

            managedScaleRepresentation.SuspendPropertyEvents();
            // Populate runs on the cached instance, so every earlier reference to this identifier
            // sees the filled-in values without being replaced. Property events stay suspended
            // until all fields are set, so listeners get no notice for each single assignment.
            Populate(element, managedScaleRepresentation);
            managedScaleRepresentation.ResumePropertyEvents();

            return managedScaleRepresentation;
        }

        internal void Populate(XElement element, ManagedScaleRepresentation item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "ManagedScaleRepresentationName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            var classificationLevel = (string)element.Attribute("classificationLevel");
            if (classificationLevel != null)
            {
                item.ClassificationLevel = classificationLevel.ToEnum<CategoryRelation>();
            }

            // ScaleDimension
            XElement scaleDimension = element.Element(NamespaceReusable + "ScaleDimension");
            // Range, anchors and increments are read only inside ScaleDimension, so without it
            // none of these properties is set.
            if (scaleDimension != null)
            {
                XElement numberRange = scaleDimension.Element(NamespaceReusable + "NumberRange");
                // Low and High are set only when a NumberRange exists. Inside it, each one is null
                // when its element is missing.
                if (numberRange != null)
                {
                    item.Low = (decimal?)numberRange.Element(NamespaceReusable + "Low");
                    item.High = (decimal?)numberRange.Element(NamespaceReusable + "High");
                }

                // One Anchor is created per Anchor element, in document order. Its Value is null
                // when the value attribute is absent.
                foreach (var anchorElement in scaleDimension.Elements(NamespaceReusable + "Anchor"))
                {
                    var anchor = new Anchor();
                    anchor.Value = (decimal?)anchorElement.Attribute("value");
                    // The category is taken through the cache, so an anchor can point to a
                    // category that is defined later in the document.
                    anchor.Category = GetCategory(GetReference(anchorElement.Element(NamespaceReusable + "CategoryReference")));
                    item.Anchors.Add(anchor);
                }

                XElement markedIncrement = scaleDimension.Element(NamespaceReusable + "MarkedIncrement");
                // The increment is read from an attribute of the element, not from its text, and
                // is null when the attribute is missing.
                if (markedIncrement != null)
                {
                    item.MarkedIncrement = (decimal?)markedIncrement.Attribute("increment");
                }

                XElement valueIncrement = scaleDimension.Element(NamespaceReusable + "ValueIncrement");
                if (valueIncrement != null)
                {
                    item.ValueIncrement = (decimal?)valueIncrement.Attribute("increment");
                }
            }

            item.DisplayLayout = GetCodeValueType(element.Element(NamespaceReusable + "DisplayLayout"));
            item.RecommendedDataType = GetCodeValueType(element.Element(NamespaceReusable + "RecommendedDataType"));
            item.GenericOutputFormat = GetCodeValueType(element.Element(NamespaceReusable + "GenericOutputFormat"));

            item.IsPopulated = true;
        }

        /// <summary>
        /// Text representations follow the same per-identifier caching as scale representations.
        /// </summary>
        private ManagedTextRepresentation GetManagedTextRepresentation(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ManagedTextRepresentation managedTextRepresentation = null;

            if (ItemCache.TryGetItem(triple, out managedTextRepresentation))
            {
                return managedTextRepresentation;
            }

            managedTextRepresentation = new ManagedTextRepresentation
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = managedTextRepresentation;

            return managedTextRepresentation;
        }

        public ManagedTextRepresentation GetManagedTextRepresentation(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            ManagedTextRepresentation managedTextRepresentation = GetManagedTextRepresentation(triple);

            if (managedTextRepresentation.IsPopulated)
            {
                return managedTextRepresentation;
            }

            managedTextRepresentation.SuspendPropertyEvents();
            Populate(element, managedTextRepresentation);
            managedTextRepresentation.ResumePropertyEvents();

            return managedTextRepresentation;
        }

        internal void Populate(XElement element, ManagedTextRepresentation item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "ManagedTextRepresentationName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            var classificationLevel = (string)element.Attribute("classificationLevel");
            if (classificationLevel != null)
            {
                item.ClassificationLevel = classificationLevel.ToEnum<CategoryRelation>();
            }

            // A missing length attribute stays null instead of becoming zero, so "no limit" can be
            // told apart from a limit of 0.
            item.MaxLength = (int?)element.Attribute("maxLength");
            item.MinLength = (int?)element.Attribute("minLength");
            // The XML attribute is named regExp. The cast to string gives null when it is absent.
            item.Regex = (string)element.Attribute("regExp");
            item.RecommendedDataType = GetCodeValueType(element.Element(NamespaceReusable + "RecommendedDataType"));
            item.GenericOutputFormat = GetCodeValueType(element.Element(NamespaceReusable + "GenericOutputFormat"));

            item.IsPopulated = true;
        }

        /// <summary>
        /// Missing-value representations follow the same per-identifier caching.
        /// </summary>
        private ManagedMissingValuesRepresentation GetManagedMissingValuesRepresentation(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ManagedMissingValuesRepresentation managedMissingValuesRepresentation = null;

            if (ItemCache.TryGetItem(triple, out managedMissingValuesRepresentation))
            {
                return managedMissingValuesRepresentation;
            }

            managedMissingValuesRepresentation = new ManagedMissingValuesRepresentation
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = managedMissingValuesRepresentation;

            return managedMissingValuesRepresentation;
        }

        public ManagedMissingValuesRepresentation GetManagedMissingValuesRepresentation(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            ManagedMissingValuesRepresentation managedMissingValuesRepresentation = GetManagedMissingValuesRepresentation(triple);

            if (managedMissingValuesRepresentation.IsPopulated)
            {
                return managedMissingValuesRepresentation;
            }

            managedMissingValuesRepresentation.SuspendPropertyEvents();
            Populate(element, managedMissingValuesRepresentation);
            managedMissingValuesRepresentation.ResumePropertyEvents();

            return managedMissingValuesRepresentation;
        }

        internal void Populate(XElement element, ManagedMissingValuesRepresentation item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "ManagedMissingValuesRepresentationName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Every MissingCodeRepresentation is added in document order. Having none leaves the
            // collection empty.
            var elements = element.Elements(NamespaceReusable + "MissingCodeRepresentation");
            foreach (var codeElement in elements)
            {
                var codeType = GetCodeDomainType(codeElement);
                item.MissingRepresentations.Add(codeType);
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Representation groups use the same caching, so a group that names itself as a child
        /// group resolves to the same instance instead of looping.
        /// </summary>
        private ManagedRepresentationGroup GetManagedRepresentationGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ManagedRepresentationGroup managedRepresentationGroup = null;

            if (ItemCache.TryGetItem(triple, out managedRepresentationGroup))
            {
                return managedRepresentationGroup;
            }

            managedRepresentationGroup = new ManagedRepresentationGroup
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = managedRepresentationGroup;

            return managedRepresentationGroup;
        }

        public ManagedRepresentationGroup GetManagedRepresentationGroup(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            ManagedRepresentationGroup managedRepresentationGroup = GetManagedRepresentationGroup(triple);

            if (managedRepresentationGroup.IsPopulated)
            {
                return managedRepresentationGroup;
            }

            managedRepresentationGroup.SuspendPropertyEvents();
            Populate(element, managedRepresentationGroup);
            managedRepresentationGroup.ResumePropertyEvents();

            return managedRepresentationGroup;
        }

        internal void Populate(XElement element, ManagedRepresentationGroup item)
        {
            // PopulateGroupBase handles the shared group fields, such as version info and names,
            // under the Reusable namespace with the "ManagedRepresentation" prefix.
            PopulateGroupBase(element, item, NamespaceReusable, "ManagedRepresentation");

            // Each child is tested against both reference names, so missing-value references and
            // child-group references keep their document order within their own lists.
            foreach (var child in element.Elements())
            {
                AddReference(item.Items, child, NamespaceReusable + "ManagedMissingValuesRepresentationReference", (id) => GetManagedMissingValuesRepresentation(id));
                AddReference(item.ChildGroups, child, NamespaceReusable + "ManagedRepresentationGroupReference", (id) => GetManagedRepresentationGroup(id));
            }

            item.IsPopulated = true;
        }

        protected ManagedRepresentationScheme GetManagedRepresentationScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ManagedRepresentationScheme managedRepresentationScheme = null;

            if (ItemCache.TryGetItem(triple, out managedRepresentationScheme))
            {
                return managedRepresentationScheme;
            }

            managedRepresentationScheme = new ManagedRepresentationScheme
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = managedRepresentationScheme;

            return managedRepresentationScheme;
        }

        public ManagedRepresentationScheme GetManagedRepresentationScheme(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            ManagedRepresentationScheme managedRepresentationScheme = GetManagedRepresentationScheme(triple);

            if (managedRepresentationScheme.IsPopulated)
            {
                return managedRepresentationScheme;
            }

            managedRepresentationScheme.SuspendPropertyEvents();
            Populate(element, managedRepresentationScheme);
            managedRepresentationScheme.ResumePropertyEvents();

            return managedRepresentationScheme;
        }

        internal void Populate(XElement element, ManagedRepresentationScheme item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "ManagedRepresentationSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Managed Representations
            foreach (var child in element.Elements())
            {
                // The explicit ManagedRepresentationBase type argument lets each concrete
                // representation type go into the same shared collection. Every child is offered
                // to every pattern, and its element name decides which reference or inline form
                // takes it. Items are therefore added in document order, whatever their type.
                AddReferenceOrInline<ManagedRepresentationBase>(item.ManagedRepresentations, child, NamespaceReusable + "ManagedMissingValuesRepresentationReference", (id) => GetManagedMissingValuesRepresentation(id), NamespaceReusable + "ManagedMissingValuesRepresentation", (x) => GetManagedMissingValuesRepresentation(x));
                AddReferenceOrInline<ManagedRepresentationBase>(item.ManagedRepresentations, child, NamespaceReusable + "ManagedDateTimeRepresentationReference", (id) => GetManagedDateTimeRepresentation(id), NamespaceReusable + "ManagedDateTimeRepresentation", (x) => GetManagedDateTimeRepresentation(x));
                AddReferenceOrInline<ManagedRepresentationBase>(item.ManagedRepresentations, child, NamespaceReusable + "ManagedNumericRepresentationReference", (id) => GetManagedNumericRepresentation(id), NamespaceReusable + "ManagedNumericRepresentation", (x) => GetManagedNumericRepresentation(x));
                AddReferenceOrInline<ManagedRepresentationBase>(item.ManagedRepresentations, child, NamespaceReusable + "ManagedScaleRepresentationReference", (id) => GetManagedScaleRepresentation(id), NamespaceReusable + "ManagedScaleRepresentation", (x) => GetManagedScaleRepresentation(x));
                AddReferenceOrInline<ManagedRepresentationBase>(item.ManagedRepresentations, child, NamespaceReusable + "ManagedTextRepresentationReference", (id) => GetManagedTextRepresentation(id), NamespaceReusable + "ManagedTextRepresentation", (x) => GetManagedTextRepresentation(x));
                // Groups go into their own collection. Without an explicit type argument, the
                // element type is inferred from ManagedRepresentationGroups.
                AddReferenceOrInline(item.ManagedRepresentationGroups, child, NamespaceReusable + "ManagedRepresentationGroupReference", (id) => GetManagedRepresentationGroup(id), NamespaceReusable + "ManagedRepresentationGroup", (x) => GetManagedRepresentationGroup(x));
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// N-cubes use the same cache, so dimension and measure variables and universes can be
        /// resolved before or after the cube itself.
        /// </summary>
        private NCube GetNCube(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            NCube nCube = null;

            if (ItemCache.TryGetItem(triple, out nCube))
            {
                return nCube;
            }

            nCube = new NCube
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = nCube;

            return nCube;
        }

        public NCube GetNCube(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            NCube nCube = GetNCube(triple);

            if (nCube.IsPopulated)
            {
                return nCube;
            }

            nCube.SuspendPropertyEvents();
            Populate(element, nCube);
            nCube.ResumePropertyEvents();

            return nCube;
        }

        internal void Populate(XElement element, NCube item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            // The n-cube name sits in the Logical namespace, while Label and Description use the
            // Reusable namespace like the other items.
            PopulateInternationalString(element, NamespaceLogical + "NCubeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // A UniverseReference that GetReference cannot turn into an identifier is skipped. The
            // Universes list then only holds resolved entries, in document order.
            foreach (var universeElement in element.Elements(NamespaceReusable + "UniverseReference"))
            {
                IdentifierTriple universeRef = GetReference(universeElement);
                if (universeRef != null)
                {
                    // GetUniverse may return an unpopulated cached stub when the universe is
                    // defined later in the document.
                    Universe universe = GetUniverse(universeRef);
                    item.Universes.Add(universe);
                }
            }

            // SourceUnit is read from the Logical namespace and AnalysisUnit from the Reusable
            // namespace.
            item.SourceUnit = GetCodeValueType(element.Element(NamespaceLogical + "SourceUnit"));
            item.AnalysisUnit = GetCodeValueType(element.Element(NamespaceReusable + "AnalysisUnit"));
            PopulateStructuredString(element, NamespaceReusable + "Purpose", item.Purpose);

            // A Dimension without a usable VariableReference contributes nothing, so the positions
            // in Dimensions need not match the count of Dimension elements.
            foreach (var dimensionElement in element.Elements(NamespaceLogical + "Dimension"))
            {
                IdentifierTriple variableRef = GetReference(dimensionElement.Element(NamespaceReusable + "VariableReference"));
                if (variableRef != null)
                {
                    Variable variable = GetVariable(variableRef);
                    item.Dimensions.Add(variable);
                }
            }

            // Measures follow the same rule as dimensions. A definition with no resolvable
            // variable reference is dropped.
            foreach (var measureElement in element.Elements(NamespaceLogical + "MeasureDefinition"))
            {
                IdentifierTriple variableRef = GetReference(measureElement.Element(NamespaceReusable + "VariableReference"));
                if (variableRef != null)
                {
                    Variable variable = GetVariable(variableRef);
                    item.Measures.Add(variable);
                }
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// N-cube groups use the same caching, which lets nested group references resolve to shared
        /// instances.
        /// </summary>
        private NCubeGroup GetNCubeGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            NCubeGroup nCubeGroup = null;

            if (ItemCache.TryGetItem(triple, out nCubeGroup))
            {
                return nCubeGroup;
            }

            nCubeGroup = new NCubeGroup
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = nCubeGroup;

            return nCubeGroup;
        }

        public NCubeGroup GetNCubeGroup(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            NCubeGroup nCubeGroup = GetNCubeGroup(triple);

            if (nCubeGroup.IsPopulated)
            {
                return nCubeGroup;
            }

            nCubeGroup.SuspendPropertyEvents();
            Populate(element, nCubeGroup);
            nCubeGroup.ResumePropertyEvents();

            return nCubeGroup;
        }

        internal void Populate(XElement element, NCubeGroup item)
        {
            // Group fields for n-cubes are read from the Logical namespace, while the
            // NCubeReference children below are matched in the Reusable namespace.
            PopulateGroupBase<NCubeGroup, NCube>(element, item, NamespaceLogical, "NCube");

            foreach (var child in element.Elements())
            {
                AddReference(item.Items, child, NamespaceReusable + "NCubeReference", (id) => GetNCube(id));
                AddReference(item.ChildGroups, child, NamespaceLogical + "NCubeGroupReference", (id) => GetNCubeGroup(id));
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Schemes are cached like their members, so referenced and inline content share one
        /// instance per identifier.
        /// </summary>
        protected NCubeScheme GetNCubeScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            NCubeScheme nCubeScheme = null;

            if (ItemCache.TryGetItem(triple, out nCubeScheme))
            {
                return nCubeScheme;
            }

            nCubeScheme = new NCubeScheme
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = nCubeScheme;

            return nCubeScheme;
        }

        public NCubeScheme GetNCubeScheme(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            NCubeScheme nCubeScheme = GetNCubeScheme(triple);

            if (nCubeScheme.IsPopulated)
            {
                return nCubeScheme;
            }

            nCubeScheme.SuspendPropertyEvents();
            Populate(element, nCubeScheme);
            nCubeScheme.ResumePropertyEvents();

            return nCubeScheme;
        }

        internal void Populate(XElement element, NCubeScheme item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceLogical + "NCubeSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // NCubes
            foreach (var child in element.Elements())
            {
                // The inline NCube is matched in the Logical namespace and its reference in the
                // Reusable namespace. Both must stay as they are for elements to be recognised.
                AddReferenceOrInline(item.NCubes, child, NamespaceReusable + "NCubeReference", (id) => GetNCube(id), NamespaceLogical + "NCube", (x) => GetNCube(x));
                AddReferenceOrInline(item.NCubeGroups, child, NamespaceLogical + "NCubeGroupReference", (id) => GetNCubeGroup(id), NamespaceLogical + "NCubeGroup", (x) => GetNCubeGroup(x));
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Organizations use the same stub-then-populate pattern as every other item type here.
        /// </summary>
        protected Organization GetOrganization(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            Organization toReturn = null;

            if (ItemCache.TryGetItem(triple, out toReturn))
            {
                return toReturn;
            }

            toReturn = new Organization
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = toReturn;

            return toReturn;
        }

        /// <summary>
        /// An organization is filled in only once per identifier, with property events suspended
        /// while that happens.
        /// </summary>
        public Organization GetOrganization(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            Organization item = GetOrganization(triple);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }
    }
}
