/*
 * Enumerates the kinds of value a custom field can hold, with explicit numbers 0 to 16 so each
 * kind keeps its integer whatever the member order. The second block adds alias names that share
 * those numbers rather than adding new kinds.
 */
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace Ixvoria.Renbetra.Model {
    public enum CustomFieldType
    {
        String = 0,
        MultilingualString = 1,
        Uri = 2,
        ControlledVocabulary = 3,
        Relationship = 4,
        MultipleRelationship = 5,
        Date = 6,
        Number = 7,
        Boolean = 8,
        DateRange = 9,
        DateSpecification = 10,
        MultipleDateSpecification = 11,
        DescribedRelationship = 12,
        MultipleDescribedRelationship = 13,
        MultiSelectControlledVocabulary = 14,
        XhtmlString = 15,
        Identifier = 16,

        // Other names that callers use for the members above.
        Multilingual = MultilingualString,
        MultilingualText = MultilingualString,
        MultiString = MultilingualString,
        GeneralText = MultilingualString,
        URI = Uri,
        DateTime = Date,
        Decimal = Number,
        Integer = Number,
        ControlledVocabularyValue = ControlledVocabulary,
        MultipleControlledVocabulary = MultiSelectControlledVocabulary,
        MultipleControlledVocabularyValues = MultiSelectControlledVocabulary,
        MultiCodeValue = MultiSelectControlledVocabulary,
        Item = Relationship,
        ItemReference = Relationship,
        RelatedItemId = Relationship,
        StructuredReferenceValue = Relationship,
        MultipleItemReference = MultipleRelationship,
        MultipleRelatedItemIds = MultipleRelationship,
        EmbeddedMultilingualStringWithReference = DescribedRelationship,
        RelatedItemIdMultiString = DescribedRelationship,
        Tagged = MultipleDescribedRelationship,
        MultipleRelatedItemIdsMultiString = MultipleDescribedRelationship,
        FormatDate = DateSpecification,
        FormatTemporalCoverage = MultipleDateSpecification,
        MultipleDateSpecifications = MultipleDateSpecification
    }
}
