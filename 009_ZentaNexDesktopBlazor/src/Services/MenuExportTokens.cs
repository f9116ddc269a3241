namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Payload tokens for <see cref="MenuCommandId.ExportOpen"/>. Constants in
/// this class enumerate the tokens used by the desktop's Export menu.
///
/// <para>
/// Token convention: lowercase, prefixed by a category — <c>data-*</c> for
/// data formats, <c>dict-*</c> for dictionary formats, <c>ddi-33</c> /
/// <c>ddi-25</c> for compact DDI, and <c>jsonld-*</c> for JSON-LD profiles.
/// </para>
/// </summary>
public static class MenuExportTokens
{
    // -- Data formats ----------------------------------------------------
    public const string DataSas     = "data-sas7bdat";
    /// <summary>
    /// These are compile-time constants, so callers embed the literal strings; changing a value
    /// here means rebuilding the code that matches on them.
    /// </summary>
    public const string DataXport   = "data-xport";
    public const string DataSpss    = "data-sav";
    public const string DataStata   = "data-dta";
    public const string DataExcel   = "data-xlsx";
    public const string DataCsv     = "data-csv";
    public const string DataFeather = "data-feather";

    // -- Dictionary formats ---------------------------------------------
    public const string DictionaryPdf   = "dict-pdf";
    public const string DictionaryHtml  = "dict-html";
    public const string DictionaryExcel = "dict-xlsx";
    public const string DictionaryCsv   = "dict-csv";

    // -- Metadata (compact DDI) -----------------------------------------
    public const string DdiLifecycle = "ddi-33";
    public const string DdiCodebook  = "ddi-25";

    // -- Metadata (JSON-LD profiles) ------------------------------------
    public const string SchemaOrg = "jsonld-schemaorg";
    public const string Croissant = "jsonld-croissant";
    public const string Cdif      = "jsonld-cdif";

    // -- Metadata (other formats) ---------------------------------------
    public const string DataCite     = "datacite";
    public const string Dcat         = "dcat";
    public const string Frictionless = "frictionless";
    public const string Csvw         = "csvw";
    public const string OaiDc        = "oai-dc";
    public const string DataDoc      = "datadoc";
    public const string Premis       = "premis";
    /// <summary>
    /// Package is a bare word, so it cannot be told apart by prefix from the other metadata tokens.
    /// </summary>
    public const string Package      = "package";
}
