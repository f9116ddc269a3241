/*
 * Supplies the XML namespaces for DDI 3.2 and 3.3 documents, plus Dublin Core and XHTML, and an
 * instance-level set of current namespaces chosen by schema version. The static getters hold fixed
 * namespaces for each version. A derived class calls Set32Namespaces or Set33Namespaces to copy
 * one version's set into the instance properties and record SchemaVersion. GetNamespaceManager
 * then maps short prefixes to whichever set was chosen, so XPath queries written with those
 * prefixes work against either version. One of the two Set methods must run before
 * GetNamespaceManager or any read of the instance properties, because those properties start out
 * null.
 */
using System.Xml;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

/// <summary>
/// Utility class containing namespaces and common methods for DDI 3.2 documents
/// </summary>
public class Ddi32Base
{
    #region Namespaces

    // Non-DDI Namespaces
    public static XNamespace NamespacePurlDc           { get { return XNamespace.Get("http://purl.org/dc/elements/1.1/"); } }
    public static XNamespace NamespacePurlDcTerms      { get { return XNamespace.Get("http://purl.org/dc/terms/"); } }
    public static XNamespace NamespaceXhtml            { get { return XNamespace.Get("http://www.w3.org/1999/xhtml"); } }

    /// <summary>
    /// Qualified name for an XHTML div element, built once from the XHTML namespace URI when the
    /// type initializes.
    /// </summary>
    public static XName XhtmlDiv = XName.Get("div", Ddi32Base.NamespaceXhtml.NamespaceName);

    // DDI 3.2 Namespaces

    public static XNamespace NamespaceInstance32               { get { return XNamespace.Get("ddi:instance:3_2"); } }
    public static XNamespace NamespaceArchive32                { get { return XNamespace.Get("ddi:archive:3_2"); } }
    public static XNamespace NamespaceDataCollection32         { get { return XNamespace.Get("ddi:datacollection:3_2"); } }
    public static XNamespace NamespaceGroup32                  { get { return XNamespace.Get("ddi:group:3_2"); } }
    public static XNamespace NamespaceReusable32               { get { return XNamespace.Get("ddi:reusable:3_2"); } }
    public static XNamespace NamespaceConcept32                { get { return XNamespace.Get("ddi:conceptualcomponent:3_2"); } }
    public static XNamespace NamespaceLogical32                { get { return XNamespace.Get("ddi:logicalproduct:3_2"); } }
    public static XNamespace NamespaceStudyUnit32              { get { return XNamespace.Get("ddi:studyunit:3_2"); } }
    public static XNamespace NamespacePhysicalDataProduct32    { get { return XNamespace.Get("ddi:physicaldataproduct:3_2"); } }
    public static XNamespace NamespacePhysicalDataProductProprietary32    { get { return XNamespace.Get("ddi:physicaldataproduct_proprietary:3_2"); } }
    public static XNamespace NamespacePhysicalInstance32       { get { return XNamespace.Get("ddi:physicalinstance:3_2"); } }
    public static XNamespace NamespaceComparative32            { get { return XNamespace.Get("ddi:comparative:3_2"); } }
    public static XNamespace NamespaceDataset32                { get { return XNamespace.Get("ddi:dataset:3_2"); } }
    public static XNamespace NamespaceProfile32                { get { return XNamespace.Get("ddi:ddiprofile:3_2"); } }
    /// <summary>
    /// The extensions namespace uses the ddix scheme rather than ddi, unlike the other version
    /// namespaces above.
    /// </summary>
    public static XNamespace NamespaceExtensions32             { get { return XNamespace.Get("ddix:extensions:3_2"); } }

    // DDI 3.3 Namespaces

    public static XNamespace NamespaceInstance33               { get { return XNamespace.Get("ddi:instance:3_3"); } }
    /// <summary>
    /// Each 3.3 namespace matches its 3.2 counterpart except for the trailing 3_3 in place of 3_2.
    /// </summary>
    public static XNamespace NamespaceArchive33                { get { return XNamespace.Get("ddi:archive:3_3"); } }
    public static XNamespace NamespaceDataCollection33         { get { return XNamespace.Get("ddi:datacollection:3_3"); } }
    public static XNamespace NamespaceGroup33                  { get { return XNamespace.Get("ddi:group:3_3"); } }
    public static XNamespace NamespaceReusable33               { get { return XNamespace.Get("ddi:reusable:3_3"); } }
    public static XNamespace NamespaceConcept33                { get { return XNamespace.Get("ddi:conceptualcomponent:3_3"); } }
    public static XNamespace NamespaceLogical33                { get { return XNamespace.Get("ddi:logicalproduct:3_3"); } }
    public static XNamespace NamespaceStudyUnit33              { get { return XNamespace.Get("ddi:studyunit:3_3"); } }
    public static XNamespace NamespacePhysicalDataProduct33    { get { return XNamespace.Get("ddi:physicaldataproduct:3_3"); } }
    public static XNamespace NamespacePhysicalDataProductProprietary33    { get { return XNamespace.Get("ddi:physicaldataproduct_proprietary:3_3"); } }
    public static XNamespace NamespacePhysicalInstance33       { get { return XNamespace.Get("ddi:physicalinstance:3_3"); } }
    public static XNamespace NamespaceComparative33            { get { return XNamespace.Get("ddi:comparative:3_3"); } }
    public static XNamespace NamespaceDataset33                { get { return XNamespace.Get("ddi:dataset:3_3"); } }
    public static XNamespace NamespaceProfile33                { get { return XNamespace.Get("ddi:ddiprofile:3_3"); } }
    public static XNamespace NamespaceExtensions33             { get { return XNamespace.Get("ddix:extensions:3_3"); } }

    // Property namespaces

