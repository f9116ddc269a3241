
namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Represents user preferences for the application, which are persisted across sessions and can be accessed and modified through the UI.  
/// </summary>
public class UserPreferences
{

    /// <summary>
    /// Represents the selected tab in a application bar that allows users to switch between different sections of the
    /// application.  
    /// </summary>
    public string SelectedAppBarSection { get; set; } = "Data";

    /// <summary>
    /// Represents the selected tab identifier for the results display in the application.  
    /// </summary>
    public string SelectedTabId { get; set; } = "statistical-summary-tab";

    /// <summary>
    /// Gets the theme mode associated with this preference.
    /// </summary>
    public ThemeMode Theme { get; set; }

    /// <summary>
    /// Gets a value indicating whether missing values are displayed as blanks rather than placeholders.
    /// </summary>
    public bool ShowMissingValuesAsBlanks { get; set; }

    /// <summary>
    /// Gets or sets the display type for data frames.
    /// </summary>
    public DataFrameDisplayType DataFrameDisplay { get; set; }

    /// <summary>
    /// Gets or sets the display type for column headers in a data frame.
    /// </summary>
    public DataFrameColumnHeaderDisplayType DataFrameColumnHeaderDisplay { get; set; }

    /// <summary>
    /// Gets or sets the directory path used when the user last opened a file.
    /// </summary>
    public string? LastOpenDirectory { get; set; }

    /// <summary>
    /// Gets or sets the directory path where files were last saved by the user.
    /// </summary>
    public string? LastSaveDirectory { get; set; }

    /// <summary>
    /// Gets or sets the preferred document citation mode.
    /// </summary>
    public bool DocumentCitation { get; set; } = true;

    /// <summary>
    /// Gets or sets the default style that should be used when exporting documentation.
    /// </summary>
    public DocumentStyle DefaultDocumentStyle { get; set; }

    /// <summary>
    /// Gets or sets the default paper size used when generating documentation output.
    /// </summary>
    public PaperSize DefaultPaperSize { get; set; }

    /// <summary>
    /// Gets or sets the organization associated with the user or object.
    /// </summary>
    public string? OrganizationName { get; set; }

    /// <summary>
    /// Gets or sets the path to the logo image file.
    /// </summary>
    public string? LogoPath { get; set; }

    /// <summary>
    /// Gets or sets the package options last used to propose a package.
    /// </summary>
    public PackageOptions Package { get; set; } = new();

    /// <summary>
    /// Gets or sets the terms the user has added to the dictionary, in
    /// the order added.
    /// </summary>
    public List<string> SpellCheckDictionary { get; set; } = [];

    /// <summary>
    /// Gets or sets the release the user chose to follow, or null to
    /// follow the build's own release.
    /// </summary>
    public UpdateChannel? UpdateChannel { get; set; }
}
