/*
 * Find-or-create helpers that walk a study model hierarchy and attach custom fields to versionable
 * items. Each EnsureAndGet method returns the first existing entry of a collection, or the single
 * property, and only when none exists creates one and attaches it. Repeated calls therefore return
 * the same object. The StudyUnit overloads chain these steps from StudyUnit to Archive to
 * HoldingInformation to Access, creating any missing level along the way.
 */
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

internal static class DdiModelHelpers
{
    internal static DataCollection EnsureAndGetDataCollection(this StudyUnit studyUnit)
    {
        var retVal = studyUnit.DataCollections.FirstOrDefault();

        if (retVal == null)
        {
            retVal = new DataCollection();
            // The label comes from the study's Dublin Core title only when the collection is
            // created here. An existing first collection keeps whatever label it has.
            retVal.Label.Copy(studyUnit.DublinCoreMetadata.Title);
            studyUnit.DataCollections.Add(retVal);
        }

        return retVal;
    }

    internal static ProcessingEvent EnsureAndGetProcessingEvent(this DataCollection datacollection)
    {
        var retVal = datacollection.ProcessingEvents.FirstOrDefault();

        if (retVal == null)
        {
            retVal = new ProcessingEvent();
            datacollection.ProcessingEvents.Add(retVal);
        }

        return retVal;
    }
    
    internal static CollectionEvent EnsureAndGetCollectionEvent(this DataCollection dc)
    {
        var collectionEvent = dc.CollectionEvents.FirstOrDefault();

        if (collectionEvent == null)
        {
            collectionEvent = new CollectionEvent();
            dc.CollectionEvents.Add(collectionEvent);
        }

        return collectionEvent;
    }

    internal static GrossFileStructure EnsureAndGetGrossFileStructure(this PhysicalInstance physicalInstance)
    {
        // Unlike the other helpers, this one checks a single property rather than a collection,
        // and stores the new structure back on the instance.
        var retVal = physicalInstance.FileStructure;

        if (retVal == null)
        {
            retVal = new GrossFileStructure();
            physicalInstance.FileStructure = retVal;
        }

        return retVal;
    }

    internal static Archive EnsureAndGetArchive(this StudyUnit studyUnit)
    {
        var retVal = studyUnit.Archives.FirstOrDefault();

        if (retVal == null)
        {
            retVal = new Archive();
            retVal.Label.Copy(studyUnit.DublinCoreMetadata.Title);
            studyUnit.Archives.Add(retVal);
        }

        return retVal;
    }

    internal static HoldingInformation EnsureAndGetHoldingInformation(this Archive archive)
    {
        var retVal = archive.ArchiveSpecifics.FirstOrDefault();

        if (retVal == null)
        {
            retVal = new HoldingInformation();
            archive.ArchiveSpecifics.Add(retVal);
        }

        return retVal;
    }

    internal static Access EnsureAndGetAccess(this HoldingInformation holdingInformation)
    {
        var retVal = holdingInformation.DefaultAccess.FirstOrDefault();

        if (retVal == null)
        {
            retVal = new Access();
            holdingInformation.DefaultAccess.Add(retVal);
        }

        return retVal;
    }

    /// <summary>
    /// Unlike EnsureAndGetAccess, this always appends a new Access. For example, a holding with one
    /// Access ends up with two. The archive and holding information are still found or created
    /// first.
    /// </summary>
    internal static Access CreateAccess(this StudyUnit studyUnit)
    {
        var holdingInformation = EnsureAndGetHoldingInformation(EnsureAndGetArchive(studyUnit));
        var retVal = new Access();
        holdingInformation.DefaultAccess.Add(retVal);
        return retVal;
    }


    internal static Access EnsureAndGetAccess(this StudyUnit studyUnit)
    {
        return EnsureAndGetAccess(
            EnsureAndGetHoldingInformation(
                EnsureAndGetArchive(studyUnit)));
    }

    /// <summary>
    /// Sets a field only when the element exists and its string value is not blank. For example, an
    /// element whose text is two spaces leaves the item unchanged.
    /// </summary>
    internal static void AssignCustomFieldIfPresent(this IVersionable item, XElement? element, string title)
    {
        if (element == null)
        {
            return;
        }

        var value = element.GetString();
        if (value == null || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        item.SetCustomField(title, value);
    }

    /// <summary>
    /// Skips values with no content. Otherwise it appends a new multilingual CustomField on every
    /// call without looking for an existing field with the same title, so calling it twice with one
    /// title adds two fields.
    /// </summary>
    internal static void AssignMultilingualCustomFieldIfPresent(this IVersionable item, MultilingualString value, string title)
    {
        if (!value.HasValue)
        {
            return;
        }

        var customField = new CustomField
        {
            ValueType = CustomFieldType.Multilingual,
        };

        customField.Title.Current = title;
        customField.MultilingualStringValue.Copy(value);

        item.CustomFields.Add(customField);
    }
}
