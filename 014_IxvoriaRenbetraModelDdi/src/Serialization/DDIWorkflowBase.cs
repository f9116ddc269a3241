/*
 * Builds one XmlNamespaceManager that binds short prefixes to the DDI 3.1 module namespaces and to
 * the Dublin Core, XHTML and Renbetra namespaces, so XPath queries can use names such as r: or l:.
 * The namespace URIs and four prefix names are exposed as properties, and the constructor
 * registers the URIs under fixed prefixes, so an XPath built from PREFIX_REUSABLE resolves only
 * because "r" was bound to NamespaceReusable here.
 */
using System.Xml;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Holds the shared namespace prefixes for XPath queries over DDI 3.1 documents, plus the
    /// Dublin Core, XHTML and Renbetra namespaces.
    /// </summary>
    public class DDIWorkflowBase
    {
        private bool useConciseBoundedDescription = true;

        public DDIWorkflowBase()
        {
            // A fresh NameTable per instance means each DDIWorkflowBase owns its own manager;
            // bindings added later to one instance do not show up in another.
            NsManager = new XmlNamespaceManager(new NameTable());

            // "dc2" is the Dublin Core elements namespace, which is not the same as "dc" below,
            // bound to DDI's own dcelements module; a query must use the prefix for the namespace
            // the document actually uses.
            NsManager.AddNamespace(prefix: "dc2", uri: NamespacePurlDc);
            NsManager.AddNamespace(prefix: "ddi", uri: NamespaceInstance);
            NsManager.AddNamespace(prefix: "renbetra", uri: NamespaceRenbetra);
            NsManager.AddNamespace(prefix: "exp", uri: "renbetra:experimental");

            // The PREFIX_ properties at the end of the class return four of these one-letter
            // prefixes, so renaming a prefix here means changing those properties too.
            NsManager.AddNamespace(prefix: "a", uri: NamespaceArchive);
            NsManager.AddNamespace(prefix: "cm", uri: "ddi:comparative:3_1");
            NsManager.AddNamespace(prefix: "c", uri: NamespaceConcept);
            NsManager.AddNamespace(prefix: "d", uri: NamespaceDataCollection);
            NsManager.AddNamespace(prefix: "ds", uri: "ddi:dataset:3_1");
            NsManager.AddNamespace(prefix: "dc", uri: NamespaceDC);
            NsManager.AddNamespace(prefix: "pr", uri: "ddi:ddiprofile:3_1");
            NsManager.AddNamespace(prefix: "g", uri: NamespaceGroup);
            NsManager.AddNamespace(prefix: "l", uri: NamespaceLogical);
            NsManager.AddNamespace(prefix: "p", uri: NamespacePhysicalDataProduct);
            NsManager.AddNamespace(prefix: "pi", uri: NamespacePhysicalInstance);
            NsManager.AddNamespace(prefix: "r", uri: NamespaceReusable);
            NsManager.AddNamespace(prefix: "s", uri: NamespaceStudyUnit);

            // These four physical data product variants are bound to literal URIs and have no
            // matching Namespace property.
            NsManager.AddNamespace(prefix: "m1", uri: "ddi:physicaldataproduct_ncube_normal:3_1");
            NsManager.AddNamespace(prefix: "m2", uri: "ddi:physicaldataproduct_ncube_tabular:3_1");
            NsManager.AddNamespace(prefix: "m3", uri: "ddi:physicaldataproduct_ncube_inline:3_1");
            NsManager.AddNamespace(prefix: "m4", uri: "ddi:physicaldataproduct_proprietary:3_1");

            NsManager.AddNamespace(prefix: "xhtml", uri: NamespaceXhtml);
        }

        /// <summary>
        /// The setter allows the manager to be replaced; a replacement has none of the bindings the
        /// constructor added unless the caller adds them.
        /// </summary>
        public XmlNamespaceManager NsManager { get; set; }

        public bool UseConciseBoundedDescription
        {
            get { return useConciseBoundedDescription; }
            set { useConciseBoundedDescription = value; }
        }

        /// <summary>
        /// NamespacePurlDc and NamespaceXhtml are static, so they can be read without an instance;
        /// the other namespace properties need one.
        /// </summary>
        public static string NamespacePurlDc => "http://purl.org/dc/elements/1.1/";

        public string NamespaceInstance => "ddi:instance:3_1";

        public string NamespaceArchive => "ddi:archive:3_1";

        public string NamespaceDataCollection => "ddi:datacollection:3_1";

        public string NamespaceGroup => "ddi:group:3_1";

        public string NamespaceReusable => "ddi:reusable:3_1";

        public string NamespaceDC => "ddi:dcelements:3_1";

        public string NamespaceConcept => "ddi:conceptualcomponent:3_1";

        public string NamespaceLogical => "ddi:logicalproduct:3_1";

        public string NamespaceStudyUnit => "ddi:studyunit:3_1";

        public string NamespacePhysicalDataProduct => "ddi:physicaldataproduct:3_1";

        public string NamespacePhysicalInstance => "ddi:physicalinstance:3_1";

        public static string NamespaceXhtml => "http://www.w3.org/1999/xhtml";

        public string NamespaceRenbetra => "renbetra:3_1";

        /// <summary>
        /// The value must match the prefix registered for NamespaceReusable in the constructor; for
        /// example "r:" + an element name forms an XPath step that resolves through NsManager.
        /// </summary>
        public string PREFIX_REUSABLE => "r";

        public string PREFIX_DATACOLLECTION => "d";

        public string PREFIX_LOGICAL => "l";

        public string PREFIX_CONCEPT => "c";
    }
}
