/*
 * Turns each of the six group relationship enums into a human-readable English label for display.
 * Each method is a switch over one enum's named members that returns a fixed phrase. Any value not
 * listed, such as an integer cast to the enum that matches no member, falls back to an empty
 * string. The methods share no state and can be called in any order as extension methods, for
 * example group.TimeRelationship.GetDescription().
 */
using System;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Declared static so the GetDescription overloads work as extension methods. The compiler
    /// picks the overload from the enum type of the receiver.
    /// </summary>
    public static class GroupEnumExtensions
    {
        /// <summary>
        /// Example: DataSetGroupRelationship.MultipleDataProductsFromSingleDataCollection yields
        /// "Multiple data products from a single data collection".
        /// </summary>
        public static string GetDescription(this DataSetGroupRelationship value)
        {
            switch (value)
            {
                case DataSetGroupRelationship.NoSpecifiedRelationship:
                    return @"No specified relationship";

                case DataSetGroupRelationship.SingleDataFileFromADataCollection:
                    return @"Single data file from a data collection";

                case DataSetGroupRelationship.MultipleDataProductsFromSingleDataCollection:
                    return @"Multiple data products from a single data collection";

                case DataSetGroupRelationship.IntegrationOfMultipoleDataSets:
                    return @"Integration of multiple data sets into a single integrated structure";

                case DataSetGroupRelationship.MultipleDataFilesFromDifferentDataCollections:
                    return @"Multiple data files each from a different data collection";

                // The empty literal here equals the string.Empty returned by the other five
                // overloads, so all six give the same result for an unlisted value.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Maps the four named instrument relationships. Both multiple-instrument members carry a
        /// "Multiple:" prefix in their labels.
        /// </summary>
        public static string GetDescription(this InstrumentGroupRelationship value)
        {
            switch (value)
            {
                case InstrumentGroupRelationship.NoSpecifiedRelationship:
                    return @"No specified relationship";

                case InstrumentGroupRelationship.Single:
                    return @"Single";

                case InstrumentGroupRelationship.MultipleIntegratedSetForDifferentSubpopulations:
                    return @"Multiple: Integrated set of 2 or more instruments used for different subpopulations";

                case InstrumentGroupRelationship.MultipleBaseWithTopicalChanges:
                    return @"Multiple: Base with Topical changes";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Example: GeographyGroupRelationship.RollingGeography yields "Rolling geography". The
        /// five labels parallel those of the panel overload below.
        /// </summary>
        public static string GetDescription(this GeographyGroupRelationship value)
        {
            switch (value)
            {
                case GeographyGroupRelationship.NoSpecifiedRelationship:
                    return @"No specified relationship";

                case GeographyGroupRelationship.SingleGeographySurveyedMultipleTimes:
                    return @"Single geography surveyed multiple times";

                case GeographyGroupRelationship.SingleGeographySurveyedOnce:
                    return @"Single geography surveyed once";

                case GeographyGroupRelationship.RollingGeography:
                    return @"Rolling geography";

                case GeographyGroupRelationship.DifferentGeographyEachSurvey:
                    return @"Different geography each survey";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Unlike the other five enums, this one's neutral member is NoFormalRelationship. Its
        /// label states that language is not a factor of grouping.
        /// </summary>
        public static string GetDescription(this LanguageGroupRelationship value)
        {
            switch (value)
            {
                case LanguageGroupRelationship.NoFormalRelationship:
                    return @"No formal relationship - not a factor of grouping";

                case LanguageGroupRelationship.SingleLanguage:
                    return @"Single language";

                case LanguageGroupRelationship.AllOriginalLanguagesWithFullLanguageEquivalence:
                    return @"All original languages with full language equivalence";

                case LanguageGroupRelationship.OriginalLanguagesPlusTranslationWithFullLanguageEquivalence:
                    return @"Original language(s) plus translation(s) with full language equivalence";

                case LanguageGroupRelationship.TranslationsFromExternalOriginalFullLanguageEquivalence:
                    return @"Translations from external original; full language equivalence";

                case LanguageGroupRelationship.TranslationsFromANonIncludedOriginalAndHaveFullLanguageEquivalence:
                    return @"Translations from a non-included original and have full language equivalence";

                // The two partial-relationship members come last, after the four full-equivalence
                // cases.
                case LanguageGroupRelationship.OriginalLanguagesPlusTranslationsWithPartialRelationship:
                    return @"Original languages(s) plus translation(s) with partial relationship";

                case LanguageGroupRelationship.TranslationsFromExternalOriginalPartialRelationships:
                    return @"Translations from external original; partial relationships";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Example: PanelGroupRelationship.SinglePanelSurveyedOnce yields "Single panel surveyed
        /// once". Any unlisted value yields an empty string.
        /// </summary>
        public static string GetDescription(this PanelGroupRelationship value)
        {
            switch (value)
            {
                case PanelGroupRelationship.NoSpecifiedRelationship:
                    return @"No specified relationship";

                case PanelGroupRelationship.SinglePanelSurveyedMultipleTimes:
                    return @"Single panel surveyed multiple times";

                case PanelGroupRelationship.SinglePanelSurveyedOnce:
                    return @"Single panel surveyed once";

                case PanelGroupRelationship.RollingPanel:
                    return @"Rolling panel";

                case PanelGroupRelationship.DifferentPanelEachSurvey:
                    return @"Different panel each survey";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Labels nest categories with colons. For example, MultipleOccurrenceIrregularLimited
        /// yields "Multiple Occurrence: Irregular Occurrence: Limited time".
        /// </summary>
        public static string GetDescription(this TimeGroupRelationship value)
        {
            switch (value)
            {
                case TimeGroupRelationship.NoSpecifiedRelationship:
                    return @"No specified relationship";

                case TimeGroupRelationship.SingleOccurrence:
                    return @"Single Occurrence";

                case TimeGroupRelationship.MultipleOccurrenceRegularContinuing:
                    return @"Multiple Occurrence: Regular Occurrence: Continuing";

                case TimeGroupRelationship.MultipleOccurrenceRegularLimited:
                    return @"Multiple Occurrence: Regular Occurrence: Limited time";

                case TimeGroupRelationship.MultipleOccurrenceIrregularContinuing:
                    return @"Multiple Occurrence: Irregular Occurrence: Continuing";

                case TimeGroupRelationship.MultipleOccurrenceIrregularLimited:
                    return @"Multiple Occurrence: Irregular Occurrence: Limited time";

                default:
                    return string.Empty;
            }
        }
    }
}