    public XNamespace NamespaceInstance                { get; private set; }
    public XNamespace NamespaceArchive                 { get; private set; }
    public XNamespace NamespaceDataCollection          { get; private set; }
    public XNamespace NamespaceGroup                   { get; private set; }
    public XNamespace NamespaceReusable                { get; private set; }
    public XNamespace NamespaceConcept                 { get; private set; }
    public XNamespace NamespaceLogical                 { get; private set; }
    public XNamespace NamespaceStudyUnit               { get; private set; }
    public XNamespace NamespacePhysicalDataProduct     { get; private set; }
    public XNamespace NamespacePhysicalDataProductProprietary { get; private set; }
    public XNamespace NamespacePhysicalInstance        { get; private set; }
    public XNamespace NamespaceComparative             { get; private set; }
    public XNamespace NamespaceDataset                 { get; private set; }
    public XNamespace NamespaceProfile                 { get; private set; }
    public XNamespace NamespaceExtensions              { get; private set; }

    /// <summary>
    /// Records which version's namespaces the instance properties currently hold. Both Set methods
    /// assign it together with the namespaces so the two stay consistent.
    /// </summary>
    internal DdiSchemaVersion SchemaVersion { get; set; }

    internal enum DdiSchemaVersion
    {
        DDI32,
        DDI33,
    }

    /// <summary>
    /// Points every instance namespace property at its 3.3 counterpart. Calling it after
    /// Set32Namespaces replaces the whole set, so the last Set call wins.
    /// </summary>
    protected void Set33Namespaces()
    {
        SchemaVersion = DdiSchemaVersion.DDI33;

        NamespaceInstance = NamespaceInstance33;
        NamespaceArchive = NamespaceArchive33;
        NamespaceDataCollection = NamespaceDataCollection33;
        NamespaceGroup = NamespaceGroup33;
        NamespaceReusable = NamespaceReusable33;
        NamespaceConcept = NamespaceConcept33;
        NamespaceLogical = NamespaceLogical33;
        NamespaceStudyUnit = NamespaceStudyUnit33;
        NamespacePhysicalDataProduct = NamespacePhysicalDataProduct33;
        NamespacePhysicalDataProductProprietary = NamespacePhysicalDataProductProprietary33;
        NamespacePhysicalInstance = NamespacePhysicalInstance33;
        NamespaceComparative = NamespaceComparative33;
        NamespaceDataset = NamespaceDataset33;
        NamespaceProfile = NamespaceProfile33;
        NamespaceExtensions = NamespaceExtensions33;
    }

    /// <summary>
    /// Mirrors Set33Namespaces for 3.2. It assigns the same fifteen properties, so no property is
    /// left holding a 3.3 value after a switch.
    /// </summary>
    protected void Set32Namespaces()
    {
        SchemaVersion = DdiSchemaVersion.DDI32;

        NamespaceInstance = NamespaceInstance32;
        NamespaceArchive = NamespaceArchive32;
        NamespaceDataCollection = NamespaceDataCollection32;
        NamespaceGroup = NamespaceGroup32;
        NamespaceReusable = NamespaceReusable32;
        NamespaceConcept = NamespaceConcept32;
        NamespaceLogical = NamespaceLogical32;
        NamespaceStudyUnit = NamespaceStudyUnit32;
        NamespacePhysicalDataProduct = NamespacePhysicalDataProduct32;
        NamespacePhysicalDataProductProprietary = NamespacePhysicalDataProductProprietary32;
        NamespacePhysicalInstance = NamespacePhysicalInstance32;
        NamespaceComparative = NamespaceComparative32;
        NamespaceDataset = NamespaceDataset32;
        NamespaceProfile = NamespaceProfile32;
        NamespaceExtensions = NamespaceExtensions32;
    }

    #endregion

    /// <summary>
    /// Builds a prefix-to-URI map for XPath queries over the document from the current instance
    /// namespaces. It reads NamespaceInstance and the other properties directly, so one of the Set
    /// methods must have run first, or the NamespaceName reads fail on null.
    /// </summary>
    public XmlNamespaceManager GetNamespaceManager()
    {
        // A fresh NameTable is created on each call, so every returned manager is independent and
        // adding prefixes to one does not affect another.
        var mgr = new XmlNamespaceManager(new NameTable());

        // Dublin Core elements and XHTML are the same for both versions and come from the static
        // namespaces. The DDI prefixes below follow the chosen version.
        mgr.AddNamespace("dc", NamespacePurlDc.NamespaceName);
        mgr.AddNamespace("ddi", NamespaceInstance.NamespaceName);
        mgr.AddNamespace("a", NamespaceArchive.NamespaceName);
        mgr.AddNamespace("cm", NamespaceComparative.NamespaceName);
        mgr.AddNamespace("c", NamespaceConcept.NamespaceName);
        mgr.AddNamespace("d", NamespaceDataCollection.NamespaceName);
        mgr.AddNamespace("ds", NamespaceDataset.NamespaceName);
        mgr.AddNamespace("pr", NamespaceProfile.NamespaceName);
        mgr.AddNamespace("g", NamespaceGroup.NamespaceName);
        mgr.AddNamespace("l", NamespaceLogical.NamespaceName);
        mgr.AddNamespace("p", NamespacePhysicalDataProduct.NamespaceName);
        mgr.AddNamespace("pi", NamespacePhysicalInstance.NamespaceName);
        mgr.AddNamespace("r", NamespaceReusable.NamespaceName);
        mgr.AddNamespace("s", NamespaceStudyUnit.NamespaceName);
        // No prefix is registered for Dublin Core terms, the proprietary physical data product
        // namespace or the extensions namespace. XPath that needs those must add them to the
        // returned manager.
        mgr.AddNamespace("xhtml", NamespaceXhtml.NamespaceName);

        return mgr;
    }
}
