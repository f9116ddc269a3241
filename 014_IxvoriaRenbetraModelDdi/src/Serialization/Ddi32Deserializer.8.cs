using System.Xml.Linq;
using System.Linq;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        #region Variable Scheme

        #region Properties

        /// <summary>
        /// Returns the cached scheme for this element's identity, populating it only on the first
        /// call; later calls with the same identity ignore the element's content.
        /// </summary>
        public VariableScheme GetVariableScheme(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = this.GetVariableScheme(versionInfo);
            if (item.IsPopulated)
            {
                return item;
            }
            // Property events are held back while the item is filled so listeners see one change
            // batch, not one per field.
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Children are read in document order, so Variables and VariableGroups keep the order they
        /// appear in; references that cannot be resolved are skipped.
        /// </summary>
        internal void Populate(XElement element, VariableScheme item)
        {
            AddVersionInfo(element, item);

            // User Attributes
            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }

            PopulateInternationalString(element, NamespaceLogical + "VariableSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (XElement child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "VariableReference")
                {
                    var triple = GetReference(child);
                    if (triple != null)
                        item.Variables.Add(GetVariable(triple));
                }
                else if (child.Name == NamespaceLogical + "Variable")
                {
                    item.Variables.Add(GetVariable(child));
                }
                else if (child.Name == NamespaceLogical + "VariableGroupReference")
                {
                    var triple = GetReference(child);
                    if (triple != null)
                        item.VariableGroups.Add(GetVariableGroup(triple));
                }
                else if (child.Name == NamespaceLogical + "VariableGroup")
                {
                    item.VariableGroups.Add(GetVariableGroup(child));
                }
            }

            // Set last, so an exception during population leaves the item unpopulated and a later
            // call retries.
            item.IsPopulated = true;
        }

        #endregion Properties

        #endregion Variable Scheme

        #region Variable Statistics

        #region Properties

        /// <summary>
        /// Returns the shared instance for this identity, creating an empty placeholder in the
        /// cache when none exists, so references read before the full definition resolve to the
        /// same object. Null in gives null out.
        /// </summary>
        private VariableStatistic GetVariableStatistics(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            VariableStatistic item;
            if (ItemCache.TryGetItem<VariableStatistic>(triple, out item))
                return item;

            // The placeholder is cached before population so cyclic references find it instead of
            // recursing.
            item = new VariableStatistic() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public VariableStatistic GetVariableStatistics(System.Xml.Linq.XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = this.GetVariableStatistics(versionInfo);
            if (item.IsPopulated)
            {
                return item;
            }
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Returns null for a missing element and for text that does not convert, logging a warning
        /// in the second case instead of throwing.
        /// </summary>
        private double? GetDoubleSafe(System.Xml.Linq.XElement element)
        {
            if (element == null) return null;
            try
            {
                return (double)element;
            }
            catch
            {
                Logger.Instance.Log.Warn("Failed to convert double: " + (string)element);
                return null;
            }
        }

        private double? GetDoubleSafe(System.Xml.Linq.XAttribute element)
        {
            if (element == null) return null;
            try
            {
                return (double)element;
            }
            catch
            {
                Logger.Instance.Log.Warn("Failed to convert double: " + (string)element);
                return null;
            }
        }

        internal void Populate(System.Xml.Linq.XElement element, VariableStatistic item)
        {
            AddVersionInfo(element, item);

            // User Attributes
            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }

            item.VariableReference = GetVariable(GetReference(element.Element(NamespaceReusable + "VariableReference")));
            // The nullable cast leaves TotalResponses null when the element is missing, but a
            // non-numeric value throws.
            item.TotalResponses = (long?)element.Element(NamespacePhysicalInstance + "TotalResponses");
            item.WeightVariable = GetVariable(GetReference(element.Element(NamespaceReusable + "WeightVariableReference")));

            foreach (var ele in element.Elements(NamespacePhysicalInstance + "SummaryStatistic"))
            {
                var sss = new SummaryStatistic();
                sss.SummaryStatisticType = GetCodeValueType(ele.Element(NamespacePhysicalInstance + "TypeOfSummaryStatistic"));
                var statEle = ele.Element(NamespacePhysicalInstance + "StatisticDouble");
                // StatisticDouble takes precedence; the older Statistic element is read only when
                // StatisticDouble is absent.
                if (statEle == null) statEle = ele.Element(NamespacePhysicalInstance + "Statistic");
                if (statEle != null)
                {
                    // A value that is present but cannot be parsed becomes NaN rather than null,
                    // so a statistic with a missing value element keeps its default Value while a
                    // malformed one reads as NaN.
                    sss.Value = GetDoubleSafe(statEle) ?? double.NaN;
                    // The weighted flag defaults to false when the attribute is missing; it is
                    // never read when no statistic element is present.
                    sss.IsWeighted = (bool?)statEle.Attribute("isWeighted") ?? false;
                }
                item.SummaryStatistics.Add(sss);
            }

            foreach (var ele in element.Elements(NamespacePhysicalInstance + "UnfilteredCategoryStatistics"))
            {
                foreach (var ele2 in ele.Elements(NamespacePhysicalInstance + "VariableCategory"))
                {
                    var cs = new CategoryStatistics();
                    // With() guards a missing CategoryValue element, so the category value is null
                    // instead of throwing.
                    cs.CategoryValue = (string)ele2.Element(NamespacePhysicalInstance + "CategoryValue").With(x => x.Element(NamespaceReusable + "Value"));
                    foreach (var ele3 in ele2.Elements(NamespacePhysicalInstance + "CategoryStatistic"))
                    {
                        var stat = new CategoryStatistic();
                        stat.CategoryStatisticType = GetCodeValueType(ele3.Element(NamespacePhysicalInstance + "TypeOfCategoryStatistic"));
                        var statEle = ele3.Element(NamespacePhysicalInstance + "StatisticDouble");
                        if (statEle == null) statEle = ele3.Element(NamespacePhysicalInstance + "Statistic");
                        if (statEle != null)
                        {
                            stat.Value = GetDoubleSafe(statEle) ?? double.NaN;
                            stat.IsWeighted = (bool?)statEle.Attribute("isWeighted") ?? false;
                        }
                        cs.Statistics.Add(stat);
                    }
                    item.UnfilteredCategoryStatistics.Add(cs);
                }
            }

            item.IsPopulated = true;
        }

        #endregion Properties

        #endregion Variable Statistics

        #region Custom While Activty

        #region Properties

        internal CustomWhileActivity GetWhileActivity(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            CustomWhileActivity item;
            if (ItemCache.TryGetItem<CustomWhileActivity>(triple, out item))
                return item;

            item = new CustomWhileActivity() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public CustomWhileActivity GetWhileActivity(System.Xml.Linq.XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = this.GetWhileActivity(versionInfo);
            if (item.IsPopulated)
            {
                return item;
            }
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        internal void Populate(XElement element, CustomWhileActivity item)
        {
            AddVersionInfo(element, item);

            // User Attributes
            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }

            item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
            item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
            item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));

            foreach (var external in element.Elements(NamespaceDataCollection + "ExternalAid"))
            {
                // External aids are read only for the two listed schema versions; under any other
                // version they are dropped.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    item.ExternalAids.Add(GetOtherMaterial32(external));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    item.ExternalAids.Add(GetOtherMaterialsFromWrapper(external));
                }
            }

            var i = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
            if (i != null)
            {
                var id = GetReference(i);
                var obj = GetInterviewerInstruction(id);
                item.OtherInterviewerInstruction = obj;
            }

            // Name and Description
            PopulateInternationalString(element, NamespaceDataCollection + "ConstructName", item.ItemName);

            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Condition
            PopulateCommandCodeType(element.Element(NamespaceDataCollection + "WhileCondition"), item.Condition);

            // Construct Reference
            var seqElement = GetTypedReference(element.Element(NamespaceDataCollection + "WhileConstructReference"));
            // GetTypedReference is assumed to return non-null here, even when
            // WhileConstructReference is missing; only a Sequence target becomes the child
            // sequence, and other item types are ignored.
            if (seqElement.ItemType == DdiItemType.Sequence)
            {
                item.ChildSequence = GetSequence(seqElement.CompositeId);
            }

            item.IsPopulated = true;
        }

        #endregion Properties

        #endregion Custom While Activity
        #region Weighting Methodology
        #region Properties

        /// <summary>
        /// Same cache-or-placeholder pattern as the other identity lookups; null identity gives
        /// null.
        /// </summary>
        protected WeightingMethodology GetWeightingMethodology(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            WeightingMethodology item;
            if (ItemCache.TryGetItem<WeightingMethodology>(triple, out item))
                return item;

            item = new WeightingMethodology() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public WeightingMethodology GetWeightingMethodology(System.Xml.Linq.XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = this.GetWeightingMethodology(versionInfo);
            if (item.IsPopulated)
            {
                return item;
            }
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        internal void Populate(XElement element, WeightingMethodology item)
        {
            AddVersionInfo(element, item);

            // User Attributes
            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }

            // Decriptions
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Weighting Type
            item.TypeOfWeightingMethodology = GetCodeValueType(element.Element(NamespaceDataCollection + "TypeOfWeightingMethodology"));
            item.IsPopulated = true;
        }

        #endregion Properties
        #endregion Weighting Methodology
        #region Information Classification
        #region Properties

        /// <summary>
        /// Only the cached lookup exists in this part; it hands back an unpopulated placeholder for
        /// identities not seen before.
        /// </summary>
        internal InformationClassification GetInformationClassification(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            InformationClassification item;
            if (ItemCache.TryGetItem<InformationClassification>(triple, out item))
                return item;

            item = new InformationClassification() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }
        #endregion
        #endregion
        #region Representation

        #region Roster Type

        private QuestionRoster GetRosterType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new QuestionRoster();
            // Code numbering starts at 1 and steps by 1, with at least one entry required, when
            // the attributes are absent; the maximum stays null, meaning no upper limit is set.
            obj.FirstValue = (int?)element.Attribute("baseCodeValue") ?? 1;
            obj.IterationValue = (int?)element.Attribute("codeIterationValue") ?? 1;
            obj.MinimumRequired = (int?)element.Attribute("minimumRequired") ?? 1;
            obj.MaximumAllowed = (int?)element.Attribute("maximumAllowed");
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            return obj;
        }

        #endregion Roster Type

        /// <summary>
        /// Never returns null: a null parent gives an empty list. Unrecognised child elements are
        /// skipped.
        /// </summary>
        protected System.Collections.Generic.List<ResponseDomain> GetRepresentationType(System.Xml.Linq.XElement parent)
        {
            var list = new System.Collections.Generic.List<ResponseDomain>();
            if (parent == null)
                return list;

            foreach (var element in parent.Elements())
            {
                ResponseDomain obj = null;
                if (element.Name == NamespaceDataCollection + "TextDomain")
                {
                    obj = GetTextDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "CodeDomain")
                {
                    obj = GetCodeDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "NumericDomain")
                {
                    obj = GetNumericDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "DateTimeDomain")
                {
                    obj = GetDateTimeDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "RankingDomain")
                {
                    obj = GetRankingDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "ScaleDomain")
                {
                    obj = GetScaleDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "NominalDomain")
                {
                    obj = GetNominalDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "DistributionDomain")
                {
                    obj = GetDistributionDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "CategoryDomain")
                {
                    obj = GetCategoryDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "ResponseText")
                {
                    var resp = new ResponseText();
                    // The parent, not this child, is read for the response text, so the text comes
                    // from the parent's ResponseText element; the loop variable is not passed
                    // here.
                    PopulateDynamicText(parent, NamespaceDataCollection + "ResponseText", resp.Text);
                    obj = resp;
                }
                else if (element.Name == NamespaceDataCollection + "StructuredMixedResponseDomain")
                {
                    foreach (var child in element.Elements())
                    {
                        if (child.Name == NamespaceDataCollection + "ResponseDomainInMixed")
                        {
                            // A mixed domain contributes its inner domains straight to the
                            // returned list, flattened, not as one wrapper object; only the first
                            // domain found inside each ResponseDomainInMixed is kept.
                            var obj2 = System.Linq.Enumerable.FirstOrDefault<ResponseDomain>(GetRepresentationType(child));

                            if (obj2 != null)
                            {
                                list.Add(obj2);

                                var attachments = child.Element(NamespaceDataCollection + "AttachmentLocation");
                                if (attachments != null)
                                {
                                    foreach (var aele in attachments.Elements(NamespaceReusable + "CodeReference"))
                                    {
                                        var id = GetReference(aele);
                                        if (id != null)
                                            obj2.AttachedToCodes.Add(id);
                                    }

                                    foreach (var aele in attachments.Elements(NamespaceDataCollection + "DomainSpecificValue"))
                                    {
                                        var att = new DomainSpecificValue();
                                        att.AttachmentDomain = (int?)aele.Attribute("attachmentDomain");
                                        var vals = System.Linq.Enumerable.Select(aele.Elements(NamespaceReusable + "Value"), x => x.Value);
                                        att.Values = new System.Collections.ObjectModel.ObservableCollection<string>(vals);

                                        // AttachedToValues is created on demand here, whereas
                                        // AttachedToCodes is assumed to exist already.
                                        if (obj2.AttachedToValues == null)
                                            obj2.AttachedToValues = new System.Collections.ObjectModel.ObservableCollection<DomainSpecificValue>();

                                        obj2.AttachedToValues.Add(att);
                                    }

                                }
                            }
                        }
                        else if (child.Name == NamespaceDataCollection + "ResponseTextSet")
                        {
                            // The as-cast yields null when the first domain is not a ResponseText
                            // or the set is empty, and that null is still added to the list.
                            var obj2 = System.Linq.Enumerable.FirstOrDefault<ResponseDomain>(GetRepresentationType(child)) as ResponseText;
                            list.Add(obj2);
                        }
                    }
                }
                else if (element.Name == NamespaceDataCollection + "StructuredMixedGridResponseDomain")
                {
                    foreach (var child in element.Elements())
                    {
                        if (child.Name == NamespaceDataCollection + "GridResponseDomain" ||
                            child.Name == NamespaceDataCollection + "GridResponseDomainInMixed")
                        {
                            var added = GetRepresentationType(child);
                            var obj2 = System.Linq.Enumerable.FirstOrDefault(added);
                            if (obj2 != null)
                            {
                                foreach (var att in child.Elements(NamespaceDataCollection + "GridAttachment"))
                                {
                                    var tmp = GetQuestionGridAttachment(att);
                                    obj2.GridAttachments.Add(tmp);
                                }

                                // Every domain read from the grid child is merged into the list,
                                // but grid attachments are set only on the first one, and nothing
                                // is added when the child holds no domain at all.
                                list.Merge(added);
                            }
                        }
                        else if (child.Name == NamespaceDataCollection + "NoDataByDefinition")
                        {
                            var obj2 = new NoDataByDefinition();
                            obj2.GridAttachments.Add(GetQuestionGridAttachment(child));
                            list.Add(obj2);
                        }
                    }
                }
                // Mixed and grid branches add to the list themselves and leave obj null, so they
                // are not added a second time here.
                if (obj != null)
                    list.Add(obj);
            }
            return list;
        }

        private QuestionGridAttachment GetQuestionGridAttachment(XElement element)
        {
            var item = new QuestionGridAttachment();

            foreach (var cca in element.Elements(NamespaceDataCollection + "CellCoordinatesAsDefined"))
            {
                var cc = new CellCoordinatesAsDefined();
                item.CellCoordinatesAsDefined.Add(cc);

                foreach (var sd in cca.Elements(NamespaceDataCollection + "SelectDimension"))
                {
                    var sdim = new SelectDimension();
                    cc.SelectDimensions.Add(sdim);

                    var rank = 0;
                    // A missing or non-integer rank leaves Rank at its default.
                    if (int.TryParse((string)sd.Attribute("rank"), out rank))
                    {
                        sdim.Rank = rank;
                    }

                    // Only the exact text "true" sets AllValues; "1", which XML Schema also
                    // accepts as true, reads as false.
                    sdim.AllValues = (string)sd.Attribute("allValues") == "true";
                    sdim.SpecificValue = (string)sd.Attribute("specificValue");
                    sdim.RangeMinimum = (string)sd.Attribute("rangeMinimum");
                    sdim.RangeMaximum = (string)sd.Attribute("rangeMaximum");
                }
            }

            return item;
        }

        private RankingDomain GetRankingDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new RankingDomain();
            AddBaseRepresentation(element, obj);
            var re = element.Element(NamespaceReusable + "RankingRange");
            if (re != null)
            {
                obj.MaximumUseOfSingleValue = (int?)re.Attribute("maximumRepetitionOfSingleValue");
                obj.RangeUnit = (string)re.Element(NamespaceReusable + "RangeUnit");
                obj.Minimum = (int?)re.Element(NamespaceReusable + "MinimumValue");
                obj.Maximum = (int?)re.Element(NamespaceReusable + "MaximumValue");
            }
            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private ScaleDomain GetScaleDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new ScaleDomain();
            AddBaseRepresentation(element, obj);
            var ele = element.Element(NamespaceReusable + "ScaleDimension");
            if (ele != null)
            {
                var num = ele.Element(NamespaceReusable + "NumberRange");
                if (num != null)
                {
                    // Low and High stay null when NumberRange is absent, but a present non-numeric
                    // value throws.
                    obj.Low = (decimal?)num.Element(NamespaceReusable + "Low");
                    obj.High = (decimal?)num.Element(NamespaceReusable + "High");
                }

                foreach (var anchor in ele.Elements(NamespaceReusable + "Anchor"))
                {
                    var anc = new Anchor();
                    anc.Value = (decimal?)anchor.Attribute("value");
                    anc.Category = this.GetCategory(GetReference(anchor.Element(NamespaceReusable + "CategoryReference")));
                    obj.Anchors.Add(anc);
                }

                // Mark
                var mark = ele.Element(NamespaceReusable + "MarkedIncrement");
                if (mark != null)
                {
                    obj.MarkedIncrement = (decimal?)mark.Attribute("increment");
                }

                // Increment
                var val = ele.Element(NamespaceReusable + "ValueIncrement");
                if (val != null)
                {
                    obj.ValueIncrement = (decimal?)val.Attribute("increment");
                }
            }

            obj.DisplayLayout = GetCodeValueType(element.Element(NamespaceReusable + "DisplayLayout"));

            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private NominalDomain GetNominalDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new NominalDomain();
            AddBaseRepresentation(element, obj);
            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private DistributionDomain GetDistributionDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new DistributionDomain();
            AddBaseRepresentation(element, obj);
            obj.DecimalPositions = (int?)element.Attribute("decimalPositions");
            // A missing distribution value becomes 0 rather than null.
            obj.DistributionValue = (decimal?)element.Element(NamespaceReusable + "DistributionValue") ?? 0m;
            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private CategoryDomain GetCategoryDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new CategoryDomain();
            AddBaseRepresentation(element, obj);
            obj.CategoryScheme = GetCategoryScheme(GetReference(element.Element(NamespaceReusable + "CategorySchemeReference")));
            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private DateTimeDomain GetDateTimeDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new DateTimeDomain();
            AddBaseRepresentation(element, obj);
            obj.DateFormat = (string)element.Element(NamespaceReusable + "DateFieldFormat");
            obj.DateTimeType = GetCodeValueType(element.Element(NamespaceReusable + "DateTypeCode"));

            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private NumericDomain GetNumericDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new NumericDomain();
            AddBaseRepresentation(element, obj);
            obj.Scale = (int?)element.Attribute("scale");
            obj.DecimalPositions = (int?)element.Attribute("decimalPositions");
            // Interval uses the tolerant parser, so a malformed attribute becomes null with a
            // warning, whereas malformed scale or decimalPositions throw.
            obj.Interval = this.GetDoubleSafe(element.Attribute("interval"));

            // Going through Elements().FirstOrDefault() yields null instead of throwing when
            // NumberRange or its bound is absent, so a missing bound stays null and a missing
            // bound's inclusivity defaults to false.
            obj.Low = (decimal?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "Low").FirstOrDefault();
            obj.InclusiveLow = ((bool?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "Low").Attributes("isInclusive").FirstOrDefault()) ?? false;
            obj.High = (decimal?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "High").FirstOrDefault();
            obj.InclusiveHigh = ((bool?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "High").Attributes("isInclusive").FirstOrDefault()) ?? false;

            obj.NumericType = GetCodeValueType(element.Element(NamespaceReusable + "NumericTypeCode"));

            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        #endregion Representation
    }
}
