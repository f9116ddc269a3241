/*
 * Converts a code-list-group hierarchy into DDI classification objects by copying agency, names,
 * labels, descriptions, custom fields and other material at every level. Conversion flows
 * top-down: a container group's child groups become families, a family's child groups become
 * series, and a series group's code lists become statistical classifications. Each code list's
 * extended properties are read through ClassificationExtensionHelper into classification fields.
 * Its codes are walked recursively into classification items. Items are grouped into one
 * LevelContext per nesting depth, and each LevelContext is created the first time a code at that
 * depth is met.
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public class CopenhagenMappingToDdiClassificationMapper
    {
        /// <summary>
        /// Builds a family from a group and turns each child group into a series. Only ChildGroups
        /// are walked here; the group's own code lists are not converted at this level.
        /// </summary>
        public ClassificationFamily ConvertCodeListGroupToClassificationFamily(CodeListGroup codeListGroup)
        {
            ClassificationFamily classificationFamily = new ClassificationFamily();
            classificationFamily.AgencyId = codeListGroup.AgencyId;
            classificationFamily.ItemName.Copy(codeListGroup.ItemName);
            classificationFamily.Label.Copy(codeListGroup.Label);
            classificationFamily.Description.Copy(codeListGroup.Description);
            CopyProperties(codeListGroup, classificationFamily);

            foreach (var childGroup in codeListGroup.ChildGroups)
            {
                var classificationSeries = ConvertCodeListGroupToClassificationSeries(childGroup);
                classificationFamily.ClassificationSeriesItems.Add(classificationSeries);

            }

            return classificationFamily;
        }

        /// <summary>
        /// Builds a series from a group. Only the group's Items (code lists) are converted, each
        /// into one StatisticalClassification; child groups of a series group are not visited.
        /// </summary>
        public ClassificationSeries ConvertCodeListGroupToClassificationSeries(CodeListGroup codeListGroup)
        {
            ClassificationSeries classificationSeries = new ClassificationSeries();
            classificationSeries.AgencyId = codeListGroup.AgencyId;
            classificationSeries.ItemName.Copy(codeListGroup.ItemName);
            classificationSeries.Label.Copy(codeListGroup.Label);
            classificationSeries.Description.Copy(codeListGroup.Description);
            CopyProperties(codeListGroup, classificationSeries);

            foreach (var codeList in codeListGroup.Items)
            {
                var classification = ConvertCodeListToClassification(codeList);
                classificationSeries.Classifications.Add(classification);
            }



            return classificationSeries;
        }

        /// <summary>
        /// Copies the common identity fields, then pulls the classification-specific metadata out
        /// of the code list's extended properties by fixed keys. Finally it flattens the code tree
        /// into per-depth level contexts.
        /// </summary>
        public StatisticalClassification ConvertCodeListToClassification(CodeList codeList)
        {

            StatisticalClassification classification = new StatisticalClassification();
            classification.AgencyId = codeList.AgencyId;
            classification.ItemName.Copy(codeList.ItemName);
            classification.Label.Copy(codeList.Label);
            classification.Description.Copy(codeList.Description);
            CopyProperties(codeList, classification);

            // Date and boolean values come back from the helper as return values, while
            // multilingual values such as LegalBase are filled in place through the target object
            // passed as the last argument.
            classification.ReleaseDate = ClassificationExtensionHelper.InitializeDateExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationReleaseDateKey);
            classification.ReleaseDate = ClassificationExtensionHelper.InitializeDateExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationReleaseDateKey); ;
            classification.TerminationDate = ClassificationExtensionHelper.InitializeDateExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationTerminationDateKey);
            classification.IsCurrent = ClassificationExtensionHelper.InitializeBooleanExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationIsCurrentKey);
            ClassificationExtensionHelper.InitializeExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationLegalBaseKey, classification.LegalBase);
            ClassificationExtensionHelper.InitializeExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationCopyrightKey, classification.Copyright);
            ClassificationExtensionHelper.InitializeExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationUpdatesKey, classification.Updates);
            ClassificationExtensionHelper.InitializeExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationChangesFromTheStatisticalClassificationKey, classification.ChangesFromPreceding);

            classification.IsDisseminationAllowed = ClassificationExtensionHelper.InitializeBooleanExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationIsDisseminationAllowedKey);
            classification.IsVersion = ClassificationExtensionHelper.InitializeBooleanExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationIsVersionKey);
            classification.IsUpdate = ClassificationExtensionHelper.InitializeBooleanExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationIsUpdateKey);
            classification.IsFloating = ClassificationExtensionHelper.InitializeBooleanExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationIsFloatingKey);
            // The predecessor is stored only as a composite id. The created classification is
            // marked not populated, so it acts as a reference rather than a loaded object.
            var predecessor = ClassificationExtensionHelper.InitializeExtendedProperty(codeList, ClassificationExtensionHelper.ClassificationPredecessorKey);
            if (predecessor != null)
            {
                classification.Predecessor = new StatisticalClassification() { CompositeId = predecessor, IsPopulated = false };
            }

            // Codes
            if (codeList.Codes.Count > 0)
            {
                // A level context is created only when the list has codes, so an empty code list
                // yields a classification with no level contexts at all. Depth-one items always
                // land in the context numbered 1.
                var levelNumber = 1;
                var levelContext = new LevelContext();
                levelContext.LevelNumber = levelNumber;
                levelContext.Level = new ClassificationLevel();
                levelContext.Items = new System.Collections.ObjectModel.ObservableCollection<ClassificationItem>();
                classification.LevelContexts.Add(levelContext);

                foreach (var code in codeList.Codes)
                {
                    // A null parent marks these codes as roots of the item tree.
                    ProcessCode(code, levelContext, classification, null);

                }
            }


            return classification;
        }

        /// <summary>
        /// Recursive step: creates one item for the code, appends it to the context for its depth,
        /// then descends into the child codes with this item as their parent. Parent links and
        /// level membership are both set here, so the tree shape survives in two forms.
        /// </summary>
        private void ProcessCode(Code code, LevelContext levelContext, StatisticalClassification classification, ClassificationItem? parentItem)
        {

            var classificationItem = new ClassificationItem();
            classificationItem.AgencyId = classification.AgencyId;
            classificationItem.Value = code.Value;
            classificationItem.Parent = parentItem;

            if (code.Category != null)
            {
                classificationItem.AgencyId = code.Category.AgencyId;
                classificationItem.Identifier = code.Category.Identifier;
                classificationItem.Version = code.Category.Version;
                classificationItem.ItemName.Copy(code.Category.ItemName);
                classificationItem.Label.Copy(code.Category.Label);
                classificationItem.Description.Copy(code.Category.Description);
            }


            // The item-level extended properties are read from the code's category, not from the
            // code itself.
            ClassificationExtensionHelper.InitializeExtendedProperty(code.Category, ClassificationExtensionHelper.ClassificationItemIncludesKey, classificationItem.Includes);
            ClassificationExtensionHelper.InitializeExtendedProperty(code.Category, ClassificationExtensionHelper.ClassificationItemIncludesAlsoKey, classificationItem.IncludesAlso);
            ClassificationExtensionHelper.InitializeExtendedProperty(code.Category, ClassificationExtensionHelper.ClassificationItemExcludesKey, classificationItem.Excludes);
            classificationItem.IsGenerated = ClassificationExtensionHelper.InitializeBooleanExtendedProperty(code.Category, ClassificationExtensionHelper.ClassificationItemIsGeneratedKey);
            classificationItem.IsValid = ClassificationExtensionHelper.InitializeBooleanExtendedProperty(code.Category, ClassificationExtensionHelper.ClassificationItemIsValidKey);

            // Case law is gathered into a scratch string first. A CaseLaw entry is added only when
            // that string ends up non-empty, so items without the property get an empty CaseLaws
            // collection rather than a blank entry.
            var caseLaw = new MultilingualString();
            ClassificationExtensionHelper.InitializeExtendedProperty(code.Category, ClassificationExtensionHelper.ClassificationItemCaseLawKey, caseLaw);
            if (!caseLaw.IsEmpty)
            {
                var c = new CaseLaw();
                c.Description.Copy(caseLaw);

                classificationItem.CaseLaws.Add(c);
            }

            classificationItem.ValidFrom = ClassificationExtensionHelper.InitializeDateExtendedProperty(code.Category, ClassificationExtensionHelper.ClassificationItemValidFromKey);
            classificationItem.ValidTo = ClassificationExtensionHelper.InitializeDateExtendedProperty(code.Category, ClassificationExtensionHelper.ClassificationItemValidToKey);

             


            // Add the item to the context
            levelContext.Items.Add(classificationItem);

            // Process child codes
            if (code.ChildCodes.Count > 0)
            {
                // The parent has already been added to its level at this point, so each level's
                // Items list codes in depth-first pre-order. All children of this code share the
                // one context returned here.
                var nextLevelContext = GetNextLevelContext(classification, levelContext);


                foreach (var childCode in code.ChildCodes)
                {

                    ProcessCode(childCode, nextLevelContext, classification, classificationItem);
                }
            }
        }

        /// <summary>
        /// Returns the context one level deeper than the given one and appends a new context only
        /// when none exists yet. Example: with contexts [L1], a child of a level-one code gives
        /// IndexOf = 0 and levelIndex = 1, which equals Count 1, so context 2 is created. A later
        /// level-one sibling's children again give levelIndex = 1, but Count is now 2, so they
        /// reuse context 2. Every code at the same depth therefore shares one context, regardless
        /// of parent.
        /// </summary>
        private LevelContext GetNextLevelContext(StatisticalClassification classification, LevelContext levelContext)
        {
            var levelIndex = classification.LevelContexts.IndexOf(levelContext) + 1;
            if (levelIndex == classification.LevelContexts.Count)
            {

                var nextLevelContext = new LevelContext();
                // levelIndex is zero-based and LevelNumber is one-based, so index 1 becomes level
                // 2.
                nextLevelContext.LevelNumber = levelIndex + 1;
                nextLevelContext.Level = new ClassificationLevel();
                nextLevelContext.Items = new System.Collections.ObjectModel.ObservableCollection<ClassificationItem>();
                classification.LevelContexts.Add(nextLevelContext);
                return nextLevelContext;
            }
            else {
                return (classification.LevelContexts[levelIndex]);
            }

        }

        /// <summary>
        /// Wraps a top-level group as a resource package whose type code marks it as a
        /// classification container, with each child group converted to a family. The group's label
        /// becomes the Dublin Core title; its ItemName is not carried over.
        /// </summary>
        public ResourcePackage ConvertCodeListGroupToClassificationContainer(CodeListGroup codeListGroup)
        {

            ResourcePackage classificationContainer = new ResourcePackage();
            classificationContainer.AgencyId = codeListGroup.AgencyId;
            classificationContainer.DublinCoreMetadata.Title.Copy(codeListGroup.Label);
            classificationContainer.Description.Copy(codeListGroup.Description);
            classificationContainer.TypeOfResourcePackage = (CodeValue)"ClassificationContainer";

            foreach (var childGroup in codeListGroup.ChildGroups)
            {
                var classificationFamily = ConvertCodeListGroupToClassificationFamily(childGroup);
                classificationContainer.ClassificationFamilies.Add(classificationFamily);
            }

            return classificationContainer;

        }




        /// <summary>
        /// Adds the source's custom field and other-material elements themselves to the target's
        /// collections. No new objects are created here, and existing entries on the target are
        /// kept.
        /// </summary>
        private static void CopyProperties(IVersionable source, IVersionable target)
        {
            foreach (var customField in source.CustomFields)
            {
                target.CustomFields.Add(customField);
            }

            // Copy Other Material
            foreach (var material in source.OtherMaterials)
            {
                target.OtherMaterials.Add(material);
            }
        }
    }
}
