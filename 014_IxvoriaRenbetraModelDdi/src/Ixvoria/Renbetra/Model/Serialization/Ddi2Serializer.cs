/*
 * Converts a DdiInstance into a DDI Codebook 2.5 XDocument. GetDdi2 is the public entry point. It
 * writes the codeBook root, then one docDscr and one stdyDscr per study unit, then a fileDscr and
 * dataDscr pair per physical instance, taking instances from the study units before those in
 * resource packages. Each pair gets a generated file ID (F1, F2, ...) that every var element
 * repeats in its files attribute, which ties variables back to their file. All ddiLifecycleUrn
 * attributes are produced by Ddi32Serializer.GetItemUrn from the item's composite ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Serialization
{
    public class Ddi2Serializer
    {
        /// <summary>
        /// Every element name here is built in this namespace. Attributes stay unqualified, except
        /// xml:lang.
        /// </summary>
        public static XNamespace NamespaceDdiCodebook25
        {
            get { return @"ddi:codebook:2_5"; }
        }

        /// <summary>
        /// Each call builds a new document. The children of codeBook are grouped by kind, not by
        /// study: with two studies the order is docDscr, docDscr, stdyDscr, stdyDscr, then the
        /// fileDscr/dataDscr pairs.
        /// </summary>
        public XDocument GetDdi2(DdiInstance instance)
        {
            // The list order decides the file numbering. Physical instances from study units come
            // first, then those held directly in resource packages.
            List<PhysicalInstance> physInstList = new List<PhysicalInstance>();
            physInstList.AddRange(instance.StudyUnits.SelectMany(study => study.PhysicalInstances, (study, pi) => pi));
            physInstList.AddRange(instance.ResourcePackages.SelectMany(rp => rp.PhysicalInstances, (rp, pi) => pi));

            var codeBook = new XDocument();
            // The root ID is the fixed value S1, whatever the instance holds.
            var ddiElement = new XElement(NamespaceDdiCodebook25 + "codeBook",
                new XAttribute("version", "2.5"),
                new XAttribute("ddiLifecycleUrn", Ddi32Serializer.GetItemUrn(instance.CompositeId)),
                new XAttribute("ID", "S1")
            );
            
            codeBook.Add(ddiElement);

            // Document descriptions are added in their own loop so that all docDscr elements come
            // before any stdyDscr.
            foreach (StudyUnit study in instance.StudyUnits)
            {
                ddiElement.Add(GetDocumentDescription(study));
            }

            foreach (StudyUnit study in instance.StudyUnits)
            {
                ddiElement.Add(GetStudyDescription(study));
            }

            // The counter is used only to build file IDs: with three physical instances they are
            // F1, F2 and F3.
            int printNumber = 1;
            foreach (PhysicalInstance pi in physInstList)
            {
                string fileId = string.Format("F{0}", printNumber);
                // The two elements for the same instance are added back to back with the same ID,
                // and GetVariable copies that ID into each var's files attribute.
                ddiElement.Add(GetFileDescription(pi, fileId));
                ddiElement.Add(GetDataDescription(pi, fileId));
                printNumber++;
            }

            return codeBook;
        }

        /// <summary>
        /// Maps Dublin Core citation metadata to a DDI 2.5 citation. titlStmt is always added, even
        /// when empty. rspStmt, prodStmt and distStmt are added only when the creators, the
        /// contributors/date/rights, or the publishers are present.
        /// </summary>
        private XElement GetCitation(DublinCore citation)
        {
            XElement citationElement = new XElement(NamespaceDdiCodebook25 + "citation");
            
            // Title Statement
            XElement titlStmt = new XElement(NamespaceDdiCodebook25 + "titlStmt");
            citationElement.Add(titlStmt);

            // Only Title.Current is written, as a single titl without xml:lang, whereas subtitles
            // and alternate titles below get one element per language entry.
            if (! string.IsNullOrEmpty(citation.Title.Current))
            {
                titlStmt.Add(new XElement(NamespaceDdiCodebook25 + "titl", citation.Title.Current));
            }

            // Subtitle
            titlStmt.Add(
                from languageKeyPair in citation.SubTitle
                select
                    new XElement(NamespaceDdiCodebook25 + "subTitl",
                        languageKeyPair.Value,
                        new XAttribute(XNamespace.Xml + "lang", languageKeyPair.Key)
                    )
                );

            // Alt title
            titlStmt.Add(
                from languageKeyPair in citation.AlternateTitle
                select
                    new XElement(NamespaceDdiCodebook25 + "altTitl",
                        languageKeyPair.Value,
                        new XAttribute(XNamespace.Xml + "lang", languageKeyPair.Key)
                    )
                );

            // Identifier
            titlStmt.Add(
                from identifier in citation.Identifiers
                select
                    new XElement(NamespaceDdiCodebook25 + "IDNo",
                        identifier.Identifier
                    )
                );

            // Creator
            if (citation.Creators.Any())
            {
                // One AuthEnty per creator; the affiliation attribute is set only when the
                // affiliation is not null or whitespace.
                XElement rspStmt = new XElement(NamespaceDdiCodebook25 + "rspStmt");
                citationElement.Add(rspStmt);

                foreach (Contributor creator in citation.Creators)
                {
                    XElement authZnt = new XElement(NamespaceDdiCodebook25 + "AuthEnty");
                    if (!string.IsNullOrWhiteSpace(creator.Affiliation))
                    {
                        authZnt.Add(new XAttribute("affiliation", creator.Affiliation));
                    }
                    rspStmt.Add(authZnt);
                }
            }

            // Production Statement
            if (citation.Contributors.Any() || citation.Date != null || citation.Rights.HasValue)
            {
                XElement prodStmt = new XElement(NamespaceDdiCodebook25 + "prodStmt");
                citationElement.Add(prodStmt);

                // Each entry of Contributors becomes a producer. Only the first role is written,
                // and only when CodeValue.IsNullOrWhiteSpace says it is not blank.
                foreach (var publisher in citation.Contributors)
                {
                    XElement producer = new XElement(NamespaceDdiCodebook25 + "producer");
                    if (!string.IsNullOrWhiteSpace(publisher.Affiliation))
                    {
                        producer.Add(new XAttribute("affiliation", publisher.Affiliation));
                    }

                    if (!CodeValue.IsNullOrWhiteSpace(publisher.Roles.FirstOrDefault()))
                    {
                        producer.Add(new XAttribute("role", publisher.Roles.FirstOrDefault()?.Value));
                    }

                    prodStmt.Add(producer);
                }

                // LINQ to XML ignores a null passed to Add, so a missing date or rights value adds
                // nothing. The date text is written both as content and as the date attribute.
                prodStmt.Add(citation.Date != null ? new XElement(NamespaceDdiCodebook25 + "prodDate", citation.Date.Value, new XAttribute("date", citation.Date.Value)) : null);
                prodStmt.Add(citation.Rights.HasValue ? new XElement(NamespaceDdiCodebook25 + "copyright", citation.Rights.Current) : null);
            }

            // Distribution Statement
            if (citation.Publishers.Any())
            {
                // Added only when at least one publisher exists, so no empty distStmt appears.
                XElement distStmt = new XElement(NamespaceDdiCodebook25 + "distStmt");
                citationElement.Add(distStmt);

                // Publishers become distrbtr entries with the same affiliation and first-role
                // handling as producers.
                foreach (var publisher in citation.Publishers)
                {
                    XElement distrbtr = new XElement(NamespaceDdiCodebook25 + "distrbtr");
                    if (!string.IsNullOrWhiteSpace(publisher.Affiliation))
                    {
                        distrbtr.Add(new XAttribute("affiliation", publisher.Affiliation));
                    }

                    if (!CodeValue.IsNullOrWhiteSpace(publisher.Roles.FirstOrDefault()))
                    {
                        distrbtr.Add(new XAttribute("role", publisher.Roles.FirstOrDefault()?.Value));
                    }

                    distStmt.Add(distrbtr);
                }
            }

            return citationElement;
        }

        /// <summary>
        /// Returns an empty docDscr element for each study passed in.
        /// </summary>
        private XElement GetDocumentDescription(StudyUnit study)
        {
            XElement documentDescription = new XElement(NamespaceDdiCodebook25 + "docDscr");
            return documentDescription;
        }

        /// <summary>
        /// Builds stdyDscr from the study's citation, topical coverage, abstract and universes.
        /// Null content items are skipped by the XElement constructor, so subject is left out when
        /// Coverage or TopicalCoverage is null. The four-level sumDscr query yields nested
        /// sequences that LINQ to XML flattens: sumDscr gets one universe element per language
        /// entry of every universe description, in every universe scheme of every resource package
        /// of the study, in that order.
        /// </summary>
        private XElement GetStudyDescription(StudyUnit study)
        {
            XElement studyDesc = new XElement(NamespaceDdiCodebook25 + "stdyDscr",
                new XAttribute("ddiLifecycleUrn", Ddi32Serializer.GetItemUrn(study.CompositeId)),
                GetCitation(study.DublinCoreMetadata),
                new XElement(NamespaceDdiCodebook25 + "stdyInfo",
                    (study.Coverage != null && study.Coverage.TopicalCoverage != null) ? new XElement(NamespaceDdiCodebook25 + "subject",
                        from keyword in study.Coverage.TopicalCoverage.Keywords
                        select
                            new XElement(NamespaceDdiCodebook25 + "keyword",
                                keyword.Value
                            ),
                        from subject in study.Coverage.TopicalCoverage.Subjects
                        select
                            new XElement(NamespaceDdiCodebook25 + "topcClas",
                                subject.Value
                            )
                    ) : null,

                    from languageKeyPair in study.StudyAbstract
                    select
                        new XElement(NamespaceDdiCodebook25 + "abstract",
                            languageKeyPair.Value,
                            new XAttribute(XNamespace.Xml + "lang", languageKeyPair.Key)
                        )
                ),
                new XElement(NamespaceDdiCodebook25 + "sumDscr",
                    from rpackage in study.ResourcePackages
                    select
                        from uscheme in rpackage.UniverseSchemes
                        select
                            from universe in uscheme.Universes
                            select
                                from ukp in universe.Description
                                select
                                    new XElement(NamespaceDdiCodebook25 + "universe",
                                        ukp.Value,
                                        new XAttribute(XNamespace.Xml + "lang", ukp.Key)
                                    )
                )
            );
            return studyDesc;
        }

        /// <summary>
        /// Writes one fileTxt/fileName per file identification, holding its path; an instance with
        /// none yields a fileDscr that has only its ID.
        /// </summary>
        private XElement GetFileDescription(PhysicalInstance physicalInstance, string fileId)
        {
            XElement fileDesc = new XElement(NamespaceDdiCodebook25 + "fileDscr",
                new XAttribute("ID", fileId),
                from fileIdentification in physicalInstance.FileIdentifications
                select 
                    new XElement(NamespaceDdiCodebook25 + "fileTxt",
                        new XElement(NamespaceDdiCodebook25 + "fileName",
                            fileIdentification.Path
                        )
                    )
            );
            return fileDesc;
        }

        private XElement GetDataDescription(PhysicalInstance physicalInstance, string fileId)
        {
            // Builds dataDscr with one var per variable in the logical records of the first data
            // relationship only; any later relationships are not read.
            if (physicalInstance == null)
            {
                throw new ArgumentNullException("physicalInstance");
            }

            XElement dataDesc = new XElement(NamespaceDdiCodebook25 + "dataDscr",
                new XAttribute("ddiLifecycleUrn", Ddi32Serializer.GetItemUrn(physicalInstance.CompositeId))
            );

            DataRelationship relationship = physicalInstance.DataRelationships.FirstOrDefault();
            // With no relationship, the method returns an empty dataDscr that still carries the
            // instance URN.
            if (relationship == null)
            {
                return dataDesc;
            }

            // A variable listed in two records produces two var elements.
            foreach (LogicalRecord record in relationship.LogicalRecords)
            {
                foreach (Variable variable in record.VariablesInRecord)
                {
                    // Find the statistics corresponding to this variable, if they exist.
                    VariableStatistic stat = null;
                    // Linear scan in which the first statistic whose VariableReference identifier
                    // equals the variable's identifier wins; statistics with a null reference are
                    // skipped. The cost grows with variables times statistics.
                    foreach (VariableStatistic variableStatistic in physicalInstance.Statistics)
                    {
                        if (variableStatistic.VariableReference != null && variableStatistic.VariableReference.Identifier == variable.Identifier)
                        {
                            stat = variableStatistic;
                            break;
                        }
                    }

                    // stat may be null; GetVariable then writes no sumStat, valrng or catStat.
                    dataDesc.Add(GetVariable(variable, stat, fileId));
                }
            }
            
            return dataDesc;
        }

        /// <summary>
        /// Builds one var element. Its children are emitted in this order: labl, valrng, invalrng,
        /// sumStat, catgry, varFormat. Each child is optional and depends on what the variable and
        /// its statistic provide.
        /// </summary>
        private XElement GetVariable(Variable variable, VariableStatistic variableStatistic, string fileId)
        {
            if (variable == null)
            {
                throw new ArgumentNullException("variable");
            }

            // NOTE: SPSS has a problem with variable names that do not start with a letter.
            // Try to work-around this limitation by prepending an underscore if necessary.
            XElement varDesc = new XElement(NamespaceDdiCodebook25 + "var");
            string name = variable.Identifier.ToString();
            // For example, an identifier whose text starts with a digit, such as 9f1c, becomes the
            // ID _9f1c, while one that starts with a letter is kept as is.
            if (!Char.IsLetter(name[0]))
            {
                name = "_" + name;
            }
            varDesc.Add(new XAttribute("ID", name));
            varDesc.Add(new XAttribute("ddiLifecycleUrn", Ddi32Serializer.GetItemUrn(variable.CompositeId)));
            if (!string.IsNullOrEmpty(variable.ItemName.Current))
            {
                varDesc.Add(new XAttribute("name", variable.ItemName.Current));
            }
            // Links the variable to the fileDscr that carries the same ID.
            varDesc.Add(new XAttribute("files", fileId));

            if (variable.RepresentationType == RepresentationType.Numeric)
            {
                var numType = variable.NumericRepresentation.NumericType;
                if (numType != null)
                {
                    // dcml is written only for numeric variables whose NumericType value is
                    // exactly Decimal, Double or Float. DecimalPositions is used when it is above
                    // zero; otherwise the value is 9. For example, DecimalPositions 2 gives
                    // dcml="2", and DecimalPositions 0 or no value gives dcml="9".
                    if (numType.Value == "Decimal" || numType.Value == "Double" || numType.Value == "Float")
                    {
                        const int defaultDecimalPositions = 9;
                        int decimalPositions = defaultDecimalPositions;
                        if (variable.NumericRepresentation.DecimalPositions.HasValue)
                        {
                            if (variable.NumericRepresentation.DecimalPositions > 0)
                            {
                                decimalPositions = variable.NumericRepresentation.DecimalPositions.Value;
                            }
                        }
                        varDesc.Add(new XAttribute("dcml", decimalPositions));
                    }
                }
            }

            if (!string.IsNullOrEmpty(variable.Label.Current))
            {
                varDesc.Add(new XElement(NamespaceDdiCodebook25 + "labl", variable.Label.Current));
            }

            // Summary Statistics
            double? summaryStatMin = null;
            double? summaryStatMax = null;
            // sumStat elements are collected first and appended later. valrng and invalrng, which
            // use the minimum and maximum found in this loop, must precede them inside var.
            List<XElement> sumStatsElements = new List<XElement>();
            if (variableStatistic != null)
            {
                foreach (SummaryStatistic stat in variableStatistic.SummaryStatistics)
                {
                    string type = string.Empty;
                    // A type that GetDdi2StatisticTypeValue cannot map gives an empty type
                    // attribute.
                    type = GetDdi2StatisticTypeValue(stat.SummaryStatisticType);
                    XElement statElement = new XElement(NamespaceDdiCodebook25 + "sumStat",
                        new XAttribute("type", type),
                        stat.Value);
                    sumStatsElements.Add(statElement);
                    if (stat.IsWeighted)
                    {
                        statElement.Add(new XAttribute("wgtd", "wgtd"));
                    }

                    if (!CodeValue.IsNullOrWhiteSpace(stat.SummaryStatisticType))
                    {
                        // The match is on the exact text of the enum member name; if there are
                        // several Minimum or Maximum entries, the last one wins.
                        if (stat.SummaryStatisticType.Value == SummaryStatisticType.Minimum.ToString())
                        {
                            summaryStatMin = stat.Value;
                        }
                        if (stat.SummaryStatisticType.Value == SummaryStatisticType.Maximum.ToString())
                        {
                            summaryStatMax = stat.Value;
                        }
                    }
                }
            }

            // valrng needs both ends, so a Minimum without a Maximum adds no range.
            if (summaryStatMin.HasValue && summaryStatMax.HasValue)
            {
                varDesc.Add(new XElement(NamespaceDdiCodebook25 + "valrng", 
                    new XElement(NamespaceDdiCodebook25 + "range",
                        new XAttribute("min", summaryStatMin.Value),
                        new XAttribute("max", summaryStatMax.Value)
                    )
                ));
            }

            // The null-conditional chain yields null when CodeRepresentation, its Codes or the
            // inner Codes list is null, so variables without codes skip invalrng.
            var missingCodes = variable.CodeRepresentation?.Codes?.Codes?.Where(code => code.Category.IsMissing).ToList();
            if (missingCodes != null && missingCodes.Count > 0)
            {
                XElement invalrng = new XElement(NamespaceDdiCodebook25 + "invalrng");
                foreach (Code code in missingCodes)
                {
                    invalrng.Add(new XElement(NamespaceDdiCodebook25 + "item", new XAttribute("VALUE", code.Value)));
                }
                varDesc.Add(invalrng);
            }

            // Placed after valrng and invalrng and before the catgry elements added below.
            varDesc.Add(sumStatsElements);

            // Code Categories
            bool allValuesAreNumeric = true;
            // allValuesAreNumeric starts true and becomes false on the first code value that
            // Double.TryParse rejects under the current culture. Codes 1, 2 and 9 keep it true, a
            // code A clears it, and a variable with no codes leaves it true.
            if (variable.CodeRepresentation != null && variable.CodeRepresentation.Codes != null)
            {
                foreach (Code code in variable.CodeRepresentation.Codes.Codes)
                {
                    // missing="Y" is added only for missing categories, because the null
                    // alternative adds nothing. Only Label.Current is written as the label.
                    XElement codeElement = new XElement(NamespaceDdiCodebook25 + "catgry",
                        new XAttribute("ddiLifecycleUrn", Ddi32Serializer.GetItemUrn(code.Category.CompositeId)),
                        code.Category.IsMissing ? new XAttribute("missing", "Y") : null,
                        new XElement(NamespaceDdiCodebook25 + "catValu", code.Value),
                        // No support for multiple languages here.
                        new XElement(NamespaceDdiCodebook25 + "labl", code.Category.Label.Current)
                                               );
                    varDesc.Add(codeElement);

                    // Add variable statistic, if available.
                    if (variableStatistic != null)
                    {
                        // The frequency comes from the first category statistic whose
                        // CategoryValue equals the code value by string comparison; if none
                        // matches, no catStat is added.
                        IEnumerable<CategoryStatistics> catStats = variableStatistic.UnfilteredCategoryStatistics.Where(catStat => catStat.CategoryValue == code.Value);
                        if (catStats.Count() > 0)
                        {
                            CategoryStatistics catStat = catStats.First();
                            codeElement.Add(new XElement(NamespaceDdiCodebook25 + "catStat",
                                new XAttribute("type", "freq"),
                                catStat.Frequency
                            ));
                        }
                    }

                    double convertedCatValue = 0;
                    if (!Double.TryParse(code.Value, out convertedCatValue))
                    {
                        allValuesAreNumeric = false;
                    }
                }
            }

            // Variable Format
            if (variable.RepresentationType == RepresentationType.Numeric ||
                (variable.RepresentationType == RepresentationType.Code && allValuesAreNumeric == true))
            {
                // A Code variable counts as numeric only if every code value parsed. Text gives
                // character. Any other case, such as a Code variable with a non-numeric value,
                // gets no varFormat.
                varDesc.Add(new XElement(NamespaceDdiCodebook25 + "varFormat", new XAttribute("type", "numeric")));
            }
            else if (variable.RepresentationType == RepresentationType.Text)
            {
                varDesc.Add(new XElement(NamespaceDdiCodebook25 + "varFormat", new XAttribute("type", "character")));
            }

            return varDesc;
        }

        /// <summary>
        /// Maps a summary statistic type code to its DDI 2.5 sumStat type. The code's Value is
        /// parsed by Enum.Parse, case-sensitively, as a SummaryStatisticType, and eight members map
        /// to DDI strings, for example ValidCases to vald. Any other member returns the empty
        /// string. So does any failure, such as a value Enum.Parse rejects or a null type, because
        /// the exception is caught and discarded.
        /// </summary>
        private static string GetDdi2StatisticTypeValue(CodeValue type)
        {
            string ddi2Type = string.Empty;
            try
            {
                SummaryStatisticType statType = (SummaryStatisticType)Enum.Parse(typeof(SummaryStatisticType), type.Value);
                switch (statType)
                {
                    // 2.5 Supported Values.
                    case SummaryStatisticType.Mean:
                        ddi2Type = "mean";
                        break;
                    case SummaryStatisticType.Mode:
                        ddi2Type = "mode";
                        break;
                    case SummaryStatisticType.Median:
                        ddi2Type = "median";
                        break;
                    case SummaryStatisticType.ValidCases:
                        ddi2Type = "vald";
                        break;
                    case SummaryStatisticType.InvalidCases:
                        ddi2Type = "invd";
                        break;
                    case SummaryStatisticType.Minimum:
                        ddi2Type = "min";
                        break;
                    case SummaryStatisticType.Maximum:
                        ddi2Type = "max";
                        break;
                    case SummaryStatisticType.StandardDeviation:
                        ddi2Type = "stdev";
                        break;
                }
            }
            catch (Exception)
            {

            }
            return ddi2Type;
        }
    }
}
