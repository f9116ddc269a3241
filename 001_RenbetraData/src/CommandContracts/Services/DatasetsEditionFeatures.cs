namespace Renbetra.Data.CommandContracts.Services;

/// <summary>
/// What each edition is entitled to.
/// </summary>
public static class DatasetsEditionFeatures
{
    /// <summary>
    /// The attribution the edition writes into its outputs: mandatory and restricted for
    /// the Personal Edition, optional for the others.
    /// </summary>
    public static OutputCitation OutputCitation(DatasetsEdition edition)
    {
        // The discard arm also catches any value that is not Personal or Professional, including
        // an undefined enum value, so those get the Enterprise attribution.
        return edition switch
        {
            DatasetsEdition.Personal => new OutputCitation(
                "Created with Renbetra Datasets Personal Edition",
                "For personal use only",
                false),
            DatasetsEdition.Professional => new OutputCitation(
                "Created with Renbetra Datasets Professional",
                null,
                true),
            _ => new OutputCitation(
                "Created with Renbetra Datasets Enterprise",
                null,
                true),
        };
    }

    /// <summary>
    /// Whether the edition may choose among metadata profiles.
    /// </summary>
    public static bool CanChooseMetadataProfiles(DatasetsEdition edition)
    {
        // Any value other than Personal passes, including Enterprise and undefined values.
        return edition != DatasetsEdition.Personal;
    }

    /// <summary>
    /// Whether the edition may customize profiles and vocabularies.
    /// </summary>
    public static bool CanCustomizeProfilesAndVocabularies(DatasetsEdition edition)
    {
        // Only Enterprise passes; Professional is allowed to choose profiles but not to customize
        // them.
        return edition == DatasetsEdition.Enterprise;
    }
}
