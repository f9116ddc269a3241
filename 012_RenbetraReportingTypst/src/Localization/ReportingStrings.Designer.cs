namespace Renbetra.Reporting.Typst.Localization {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ReportingStrings {
        
        private static global::System.Resources.ResourceManager resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Renbetra.Reporting.Typst.Localization.ReportingStrings", typeof(ReportingStrings).Assembly);
                    resourceManager = temp;
                }
                return resourceManager;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} of {1} items passed this quality check..
        /// </summary>
        public static string _0N0of1N0ItemsPassedThisQualityCheck {
            get {
                return ResourceManager.GetString("_0N0of1N0ItemsPassedThisQualityCheck", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Appendix {0}. .
        /// </summary>
        public static string Appendix0 {
            get {
                return ResourceManager.GetString("Appendix0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abbreviation.
        /// </summary>
        public static string Abbreviation {
            get {
                return ResourceManager.GetString("Abbreviation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abstract.
        /// </summary>
        public static string Abstract {
            get {
                return ResourceManager.GetString("Abstract", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Access Conditions.
        /// </summary>
        public static string AccessConditions {
            get {
                return ResourceManager.GetString("AccessConditions", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Access Policies.
        /// </summary>
        public static string AccessPolicies {
            get {
                return ResourceManager.GetString("AccessPolicies", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Access Rights.
        /// </summary>
        public static string AccessRights {
            get {
                return ResourceManager.GetString("AccessRights", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Action To Minimise Losses.
        /// </summary>
        public static string ActionToMinimizeLosses {
            get {
                return ResourceManager.GetString("ActionToMinimizeLosses", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Affiliation.
        /// </summary>
        public static string Affiliation {
            get {
                return ResourceManager.GetString("Affiliation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agency.
        /// </summary>
        public static string Agency {
            get {
                return ResourceManager.GetString("Agency", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aggregation Method.
        /// </summary>
        public static string AggregationMethod {
            get {
                return ResourceManager.GetString("AggregationMethod", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Also Known As.
        /// </summary>
        public static string AlsoKnownAs {
            get {
                return ResourceManager.GetString("AlsoKnownAs", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alternate Title.
        /// </summary>
        public static string AlternateTitle {
            get {
                return ResourceManager.GetString("AlternateTitle", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Analysis Unit.
        /// </summary>
        public static string AnalysisUnit {
            get {
                return ResourceManager.GetString("AnalysisUnit", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Analysis Unit Covered.
        /// </summary>
        public static string AnalysisUnitsCovered {
            get {
                return ResourceManager.GetString("AnalysisUnitsCovered", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Archive Organization.
        /// </summary>
        public static string ArchiveOrganization {
            get {
                return ResourceManager.GetString("ArchiveOrganization", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Archives.
        /// </summary>
        public static string Archives {
            get {
                return ResourceManager.GetString("Archives", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Authorization Date.
        /// </summary>
        public static string AuthorizationDate {
            get {
                return ResourceManager.GetString("AuthorizationDate", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Authorization Source.
        /// </summary>
        public static string AuthorizationSources {
            get {
                return ResourceManager.GetString("AuthorizationSources", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Authorizing Agency.
        /// </summary>
        public static string AuthorizingAgency {
            get {
                return ResourceManager.GetString("AuthorizingAgency", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backward Skip.
        /// </summary>
        public static string BackwardSkip {
            get {
                return ResourceManager.GetString("BackwardSkip", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bottom Code.
        /// </summary>
        public static string BottomCode {
            get {
                return ResourceManager.GetString("BottomCode", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Branch {0}. .
        /// </summary>
        public static string Branch0 {
            get {
                return ResourceManager.GetString("Branch0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Built-in Document.
        /// </summary>
        public static string BuiltInDocument {
            get {
                return ResourceManager.GetString("BuiltInDocument", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Case Quantity.
        /// </summary>
        public static string CaseQuantity {
            get {
                return ResourceManager.GetString("CaseQuantity", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cases.
        /// </summary>
        public static string Cases {
            get {
                return ResourceManager.GetString("Cases", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Frequency.
        /// </summary>
        public static string Frequency {
            get {
                return ResourceManager.GetString("Frequency", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Percent&lt;br /&gt;of Total.
        /// </summary>
        public static string PercentOfTotal {
            get {
                return ResourceManager.GetString("PercentOfTotal", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Percent&lt;br /&gt;of Valid.
        /// </summary>
        public static string PercentOfValid {
            get {
                return ResourceManager.GetString("PercentOfValid", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Category Lists.
        /// </summary>
        public static string CategoryLists {
            get {
                return ResourceManager.GetString("CategoryLists", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changes From Preceding.
        /// </summary>
        public static string ChangesFromPreceding {
            get {
                return ResourceManager.GetString("ChangesFromPreceding", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changes From Prior Version.
        /// </summary>
        public static string ChangesFromPriorVersion {
            get {
                return ResourceManager.GetString("ChangesFromPriorVersion", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Characteristic.
        /// </summary>
        public static string Characteristic {
            get {
                return ResourceManager.GetString("Characteristic", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Citation.
        /// </summary>
        public static string Citation {
            get {
                return ResourceManager.GetString("Citation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Citation Requirement.
        /// </summary>
        public static string CitationRequirement {
            get {
                return ResourceManager.GetString("CitationRequirement", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Classification Correspondence Table.
        /// </summary>
        public static string ClassificationCorrespondenceTables {
            get {
                return ResourceManager.GetString("ClassificationCorrespondenceTables", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Classification Family.
        /// </summary>
        public static string ClassificationFamilies {
            get {
                return ResourceManager.GetString("ClassificationFamilies", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Classification Index.
        /// </summary>
        public static string ClassificationIndex {
            get {
                return ResourceManager.GetString("ClassificationIndex", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Classification Level.
        /// </summary>
        public static string ClassificationLevel {
            get {
                return ResourceManager.GetString("ClassificationLevel", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cleaning Operation.
        /// </summary>
        public static string CleaningOperation {
            get {
                return ResourceManager.GetString("CleaningOperation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Codebook.
        /// </summary>
        public static string Codebook {
            get {
                return ResourceManager.GetString("Codebook", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Code List Dimension.
        /// </summary>
        public static string CodeListDimension {
            get {
                return ResourceManager.GetString("CodeListDimension", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Code Lists.
        /// </summary>
        public static string CodeLists {
            get {
                return ResourceManager.GetString("CodeLists", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Coding Instructions.
        /// </summary>
        public static string CodingInstructions {
            get {
                return ResourceManager.GetString("CodingInstructions", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Collection Events.
        /// </summary>
        public static string CollectionEvents {
            get {
                return ResourceManager.GetString("CollectionEvents", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Collection Organization.
        /// </summary>
        public static string CollectionOrganization {
            get {
                return ResourceManager.GetString("CollectionOrganization", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Collection Situation.
        /// </summary>
        public static string CollectionSituation {
            get {
                return ResourceManager.GetString("CollectionSituation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Concept.
        /// </summary>
        public static string Concept {
            get {
                return ResourceManager.GetString("Concept", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Concepts.
        /// </summary>
        public static string Concepts {
            get {
                return ResourceManager.GetString("Concepts", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Concept Sources.
        /// </summary>
        public static string ConceptSources {
            get {
                return ResourceManager.GetString("ConceptSources", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conceptual Components.
        /// </summary>
        public static string ConceptualComponents {
            get {
                return ResourceManager.GetString("ConceptualComponents", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conceptual Variable.
        /// </summary>
        public static string ConceptualVariable {
            get {
                return ResourceManager.GetString("ConceptualVariable", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conceptual Variables.
        /// </summary>
        public static string ConceptualVariables {
            get {
                return ResourceManager.GetString("ConceptualVariables", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conditional.
        /// </summary>
        public static string Conditional {
            get {
                return ResourceManager.GetString("Conditional", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Confidentiality Statement.
        /// </summary>
        public static string ConfidentialityStatement {
            get {
                return ResourceManager.GetString("ConfidentialityStatement", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Constraints.
        /// </summary>
        public static string Constraints {
            get {
                return ResourceManager.GetString("Constraints", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact Organization.
        /// </summary>
        public static string ContactOrganization {
            get {
                return ResourceManager.GetString("ContactOrganization", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact Person.
        /// </summary>
        public static string ContactPerson {
            get {
                return ResourceManager.GetString("ContactPerson", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Context.
        /// </summary>
        public static string Context {
            get {
                return ResourceManager.GetString("Context", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contributor.
        /// </summary>
        public static string Contributor {
            get {
                return ResourceManager.GetString("Contributor", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Control Constructs.
        /// </summary>
        public static string ControlConstructs {
            get {
                return ResourceManager.GetString("ControlConstructs", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Control Operation.
        /// </summary>
        public static string ControlOperation {
            get {
                return ResourceManager.GetString("ControlOperation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copyright.
        /// </summary>
        public static string Copyright {
            get {
                return ResourceManager.GetString("Copyright", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Corrections.
        /// </summary>
        public static string Corrections {
            get {
                return ResourceManager.GetString("Corrections", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Country.
        /// </summary>
        public static string Country {
            get {
                return ResourceManager.GetString("Country", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Coverage.
        /// </summary>
        public static string Coverage {
            get {
                return ResourceManager.GetString("Coverage", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Creator.
        /// </summary>
        public static string Creator {
            get {
                return ResourceManager.GetString("Creator", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data.
        /// </summary>
        public static string Data {
            get {
                return ResourceManager.GetString("Data", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Collection.
        /// </summary>
        public static string DataCollection {
            get {
                return ResourceManager.GetString("DataCollection", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Collections.
        /// </summary>
        public static string DataCollections {
            get {
                return ResourceManager.GetString("DataCollections", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Files.
        /// </summary>
        public static string DataFiles {
            get {
                return ResourceManager.GetString("DataFiles", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Dictionary.
        /// </summary>
        public static string DataDictionary {
            get {
                return ResourceManager.GetString("DataDictionary", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The data dictionary describes the data that are contained in the attached data file for this study..
        /// </summary>
        public static string DataDictionaryReadingText {
            get {
                return ResourceManager.GetString("DataDictionaryReadingText", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Encryption Rules.
        /// </summary>
        public static string DataEncryptionRules {
            get {
                return ResourceManager.GetString("DataEncryptionRules", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Handling Personnel Rules.
        /// </summary>
        public static string DataHandlingPersonnelRules {
            get {
                return ResourceManager.GetString("DataHandlingPersonnelRules", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Datasets.
        /// </summary>
        public static string Datasets {
            get {
                return ResourceManager.GetString("Datasets", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Sources.
        /// </summary>
        public static string DataSources {
            get {
                return ResourceManager.GetString("DataSources", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Storage Rules.
        /// </summary>
        public static string DataStorageRules {
            get {
                return ResourceManager.GetString("DataStorageRules", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data Transfer Rules.
        /// </summary>
        public static string DataTransferRules {
            get {
                return ResourceManager.GetString("DataTransferRules", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date.
        /// </summary>
        public static string Date {
            get {
                return ResourceManager.GetString("Date", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date Format.
        /// </summary>
        public static string DateFormat {
            get {
                return ResourceManager.GetString("DateFormat", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date/Time {0}. .
        /// </summary>
        public static string DateTime0 {
            get {
                return ResourceManager.GetString("DateTime0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date/Time Format.
        /// </summary>
        public static string DateTimeFormat {
            get {
                return ResourceManager.GetString("DateTimeFormat", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date/Time.
        /// </summary>
        public static string DateTimeType {
            get {
                return ResourceManager.GetString("DateTimeType", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Decimal Positions.
        /// </summary>
        public static string DecimalPositions {
            get {
                return ResourceManager.GetString("DecimalPositions", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Decimals.
        /// </summary>
        public static string Decimals {
            get {
                return ResourceManager.GetString("Decimals", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Defining Concept.
        /// </summary>
        public static string DefiningConcept {
            get {
                return ResourceManager.GetString("DefiningConcept", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Defining Concepts.
        /// </summary>
        public static string DefiningConcepts {
            get {
                return ResourceManager.GetString("DefiningConcepts", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deposit Requirement.
        /// </summary>
        public static string DepositRequirement {
            get {
                return ResourceManager.GetString("DepositRequirement", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Derived From.
        /// </summary>
        public static string DerivedFrom {
            get {
                return ResourceManager.GetString("DerivedFrom", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Description.
        /// </summary>
        public static string Description {
            get {
                return ResourceManager.GetString("Description", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deviation From Sample Design.
        /// </summary>
        public static string DeviationFromSampleDesign {
            get {
                return ResourceManager.GetString("DeviationFromSampleDesign", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disclaimer.
        /// </summary>
        public static string Disclaimer {
            get {
                return ResourceManager.GetString("Disclaimer", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display Layout.
        /// </summary>
        public static string DisplayLayout {
            get {
                return ResourceManager.GetString("DisplayLayout", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disposal Rules.
        /// </summary>
        public static string DisposalRules {
            get {
                return ResourceManager.GetString("DisposalRules", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dummy Code.
        /// </summary>
        public static string DummyCode {
            get {
                return ResourceManager.GetString("DummyCode", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to East Longitude.
        /// </summary>
        public static string EastLongitude {
            get {
                return ResourceManager.GetString("EastLongitude", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Effective Period.
        /// </summary>
        public static string EffectivePeriod {
            get {
                return ResourceManager.GetString("EffectivePeriod", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Embargos.
        /// </summary>
        public static string Embargos {
            get {
                return ResourceManager.GetString("Embargos", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enforcement Agency.
        /// </summary>
        public static string EnforcementAgency {
            get {
                return ResourceManager.GetString("EnforcementAgency", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Excludes.
        /// </summary>
        public static string Excludes {
            get {
                return ResourceManager.GetString("Excludes", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Excludes.
        /// </summary>
        public static string ExcludesClassificationItems {
            get {
                return ResourceManager.GetString("ExcludesClassificationItems", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exclusive.
        /// </summary>
        public static string exclusive {
            get {
                return ResourceManager.GetString("exclusive", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to External Aids.
        /// </summary>
        public static string ExternalAids {
            get {
                return ResourceManager.GetString("ExternalAids", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed Checks.
        /// </summary>
        public static string FailedChecks {
            get {
                return ResourceManager.GetString("FailedChecks", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File Format.
        /// </summary>
        public static string FileFormat {
            get {
                return ResourceManager.GetString("FileFormat", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File Name.
        /// </summary>
        public static string FileName {
            get {
                return ResourceManager.GetString("FileName", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File Type.
        /// </summary>
        public static string FileType {
            get {
                return ResourceManager.GetString("FileType", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File Summary.
        /// </summary>
        public static string FileSummary {
            get {
                return ResourceManager.GetString("FileSummary", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to First.
        /// </summary>
        public static string First {
            get {
                return ResourceManager.GetString("First", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to First Value.
        /// </summary>
        public static string FirstValue {
            get {
                return ResourceManager.GetString("FirstValue", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Formal.
        /// </summary>
        public static string Formal {
            get {
                return ResourceManager.GetString("Formal", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Format.
        /// </summary>
        public static string Format {
            get {
                return ResourceManager.GetString("Format", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Form Number.
        /// </summary>
        public static string FormNumber {
            get {
                return ResourceManager.GetString("FormNumber", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Forward Skip.
        /// </summary>
        public static string ForwardSkip {
            get {
                return ResourceManager.GetString("ForwardSkip", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Front Matter.
        /// </summary>
        public static string FrontMatter {
            get {
                return ResourceManager.GetString("FrontMatter", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Funding Information.
        /// </summary>
        public static string FundingInformation {
            get {
                return ResourceManager.GetString("FundingInformation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Funder.
        /// </summary>
        public static string Funder {
            get {
                return ResourceManager.GetString("Funder", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Future Events.
        /// </summary>
        public static string FutureEvents {
            get {
                return ResourceManager.GetString("FutureEvents", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to General Data Format.
        /// </summary>
        public static string GeneralDataFormat {
            get {
                return ResourceManager.GetString("GeneralDataFormat", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Generated {0}.
        /// </summary>
        public static string Generated0 {
            get {
                return ResourceManager.GetString("Generated0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Generic Output Format.
        /// </summary>
        public static string GenericOutputFormat {
            get {
                return ResourceManager.GetString("GenericOutputFormat", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Geographic.
        /// </summary>
        public static string Geographic {
            get {
                return ResourceManager.GetString("Geographic", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Geography.
        /// </summary>
        public static string Geography {
            get {
                return ResourceManager.GetString("Geography", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hierarchical Structure.
        /// </summary>
        public static string HierarchicalStructure {
            get {
                return ResourceManager.GetString("HierarchicalStructure", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to High.
        /// </summary>
        public static string High {
            get {
                return ResourceManager.GetString("High", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Highest Level.
        /// </summary>
        public static string HighestLevel {
            get {
                return ResourceManager.GetString("HighestLevel", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Identifier.
        /// </summary>
        public static string Identifier {
            get {
                return ResourceManager.GetString("Identifier", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Image.
        /// </summary>
        public static string Image {
            get {
                return ResourceManager.GetString("Image", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Includes.
        /// </summary>
        public static string Includes {
            get {
                return ResourceManager.GetString("Includes", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Includes Also.
        /// </summary>
        public static string IncludesAlso {
            get {
                return ResourceManager.GetString("IncludesAlso", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Inclusive.
        /// </summary>
        public static string inclusive {
            get {
                return ResourceManager.GetString("inclusive", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Inclusive High.
        /// </summary>
        public static string InclusiveHigh {
            get {
                return ResourceManager.GetString("InclusiveHigh", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Inclusive Low.
        /// </summary>
        public static string InclusiveLow {
            get {
                return ResourceManager.GetString("InclusiveLow", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instructions.
        /// </summary>
        public static string Instructions {
            get {
                return ResourceManager.GetString("Instructions", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instruments.
        /// </summary>
        public static string Instruments {
            get {
                return ResourceManager.GetString("Instruments", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Intended Frequency.
        /// </summary>
        public static string IntendedFrequency {
            get {
                return ResourceManager.GetString("IntendedFrequency", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Intent.
        /// </summary>
        public static string Intent {
            get {
                return ResourceManager.GetString("Intent", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Interval.
        /// </summary>
        public static string Interval {
            get {
                return ResourceManager.GetString("Interval", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Interviewer Instructions.
        /// </summary>
        public static string InterviewerInstructions {
            get {
                return ResourceManager.GetString("InterviewerInstructions", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid.
        /// </summary>
        public static string Invalid {
            get {
                return ResourceManager.GetString("Invalid", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Current.
        /// </summary>
        public static string IsCurrent {
            get {
                return ResourceManager.GetString("IsCurrent", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Dissemination Allowed.
        /// </summary>
        public static string IsDisseminationAllowed {
            get {
                return ResourceManager.GetString("IsDisseminationAllowed", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Floating.
        /// </summary>
        public static string IsFloating {
            get {
                return ResourceManager.GetString("IsFloating", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Generated.
        /// </summary>
        public static string IsGenerated {
            get {
                return ResourceManager.GetString("IsGenerated", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Required.
        /// </summary>
        public static string IsRequired {
            get {
                return ResourceManager.GetString("IsRequired", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Update.
        /// </summary>
        public static string IsUpdate {
            get {
                return ResourceManager.GetString("IsUpdate", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Valid.
        /// </summary>
        public static string IsValid {
            get {
                return ResourceManager.GetString("IsValid", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is Version.
        /// </summary>
        public static string IsVersion {
            get {
                return ResourceManager.GetString("IsVersion", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Items.
        /// </summary>
        public static string Items {
            get {
                return ResourceManager.GetString("Items", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Iteration Value.
        /// </summary>
        public static string IterationValue {
            get {
                return ResourceManager.GetString("IterationValue", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Keywords.
        /// </summary>
        public static string Keywords {
            get {
                return ResourceManager.GetString("Keywords", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Kind of Data.
        /// </summary>
        public static string KindOfData {
            get {
                return ResourceManager.GetString("KindOfData", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Label.
        /// </summary>
        public static string Label {
            get {
                return ResourceManager.GetString("Label", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Language.
        /// </summary>
        public static string Language {
            get {
                return ResourceManager.GetString("Language", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Languages.
        /// </summary>
        public static string Languages {
            get {
                return ResourceManager.GetString("Languages", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last.
        /// </summary>
        public static string Last {
            get {
                return ResourceManager.GetString("Last", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Legal Base.
        /// </summary>
        public static string LegalBase {
            get {
                return ResourceManager.GetString("LegalBase", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Legal Mandate.
        /// </summary>
        public static string LegalMandate {
            get {
                return ResourceManager.GetString("LegalMandate", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Legal Name.
        /// </summary>
        public static string LegalName {
            get {
                return ResourceManager.GetString("LegalName", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Level.
        /// </summary>
        public static string Level {
            get {
                return ResourceManager.GetString("Level", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Level {0}.
        /// </summary>
        public static string Level0 {
            get {
                return ResourceManager.GetString("Level0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Level Code Structure.
        /// </summary>
        public static string LevelCodeStructure {
            get {
                return ResourceManager.GetString("LevelCodeStructure", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Level Type.
        /// </summary>
        public static string LevelType {
            get {
                return ResourceManager.GetString("LevelType", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to License.
        /// </summary>
        public static string License {
            get {
                return ResourceManager.GetString("License", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Location.
        /// </summary>
        public static string Location {
            get {
                return ResourceManager.GetString("Location", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Logical Products.
        /// </summary>
        public static string LogicalProducts {
            get {
                return ResourceManager.GetString("LogicalProducts", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Logo.
        /// </summary>
        public static string Logo {
            get {
                return ResourceManager.GetString("Logo", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loop from 0 to 1 step 2.
        /// </summary>
        public static string LoopFrom0To1Step2 {
            get {
                return ResourceManager.GetString("LoopFrom0To1Step2", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Low.
        /// </summary>
        public static string Low {
            get {
                return ResourceManager.GetString("Low", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lowest Level.
        /// </summary>
        public static string LowestLevel {
            get {
                return ResourceManager.GetString("LowestLevel", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Maintenance Unit.
        /// </summary>
        public static string MaintenanceUnit {
            get {
                return ResourceManager.GetString("MaintenanceUnit", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Managed Representation Type.
        /// </summary>
        public static string ManagedRepresentationTypes {
            get {
                return ResourceManager.GetString("ManagedRepresentationTypes", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mapping.
        /// </summary>
        public static string Mapping {
            get {
                return ResourceManager.GetString("Mapping", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Marked.
        /// </summary>
        public static string MarkedIncrement {
            get {
                return ResourceManager.GetString("MarkedIncrement", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Material Type.
        /// </summary>
        public static string MaterialType {
            get {
                return ResourceManager.GetString("MaterialType", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Maximum.
        /// </summary>
        public static string Maximum {
            get {
                return ResourceManager.GetString("Maximum", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Maximum Allowed.
        /// </summary>
        public static string MaximumAllowed {
            get {
                return ResourceManager.GetString("MaximumAllowed", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Maximum Length.
        /// </summary>
        public static string MaximumLength {
            get {
                return ResourceManager.GetString("MaximumLength", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mean.
        /// </summary>
        public static string Mean {
            get {
                return ResourceManager.GetString("Mean", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement Unit.
        /// </summary>
        public static string MeasurementUnit {
            get {
                return ResourceManager.GetString("MeasurementUnit", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Median.
        /// </summary>
        public static string Median {
            get {
                return ResourceManager.GetString("Median", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Metadata Validation Report.
        /// </summary>
        public static string MetadataValidationReport {
            get {
                return ResourceManager.GetString("MetadataValidationReport", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Methodology.
        /// </summary>
        public static string Methodology {
            get {
                return ResourceManager.GetString("Methodology", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Middle.
        /// </summary>
        public static string Middle {
            get {
                return ResourceManager.GetString("Middle", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to MIME Type.
        /// </summary>
        public static string MIMEType {
            get {
                return ResourceManager.GetString("MIMEType", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum.
        /// </summary>
        public static string Minimum {
            get {
                return ResourceManager.GetString("Minimum", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum Length.
        /// </summary>
        public static string MinimumLength {
            get {
                return ResourceManager.GetString("MinimumLength", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Minimum Required.
        /// </summary>
        public static string MinimumRequired {
            get {
                return ResourceManager.GetString("MinimumRequired", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Missing.
        /// </summary>
        public static string Missing {
            get {
                return ResourceManager.GetString("Missing", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Missing Values.
        /// </summary>
        public static string MissingValues {
            get {
                return ResourceManager.GetString("MissingValues", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mode Of Collection.
        /// </summary>
        public static string ModeOfCollection {
            get {
                return ResourceManager.GetString("ModeOfCollection", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        public static string Name {
            get {
                return ResourceManager.GetString("Name", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to N Cubes.
        /// </summary>
        public static string NCubes {
            get {
                return ResourceManager.GetString("NCubes", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No.
        /// </summary>
        public static string No {
            get {
                return ResourceManager.GetString("No", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to North Latitude.
        /// </summary>
        public static string NorthLatitude {
            get {
                return ResourceManager.GetString("NorthLatitude", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Note.
        /// </summary>
        public static string Note {
            get {
                return ResourceManager.GetString("Note", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Numeric.
        /// </summary>
        public static string Numeric {
            get {
                return ResourceManager.GetString("Numeric", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Numeric Details.
        /// </summary>
        public static string NumericDetails {
            get {
                return ResourceManager.GetString("NumericDetails", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Numeric Type.
        /// </summary>
        public static string NumericType {
            get {
                return ResourceManager.GetString("NumericType", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to of.
        /// </summary>
        public static string of {
            get {
                return ResourceManager.GetString("of", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ORCID.
        /// </summary>
        public static string ORCID {
            get {
                return ResourceManager.GetString("ORCID", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Organizations.
        /// </summary>
        public static string Organizations {
            get {
                return ResourceManager.GetString("Organizations", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Other Appraisal Information.
        /// </summary>
        public static string OtherAppraisalInformation {
            get {
                return ResourceManager.GetString("OtherAppraisalInformation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Other Materials.
        /// </summary>
        public static string OtherMaterials {
            get {
                return ResourceManager.GetString("OtherMaterials", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Panel.
        /// </summary>
        public static string Panel {
            get {
                return ResourceManager.GetString("Panel", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parent.
        /// </summary>
        public static string Parent {
            get {
                return ResourceManager.GetString("Parent", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parent Concepts.
        /// </summary>
        public static string ParentConcepts {
            get {
                return ResourceManager.GetString("ParentConcepts", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Period.
        /// </summary>
        public static string Period {
            get {
                return ResourceManager.GetString("Period", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updates.
        /// </summary>
        public static string PermissibleUpdates {
            get {
                return ResourceManager.GetString("PermissibleUpdates", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Persistent ID.
        /// </summary>
        public static string PersistentID {
            get {
                return ResourceManager.GetString("PersistentID", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Physical Instances.
        /// </summary>
        public static string PhysicalInstances {
            get {
                return ResourceManager.GetString("PhysicalInstances", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Physical Products.
        /// </summary>
        public static string PhysicalProducts {
            get {
                return ResourceManager.GetString("PhysicalProducts", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Physical Structures.
        /// </summary>
        public static string PhysicalStructures {
            get {
                return ResourceManager.GetString("PhysicalStructures", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Post Question Text.
        /// </summary>
        public static string PostQuestionText {
            get {
                return ResourceManager.GetString("PostQuestionText", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Predecessor.
        /// </summary>
        public static string Predecessor {
            get {
                return ResourceManager.GetString("Predecessor", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preferred.
        /// </summary>
        public static string Preferred {
            get {
                return ResourceManager.GetString("Preferred", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Prefix.
        /// </summary>
        public static string Prefix {
            get {
                return ResourceManager.GetString("Prefix", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pre Question Text.
        /// </summary>
        public static string PreQuestionText {
            get {
                return ResourceManager.GetString("PreQuestionText", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Processing Events.
        /// </summary>
        public static string ProcessingEvents {
            get {
                return ResourceManager.GetString("ProcessingEvents", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Publication Date.
        /// </summary>
        public static string PublicationDate {
            get {
                return ResourceManager.GetString("PublicationDate", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Publications.
        /// </summary>
        public static string Publications {
            get {
                return ResourceManager.GetString("Publications", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Publisher.
        /// </summary>
        public static string Publisher {
            get {
                return ResourceManager.GetString("Publisher", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Purpose.
        /// </summary>
        public static string Purpose {
            get {
                return ResourceManager.GetString("Purpose", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quality Statement.
        /// </summary>
        public static string QualityStatements {
            get {
                return ResourceManager.GetString("QualityStatements", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Question.
        /// </summary>
        public static string Question {
            get {
                return ResourceManager.GetString("Question", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Question Intent.
        /// </summary>
        public static string QuestionIntent {
            get {
                return ResourceManager.GetString("QuestionIntent", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Questions.
        /// </summary>
        public static string Questions {
            get {
                return ResourceManager.GetString("Questions", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Question Text.
        /// </summary>
        public static string QuestionText {
            get {
                return ResourceManager.GetString("QuestionText", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Range.
        /// </summary>
        public static string Range {
            get {
                return ResourceManager.GetString("Range", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rationale.
        /// </summary>
        public static string Rationale {
            get {
                return ResourceManager.GetString("Rationale", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Details on how to use this document..
        /// </summary>
        public static string ReadingThisDocument {
            get {
                return ResourceManager.GetString("ReadingThisDocument", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recommended Data Type.
        /// </summary>
        public static string RecommendedDataType {
            get {
                return ResourceManager.GetString("RecommendedDataType", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Record Layouts.
        /// </summary>
        public static string RecordLayouts {
            get {
                return ResourceManager.GetString("RecordLayouts", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Record Relationships.
        /// </summary>
        public static string RecordRelationships {
            get {
                return ResourceManager.GetString("RecordRelationships", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Regular Expression.
        /// </summary>
        public static string RegularExpression {
            get {
                return ResourceManager.GetString("RegularExpression", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Related Materials.
        /// </summary>
        public static string RelatedMaterials {
            get {
                return ResourceManager.GetString("RelatedMaterials", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Relation.
        /// </summary>
        public static string Relation {
            get {
                return ResourceManager.GetString("Relation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Release Date.
        /// </summary>
        public static string ReleaseDate {
            get {
                return ResourceManager.GetString("ReleaseDate", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reports for this item type are not currently supported..
        /// </summary>
        public static string ReportsForThisItemTypeAreNotCurrentlySupported {
            get {
                return ResourceManager.GetString("ReportsForThisItemTypeAreNotCurrentlySupported", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Represented Variables.
        /// </summary>
        public static string RepresentedVariables {
            get {
                return ResourceManager.GetString("RepresentedVariables", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Response Rate.
        /// </summary>
        public static string ResponseRate {
            get {
                return ResourceManager.GetString("ResponseRate", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Responses.
        /// </summary>
        public static string Responses {
            get {
                return ResourceManager.GetString("Responses", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resource Packages.
        /// </summary>
        public static string ResourcePackages {
            get {
                return ResourceManager.GetString("ResourcePackages", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Response Unit.
        /// </summary>
        public static string ResponseUnit {
            get {
                return ResourceManager.GetString("ResponseUnit", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restrictions.
        /// </summary>
        public static string Restrictions {
            get {
                return ResourceManager.GetString("Restrictions", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Role.
        /// </summary>
        public static string Role {
            get {
                return ResourceManager.GetString("Role", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Roster Dimension.
        /// </summary>
        public static string RosterDimension {
            get {
                return ResourceManager.GetString("RosterDimension", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sample.
        /// </summary>
        public static string Sample {
            get {
                return ResourceManager.GetString("Sample", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sampling Error.
        /// </summary>
        public static string SamplingError {
            get {
                return ResourceManager.GetString("SamplingError", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sampling Procedure.
        /// </summary>
        public static string SamplingProcedure {
            get {
                return ResourceManager.GetString("SamplingProcedure", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale.
        /// </summary>
        public static string Scale {
            get {
                return ResourceManager.GetString("Scale", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selection Type.
        /// </summary>
        public static string SelectionType {
            get {
                return ResourceManager.GetString("SelectionType", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select up to.
        /// </summary>
        public static string SelectUpTo {
            get {
                return ResourceManager.GetString("SelectUpTo", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Size in Bytes.
        /// </summary>
        public static string SizeInBytes {
            get {
                return ResourceManager.GetString("SizeInBytes", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source.
        /// </summary>
        public static string Source {
            get {
                return ResourceManager.GetString("Source", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Classification.
        /// </summary>
        public static string SourceClassification {
            get {
                return ResourceManager.GetString("SourceClassification", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Level.
        /// </summary>
        public static string SourceLevel {
            get {
                return ResourceManager.GetString("SourceLevel", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Question.
        /// </summary>
        public static string SourceQuestion {
            get {
                return ResourceManager.GetString("SourceQuestion", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Record.
        /// </summary>
        public static string SourceRecord {
            get {
                return ResourceManager.GetString("SourceRecord", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Variable.
        /// </summary>
        public static string SourceVariable {
            get {
                return ResourceManager.GetString("SourceVariable", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Variables.
        /// </summary>
        public static string SourceVariables {
            get {
                return ResourceManager.GetString("SourceVariables", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to South Latitude.
        /// </summary>
        public static string SouthLatitude {
            get {
                return ResourceManager.GetString("SouthLatitude", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Spatial Coverage.
        /// </summary>
        public static string SpatialCoverage {
            get {
                return ResourceManager.GetString("SpatialCoverage", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Statement.
        /// </summary>
        public static string Statement {
            get {
                return ResourceManager.GetString("Statement", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Statement of Authorization.
        /// </summary>
        public static string StatementOfAuthorization {
            get {
                return ResourceManager.GetString("StatementOfAuthorization", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Statistical Data File.
        /// </summary>
        public static string StatisticalDataFile {
            get {
                return ResourceManager.GetString("StatisticalDataFile", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Std Dev.
        /// </summary>
        public static string StdDev {
            get {
                return ResourceManager.GetString("StdDev", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Study Relationships.
        /// </summary>
        public static string StudyRelationships {
            get {
                return ResourceManager.GetString("StudyRelationships", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Study.
        /// </summary>
        public static string Studies {
            get {
                return ResourceManager.GetString("Studies", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sub Series.
        /// </summary>
        public static string SubSeries {
            get {
                return ResourceManager.GetString("SubSeries", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Subjects.
        /// </summary>
        public static string Subjects {
            get {
                return ResourceManager.GetString("Subjects", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Subtitle.
        /// </summary>
        public static string Subtitle {
            get {
                return ResourceManager.GetString("Subtitle", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Successor.
        /// </summary>
        public static string Successor {
            get {
                return ResourceManager.GetString("Successor", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Suffix.
        /// </summary>
        public static string Suffix {
            get {
                return ResourceManager.GetString("Suffix", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Target Classification.
        /// </summary>
        public static string TargetClassification {
            get {
                return ResourceManager.GetString("TargetClassification", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Target Level.
        /// </summary>
        public static string TargetLevel {
            get {
                return ResourceManager.GetString("TargetLevel", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Target Record.
        /// </summary>
        public static string TargetRecord {
            get {
                return ResourceManager.GetString("TargetRecord", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Target Variable.
        /// </summary>
        public static string TargetVariable {
            get {
                return ResourceManager.GetString("TargetVariable", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Temporal.
        /// </summary>
        public static string Temporal {
            get {
                return ResourceManager.GetString("Temporal", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Termination Date.
        /// </summary>
        public static string TerminationDate {
            get {
                return ResourceManager.GetString("TerminationDate", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Text.
        /// </summary>
        public static string Text {
            get {
                return ResourceManager.GetString("Text", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This group has no items.
        /// </summary>
        public static string ThisGroupHasNoItems {
            get {
                return ResourceManager.GetString("ThisGroupHasNoItems", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This quality check did not apply to any items..
        /// </summary>
        public static string ThisQualityCheckDidNotApplyToAnyItems {
            get {
                return ResourceManager.GetString("ThisQualityCheckDidNotApplyToAnyItems", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This set has no items.
        /// </summary>
        public static string ThisSetHasNoItems {
            get {
                return ResourceManager.GetString("ThisSetHasNoItems", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time.
        /// </summary>
        public static string Time {
            get {
                return ResourceManager.GetString("Time", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time Method.
        /// </summary>
        public static string TimeMethod {
            get {
                return ResourceManager.GetString("TimeMethod", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Title.
        /// </summary>
        public static string Title {
            get {
                return ResourceManager.GetString("Title", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Top Code.
        /// </summary>
        public static string TopCode {
            get {
                return ResourceManager.GetString("TopCode", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Total.
        /// </summary>
        public static string Total {
            get {
                return ResourceManager.GetString("Total", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type.
        /// </summary>
        public static string Type {
            get {
                return ResourceManager.GetString("Type", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type Of Access.
        /// </summary>
        public static string TypeOfAccess {
            get {
                return ResourceManager.GetString("TypeOfAccess", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit Type Classified.
        /// </summary>
        public static string UnitTypeClassified {
            get {
                return ResourceManager.GetString("UnitTypeClassified", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit Types.
        /// </summary>
        public static string UnitTypes {
            get {
                return ResourceManager.GetString("UnitTypes", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Universe.
        /// </summary>
        public static string Universe {
            get {
                return ResourceManager.GetString("Universe", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Universes.
        /// </summary>
        public static string Universes {
            get {
                return ResourceManager.GetString("Universes", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Untitled.
        /// </summary>
        public static string Untitled {
            get {
                return ResourceManager.GetString("Untitled", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Until {0}.
        /// </summary>
        public static string Until0 {
            get {
                return ResourceManager.GetString("Until0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updates.
        /// </summary>
        public static string Updates {
            get {
                return ResourceManager.GetString("Updates", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updates Allowed.
        /// </summary>
        public static string UpdatesAllowed {
            get {
                return ResourceManager.GetString("UpdatesAllowed", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URI.
        /// </summary>
        public static string URI {
            get {
                return ResourceManager.GetString("URI", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string URL {
            get {
                return ResourceManager.GetString("URL", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URN.
        /// </summary>
        public static string URN {
            get {
                return ResourceManager.GetString("URN", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valid.
        /// </summary>
        public static string Valid {
            get {
                return ResourceManager.GetString("Valid", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valid From.
        /// </summary>
        public static string ValidFrom {
            get {
                return ResourceManager.GetString("ValidFrom", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valid To.
        /// </summary>
        public static string ValidTo {
            get {
                return ResourceManager.GetString("ValidTo", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value.
        /// </summary>
        public static string Value {
            get {
                return ResourceManager.GetString("Value", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value Increment.
        /// </summary>
        public static string ValueIncrement {
            get {
                return ResourceManager.GetString("ValueIncrement", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variable Count.
        /// </summary>
        public static string VariableCount {
            get {
                return ResourceManager.GetString("VariableCount", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variables.
        /// </summary>
        public static string Variables {
            get {
                return ResourceManager.GetString("Variables", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changes From Base.
        /// </summary>
        public static string VariantChangesFromBase {
            get {
                return ResourceManager.GetString("VariantChangesFromBase", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variant Of.
        /// </summary>
        public static string VariantOf {
            get {
                return ResourceManager.GetString("VariantOf", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Purpose.
        /// </summary>
        public static string VariantPurpose {
            get {
                return ResourceManager.GetString("VariantPurpose", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weight.
        /// </summary>
        public static string Weight {
            get {
                return ResourceManager.GetString("Weight", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weighting.
        /// </summary>
        public static string Weighting {
            get {
                return ResourceManager.GetString("Weighting", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to West Longitude.
        /// </summary>
        public static string WestLongitude {
            get {
                return ResourceManager.GetString("WestLongitude", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to While {0}.
        /// </summary>
        public static string While0 {
            get {
                return ResourceManager.GetString("While0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yes.
        /// </summary>
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Metadata.
        /// </summary>
        public static string Metadata {
            get {
                return ResourceManager.GetString("Metadata", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Survey Specification.
        /// </summary>
        public static string SurveySpecification {
            get {
                return ResourceManager.GetString("SurveySpecification", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Survey Instrument Specification.
        /// </summary>
        public static string SurveyInstrumentSpecification {
            get {
                return ResourceManager.GetString("SurveyInstrumentSpecification", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Questionnaire.
        /// </summary>
        public static string Questionnaire {
            get {
                return ResourceManager.GetString("Questionnaire", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contents.
        /// </summary>
        public static string Contents {
            get {
                return ResourceManager.GetString("Contents", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} of {1}.
        /// </summary>
        public static string _0Of1 {
            get {
                return ResourceManager.GetString("_0Of1", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edition {0}.
        /// </summary>
        public static string Edition0 {
            get {
                return ResourceManager.GetString("Edition0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to from {0}.
        /// </summary>
        public static string LanguageSource0 {
            get {
                return ResourceManager.GetString("LanguageSource0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edition {0}.{1}.
        /// </summary>
        public static string EditionFallback01 {
            get {
                return ResourceManager.GetString("EditionFallback01", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sections.
        /// </summary>
        public static string Sections {
            get {
                return ResourceManager.GetString("Sections", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Output Variables.
        /// </summary>
        public static string OutputVariables {
            get {
                return ResourceManager.GetString("OutputVariables", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Appendix A — Output Variables.
        /// </summary>
        public static string AppendixA {
            get {
                return ResourceManager.GetString("AppendixA", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Appendix A.
        /// </summary>
        public static string AppendixA0 {
            get {
                return ResourceManager.GetString("AppendixA0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Section.
        /// </summary>
        public static string Section {
            get {
                return ResourceManager.GetString("Section", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Repeating group.
        /// </summary>
        public static string RepeatingGroup {
            get {
                return ResourceManager.GetString("RepeatingGroup", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} in {1}.
        /// </summary>
        public static string _0In1 {
            get {
                return ResourceManager.GetString("_0In1", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Repeating.
        /// </summary>
        public static string Repeating {
            get {
                return ResourceManager.GetString("Repeating", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 question.
        /// </summary>
        public static string _1Question {
            get {
                return ResourceManager.GetString("_1Question", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} questions.
        /// </summary>
        public static string _0Questions {
            get {
                return ResourceManager.GetString("_0Questions", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 variable.
        /// </summary>
        public static string _1Variable {
            get {
                return ResourceManager.GetString("_1Variable", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} variables.
        /// </summary>
        public static string _0Variables {
            get {
                return ResourceManager.GetString("_0Variables", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This questionnaire consists of {0} sections containing {1} questions and producing {2} output variables across {3}..
        /// </summary>
        public static string SpecReadingText0123 {
            get {
                return ResourceManager.GetString("SpecReadingText0123", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Each output variable archives an answer from the interview, a value computed by a rule, or (for a repeating group) the number of instances administered. For a grid, one variable is listed per individual response box..
        /// </summary>
        public static string OutputsAppendixIntro {
            get {
                return ResourceManager.GetString("OutputsAppendixIntro", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This questionnaire defines no output variables. .
        /// </summary>
        public static string NoOutputVariables {
            get {
                return ResourceManager.GetString("NoOutputVariables", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rule.
        /// </summary>
        public static string Rule {
            get {
                return ResourceManager.GetString("Rule", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Roster.
        /// </summary>
        public static string Roster {
            get {
                return ResourceManager.GetString("Roster", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ask when.
        /// </summary>
        public static string AskWhen {
            get {
                return ResourceManager.GetString("AskWhen", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Computed when.
        /// </summary>
        public static string ComputedWhen {
            get {
                return ResourceManager.GetString("ComputedWhen", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checked when.
        /// </summary>
        public static string CheckedWhen {
            get {
                return ResourceManager.GetString("CheckedWhen", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shown when.
        /// </summary>
        public static string ShownWhen {
            get {
                return ResourceManager.GetString("ShownWhen", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fails when.
        /// </summary>
        public static string FailsWhen {
            get {
                return ResourceManager.GetString("FailsWhen", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Message shown.
        /// </summary>
        public static string MessageShown {
            get {
                return ResourceManager.GetString("MessageShown", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Required.
        /// </summary>
        public static string Required {
            get {
                return ResourceManager.GetString("Required", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Don&apos;t Know allowed.
        /// </summary>
        public static string DontKnowAllowed {
            get {
                return ResourceManager.GetString("DontKnowAllowed", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refused allowed.
        /// </summary>
        public static string RefusedAllowed {
            get {
                return ResourceManager.GetString("RefusedAllowed", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Each entry in this roster produces its own set of output variables; the total number of values a roster collects depends on how many entries are completed.
        /// </summary>
        public static string RosterOutputsNote {
            get {
                return ResourceManager.GetString("RosterOutputsNote", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The sequence repeats once..
        /// </summary>
        public static string RepeatsOnce {
            get {
                return ResourceManager.GetString("RepeatsOnce", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The sequence repeats {0} times..
        /// </summary>
        public static string Repeats0Times {
            get {
                return ResourceManager.GetString("Repeats0Times", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The sequence repeats once per answer to {0}..
        /// </summary>
        public static string RepeatsOncePerAnswerTo0 {
            get {
                return ResourceManager.GetString("RepeatsOncePerAnswerTo0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The sequence repeats once for each entry, collecting its details..
        /// </summary>
        public static string RepeatsOncePerEntry {
            get {
                return ResourceManager.GetString("RepeatsOncePerEntry", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The sequence repeats once for each entry, up to {0} entries..
        /// </summary>
        public static string UpTo0Entries {
            get {
                return ResourceManager.GetString("UpTo0Entries", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Each entry is a {0}..
        /// </summary>
        public static string EachEntryIsA0 {
            get {
                return ResourceManager.GetString("EachEntryIsA0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The sequence repeats until {0}..
        /// </summary>
        public static string RepeatsUntil0 {
            get {
                return ResourceManager.GetString("RepeatsUntil0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The sequence repeats while {0}..
        /// </summary>
        public static string RepeatsWhile0 {
            get {
                return ResourceManager.GetString("RepeatsWhile0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mark all that apply for each row.
        /// </summary>
        public static string GridMarkAllPerRow {
            get {
                return ResourceManager.GetString("GridMarkAllPerRow", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mark one box for each row.
        /// </summary>
        public static string GridOneAnswerPerRow {
            get {
                return ResourceManager.GetString("GridOneAnswerPerRow", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mark the appropriate response in each cell.
        /// </summary>
        public static string GridOneResponsePerCell {
            get {
                return ResourceManager.GetString("GridOneResponsePerCell", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Each cell collects answers of type {0}..
        /// </summary>
        public static string EachCellCollectsColumnType {
            get {
                return ResourceManager.GetString("EachCellCollectsColumnType", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Multiple answers can be selected from these choices.
        /// </summary>
        public static string ChoicesMultiSelect {
            get {
                return ResourceManager.GetString("ChoicesMultiSelect", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Only one answer can be selected from these choices.
        /// </summary>
        public static string ChoicesSingleSelect {
            get {
                return ResourceManager.GetString("ChoicesSingleSelect", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to up to {0}.
        /// </summary>
        public static string UpTo0 {
            get {
                return ResourceManager.GetString("UpTo0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No choices are defined for this question..
        /// </summary>
        public static string NoChoicesDefined {
            get {
                return ResourceManager.GetString("NoChoicesDefined", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None defined.
        /// </summary>
        public static string NoneDefined {
            get {
                return ResourceManager.GetString("NoneDefined", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to YYYY-MM-DD.
        /// </summary>
        public static string DateIso8601 {
            get {
                return ResourceManager.GetString("DateIso8601", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date and Time ({0}).
        /// </summary>
        public static string DateAndTime0 {
            get {
                return ResourceManager.GetString("DateAndTime0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to up to {0} characters.
        /// </summary>
        public static string TextUpTo0Characters {
            get {
                return ResourceManager.GetString("TextUpTo0Characters", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to text, unrestricted.
        /// </summary>
        public static string TextUnrestricted {
            get {
                return ResourceManager.GetString("TextUnrestricted", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to from {0} to {1}.
        /// </summary>
        public static string Scale0To1 {
            get {
                return ResourceManager.GetString("Scale0To1", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Category.
        /// </summary>
        public static string CategoryResponse {
            get {
                return ResourceManager.GetString("CategoryResponse", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Marked / Unmarked.
        /// </summary>
        public static string MarkedUnmarkedResponse {
            get {
                return ResourceManager.GetString("MarkedUnmarkedResponse", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ranking.
        /// </summary>
        public static string RankingResponse {
            get {
                return ResourceManager.GetString("RankingResponse", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Point Distribution.
        /// </summary>
        public static string PointDistributionResponse {
            get {
                return ResourceManager.GetString("PointDistributionResponse", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No response domain is defined..
        /// </summary>
        public static string NoResponseDomainDefined {
            get {
                return ResourceManager.GetString("NoResponseDomainDefined", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to whole numbers.
        /// </summary>
        public static string WholeNumbers {
            get {
                return ResourceManager.GetString("WholeNumbers", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 decimal place.
        /// </summary>
        public static string _1DecimalPlace {
            get {
                return ResourceManager.GetString("_1DecimalPlace", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} decimal places.
        /// </summary>
        public static string _0DecimalPlaces {
            get {
                return ResourceManager.GetString("_0DecimalPlaces", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rows.
        /// </summary>
        public static string Rows {
            get {
                return ResourceManager.GetString("Rows", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Columns.
        /// </summary>
        public static string Columns {
            get {
                return ResourceManager.GetString("Columns", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Column {0}.
        /// </summary>
        public static string Column0 {
            get {
                return ResourceManager.GetString("Column0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Steps.
        /// </summary>
        public static string Steps {
            get {
                return ResourceManager.GetString("Steps", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Computation.
        /// </summary>
        public static string Computation {
            get {
                return ResourceManager.GetString("Computation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Output type {0}. .
        /// </summary>
        public static string OutputType0 {
            get {
                return ResourceManager.GetString("OutputType0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Coded.
        /// </summary>
        public static string DomainCoded {
            get {
                return ResourceManager.GetString("DomainCoded", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Numeric.
        /// </summary>
        public static string DomainNumeric {
            get {
                return ResourceManager.GetString("DomainNumeric", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Text.
        /// </summary>
        public static string DomainText {
            get {
                return ResourceManager.GetString("DomainText", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date.
        /// </summary>
        public static string DomainDate {
            get {
                return ResourceManager.GetString("DomainDate", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scale.
        /// </summary>
        public static string DomainScale {
            get {
                return ResourceManager.GetString("DomainScale", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mark.
        /// </summary>
        public static string DomainMark {
            get {
                return ResourceManager.GetString("DomainMark", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Boolean.
        /// </summary>
        public static string DomainBoolean {
            get {
                return ResourceManager.GetString("DomainBoolean", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown.
        /// </summary>
        public static string DomainUnknown {
            get {
                return ResourceManager.GetString("DomainUnknown", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error Check.
        /// </summary>
        public static string ErrorCheck {
            get {
                return ResourceManager.GetString("ErrorCheck", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Soft Check.
        /// </summary>
        public static string SoftCheck {
            get {
                return ResourceManager.GetString("SoftCheck", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The note did not contain any content..
        /// </summary>
        public static string InternalNoteNotShown {
            get {
                return ResourceManager.GetString("InternalNoteNotShown", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (Unnamed).
        /// </summary>
        public static string Unnamed {
            get {
                return ResourceManager.GetString("Unnamed", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to a choice grid.
        /// </summary>
        public static string ChoiceGrid {
            get {
                return ResourceManager.GetString("ChoiceGrid", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to a question grid.
        /// </summary>
        public static string QuestionGrid {
            get {
                return ResourceManager.GetString("QuestionGrid", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to select multiple answers from a list.
        /// </summary>
        public static string MultipleChoiceMulti {
            get {
                return ResourceManager.GetString("MultipleChoiceMulti", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to select one answer from a list.
        /// </summary>
        public static string MultipleChoice {
            get {
                return ResourceManager.GetString("MultipleChoice", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to enter a number.
        /// </summary>
        public static string NumericEntry {
            get {
                return ResourceManager.GetString("NumericEntry", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to enter text.
        /// </summary>
        public static string TextEntry {
            get {
                return ResourceManager.GetString("TextEntry", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Missing.
        /// </summary>
        public static string FlagMiss {
            get {
                return ResourceManager.GetString("FlagMiss", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open.
        /// </summary>
        public static string FlagOpen {
            get {
                return ResourceManager.GetString("FlagOpen", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to it is not true that {0}.
        /// </summary>
        public static string ItIsNotTrueThat0 {
            get {
                return ResourceManager.GetString("ItIsNotTrueThat0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to an earlier condition does not apply.
        /// </summary>
        public static string EarlierConditionDoesNotApply {
            get {
                return ResourceManager.GetString("EarlierConditionDoesNotApply", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to an earlier answer.
        /// </summary>
        public static string AnEarlierAnswer {
            get {
                return ResourceManager.GetString("AnEarlierAnswer", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to is.
        /// </summary>
        public static string OpIs {
            get {
                return ResourceManager.GetString("OpIs", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to is not.
        /// </summary>
        public static string OpIsNot {
            get {
                return ResourceManager.GetString("OpIsNot", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to is more than.
        /// </summary>
        public static string OpIsMoreThan {
            get {
                return ResourceManager.GetString("OpIsMoreThan", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to is at least.
        /// </summary>
        public static string OpIsAtLeast {
            get {
                return ResourceManager.GetString("OpIsAtLeast", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to is less than.
        /// </summary>
        public static string OpIsLessThan {
            get {
                return ResourceManager.GetString("OpIsLessThan", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to is at most.
        /// </summary>
        public static string OpIsAtMost {
            get {
                return ResourceManager.GetString("OpIsAtMost", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to is unanswered.
        /// </summary>
        public static string OpIsUnanswered {
            get {
                return ResourceManager.GetString("OpIsUnanswered", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to is answered.
        /// </summary>
        public static string OpIsAnswered {
            get {
                return ResourceManager.GetString("OpIsAnswered", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to includes.
        /// </summary>
        public static string OpIncludes {
            get {
                return ResourceManager.GetString("OpIncludes", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to does not include.
        /// </summary>
        public static string OpDoesNotInclude {
            get {
                return ResourceManager.GetString("OpDoesNotInclude", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to includes any of.
        /// </summary>
        public static string OpIncludesAnyOf {
            get {
                return ResourceManager.GetString("OpIncludesAnyOf", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to includes all of.
        /// </summary>
        public static string OpIncludesAllOf {
            get {
                return ResourceManager.GetString("OpIncludesAllOf", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to includes none of.
        /// </summary>
        public static string OpIncludesNoneOf {
            get {
                return ResourceManager.GetString("OpIncludesNoneOf", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to was refused.
        /// </summary>
        public static string OpWasRefused {
            get {
                return ResourceManager.GetString("OpWasRefused", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to was not refused.
        /// </summary>
        public static string OpWasNotRefused {
            get {
                return ResourceManager.GetString("OpWasNotRefused", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to was &apos;Don&apos;t Know&apos;.
        /// </summary>
        public static string OpWasDontKnow {
            get {
                return ResourceManager.GetString("OpWasDontKnow", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to was not &apos;Don&apos;t Know&apos;.
        /// </summary>
        public static string OpWasNotDontKnow {
            get {
                return ResourceManager.GetString("OpWasNotDontKnow", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to and.
        /// </summary>
        public static string JoinAnd {
            get {
                return ResourceManager.GetString("JoinAnd", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to or.
        /// </summary>
        public static string JoinOr {
            get {
                return ResourceManager.GetString("JoinOr", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to the answer to {0}.
        /// </summary>
        public static string TheAnswerTo0 {
            get {
                return ResourceManager.GetString("TheAnswerTo0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to the value of {0}.
        /// </summary>
        public static string TheValueOf0 {
            get {
                return ResourceManager.GetString("TheValueOf0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rule (no response domain).
        /// </summary>
        public static string RuleNoResponseDomain {
            get {
                return ResourceManager.GetString("RuleNoResponseDomain", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rule ({0}).
        /// </summary>
        public static string RuleOtherSuffix {
            get {
                return ResourceManager.GetString("RuleOtherSuffix", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rule ({0}, {1}).
        /// </summary>
        public static string RuleTakesQuestionName {
            get {
                return ResourceManager.GetString("RuleTakesQuestionName", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Choice {0}.
        /// </summary>
        public static string Choice0 {
            get {
                return ResourceManager.GetString("Choice0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Row {0}.
        /// </summary>
        public static string Row0 {
            get {
                return ResourceManager.GetString("Row0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Row {0}, Choice {1}.
        /// </summary>
        public static string Row0Choice1 {
            get {
                return ResourceManager.GetString("Row0Choice1", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Row {0}, Column {1}.
        /// </summary>
        public static string Row0Column1 {
            get {
                return ResourceManager.GetString("Row0Column1", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to multiple choices.
        /// </summary>
        public static string RuleMultiSelect {
            get {
                return ResourceManager.GetString("RuleMultiSelect", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} row(s).
        /// </summary>
        public static string RuleChoiceGrid {
            get {
                return ResourceManager.GetString("RuleChoiceGrid", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} row(s) × {1} choice(s).
        /// </summary>
        public static string RuleMultiSelectChoiceGrid {
            get {
                return ResourceManager.GetString("RuleMultiSelectChoiceGrid", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} row(s) × {1} column(s).
        /// </summary>
        public static string RuleQuestionGrid {
            get {
                return ResourceManager.GetString("RuleQuestionGrid", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Overridden with: {0}.
        /// </summary>
        public static string RuleOverridden0 {
            get {
                return ResourceManager.GetString("RuleOverridden0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The roster {0}.
        /// </summary>
        public static string TheRoster0Prefix {
            get {
                return ResourceManager.GetString("TheRoster0Prefix", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single-response choice.
        /// </summary>
        public static string SingleChoice {
            get {
                return ResourceManager.GetString("SingleChoice", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yes/No Flag.
        /// </summary>
        public static string YesNoFlag {
            get {
                return ResourceManager.GetString("YesNoFlag", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date/Time.
        /// </summary>
        public static string DateTimeShort {
            get {
                return ResourceManager.GetString("DateTimeShort", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Category.
        /// </summary>
        public static string Category {
            get {
                return ResourceManager.GetString("Category", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (none).
        /// </summary>
        public static string NoneLabel {
            get {
                return ResourceManager.GetString("NoneLabel", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to How to complete this form.
        /// </summary>
        public static string HowToCompleteThisForm {
            get {
                return ResourceManager.GetString("HowToCompleteThisForm", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Thank you for taking part..
        /// </summary>
        public static string CoverThankYou {
            get {
                return ResourceManager.GetString("CoverThankYou", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use a ball pen (black or blue ink).
        /// </summary>
        public static string HowToUsePen {
            get {
                return ResourceManager.GetString("HowToUsePen", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tick {0} for your answer. If you make a mistake, put a cross through it and tick the correct answer.
        /// </summary>
        public static string HowToMarkBoxes0 {
            get {
                return ResourceManager.GetString("HowToMarkBoxes0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Write in capital letters and keep writing inside the boxes.
        /// </summary>
        public static string HowToWriteClearly {
            get {
                return ResourceManager.GetString("HowToWriteClearly", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Questions marked {0} must be answered. If you cannot answer, there is a box labelled &apos;Don&apos;t Know&apos; or &apos;Prefer not to answer&apos;.
        /// </summary>
        public static string HowToRequired0 {
            get {
                return ResourceManager.GetString("HowToRequired0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some questions ask &quot;Answer only if&quot;; skip these if the condition does not apply to you and go to the next question or section.
        /// </summary>
        public static string HowToAnswerOnlyIf0 {
            get {
                return ResourceManager.GetString("HowToAnswerOnlyIf0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Answer only if.
        /// </summary>
        public static string AnswerOnlyIf {
            get {
                return ResourceManager.GetString("AnswerOnlyIf", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Answer this section only if.
        /// </summary>
        public static string AnswerThisSectionOnlyIf {
            get {
                return ResourceManager.GetString("AnswerThisSectionOnlyIf", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Answer this group only if.
        /// </summary>
        public static string AnswerThisGroupOnlyIf {
            get {
                return ResourceManager.GetString("AnswerThisGroupOnlyIf", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Applies only if.
        /// </summary>
        public static string AppliesOnlyIf {
            get {
                return ResourceManager.GetString("AppliesOnlyIf", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Answer the group once.
        /// </summary>
        public static string AnswerGroupOnce {
            get {
                return ResourceManager.GetString("AnswerGroupOnce", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Answer the group {0} times.
        /// </summary>
        public static string AnswerGroup0Times {
            get {
                return ResourceManager.GetString("AnswerGroup0Times", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Answer the group once per answer to {0}.
        /// </summary>
        public static string AnswerGroupOncePerAnswerTo0 {
            get {
                return ResourceManager.GetString("AnswerGroupOncePerAnswerTo0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Answer the group once for each entry you are asked to provide.
        /// </summary>
        public static string AnswerGroupOncePerEntry {
            get {
                return ResourceManager.GetString("AnswerGroupOncePerEntry", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Answer the group once for each entry — up to {0} — you are asked to provide.
        /// </summary>
        public static string AnswerGroupOncePerEntryUpTo0 {
            get {
                return ResourceManager.GetString("AnswerGroupOncePerEntryUpTo0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to the earlier question.
        /// </summary>
        public static string TheEarlierQuestion {
            get {
                return ResourceManager.GetString("TheEarlierQuestion", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy this page if more entries are needed.
        /// </summary>
        public static string CopyPageForMoreEntries {
            get {
                return ResourceManager.GetString("CopyPageForMoreEntries", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Don&apos;t Know.
        /// </summary>
        public static string DontKnow {
            get {
                return ResourceManager.GetString("DontKnow", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Prefer not to answer.
        /// </summary>
        public static string PreferNotToAnswer {
            get {
                return ResourceManager.GetString("PreferNotToAnswer", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mark all that apply.
        /// </summary>
        public static string MarkAllThatApply {
            get {
                return ResourceManager.GetString("MarkAllThatApply", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mark all that apply for each row.
        /// </summary>
        public static string MarkAllThatApplyEachRow {
            get {
                return ResourceManager.GetString("MarkAllThatApplyEachRow", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mark one box for each row.
        /// </summary>
        public static string MarkOneBoxEachRow {
            get {
                return ResourceManager.GetString("MarkOneBoxEachRow", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to a whole number.
        /// </summary>
        public static string AWholeNumber {
            get {
                return ResourceManager.GetString("AWholeNumber", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to a number.
        /// </summary>
        public static string ANumber {
            get {
                return ResourceManager.GetString("ANumber", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter {0} between {1} and {2}..
        /// </summary>
        public static string Enter0Between1And2 {
            get {
                return ResourceManager.GetString("Enter0Between1And2", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter {0} of at least {1}..
        /// </summary>
        public static string Enter0OfAtLeast1 {
            get {
                return ResourceManager.GetString("Enter0OfAtLeast1", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter {0} up to {1}..
        /// </summary>
        public static string Enter0UpTo1 {
            get {
                return ResourceManager.GetString("Enter0UpTo1", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter {0}..
        /// </summary>
        public static string Enter0 {
            get {
                return ResourceManager.GetString("Enter0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to up to {0} decimal place.
        /// </summary>
        public static string UpTo1DecimalPlace {
            get {
                return ResourceManager.GetString("UpTo1DecimalPlace", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to up to {0} decimal places.
        /// </summary>
        public static string UpTo0DecimalPlaces {
            get {
                return ResourceManager.GetString("UpTo0DecimalPlaces", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter a number between {0} and {1}..
        /// </summary>
        public static string EnterNumberBetween0And1 {
            get {
                return ResourceManager.GetString("EnterNumberBetween0And1", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter a number on a scale from {0} to {1} by {2}..
        /// </summary>
        public static string EnterNumberOnScale {
            get {
                return ResourceManager.GetString("EnterNumberOnScale", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Questions.
        /// </summary>
        public static string SourceQuestions {
            get {
                return ResourceManager.GetString("SourceQuestions", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Input Measurements.
        /// </summary>
        public static string InputMeasurements {
            get {
                return ResourceManager.GetString("InputMeasurements", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to External Information.
        /// </summary>
        public static string ExternalInformation {
            get {
                return ResourceManager.GetString("ExternalInformation", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comparison Report.
        /// </summary>
        public static string ComparisonReport {
            get {
                return ResourceManager.GetString("ComparisonReport", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One Version.
        /// </summary>
        public static string OldVersion {
            get {
                return ResourceManager.GetString("OldVersion", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New Version.
        /// </summary>
        public static string NewVersion {
            get {
                return ResourceManager.GetString("NewVersion", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Version {0}.
        /// </summary>
        public static string Version0 {
            get {
                return ResourceManager.GetString("Version0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Added.
        /// </summary>
        public static string Added {
            get {
                return ResourceManager.GetString("Added", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Removed.
        /// </summary>
        public static string Removed {
            get {
                return ResourceManager.GetString("Removed", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Modified.
        /// </summary>
        public static string Modified {
            get {
                return ResourceManager.GetString("Modified", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Moved.
        /// </summary>
        public static string Moved {
            get {
                return ResourceManager.GetString("Moved", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Changes.
        /// </summary>
        public static string NoChanges {
            get {
                return ResourceManager.GetString("NoChanges", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One change.
        /// </summary>
        public static string OneChange {
            get {
                return ResourceManager.GetString("OneChange", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} changes.
        /// </summary>
        public static string _0Changes {
            get {
                return ResourceManager.GetString("_0Changes", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One unchanged item.
        /// </summary>
        public static string OneUnchangedItem {
            get {
                return ResourceManager.GetString("OneUnchangedItem", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} unchanged items.
        /// </summary>
        public static string _0UnchangedItems {
            get {
                return ResourceManager.GetString("_0UnchangedItems", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One unchanged section.
        /// </summary>
        public static string OneUnchangedSection {
            get {
                return ResourceManager.GetString("OneUnchangedSection", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} unchanged sections.
        /// </summary>
        public static string _0UnchangedSections {
            get {
                return ResourceManager.GetString("_0UnchangedSections", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Moved from: {0}.
        /// </summary>
        public static string MovedFrom0 {
            get {
                return ResourceManager.GetString("MovedFrom0", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Moved from: Position {0} to {1}.
        /// </summary>
        public static string MovedFromPosition0To1 {
            get {
                return ResourceManager.GetString("MovedFromPosition0To1", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} referenced items could not loaded..
        /// </summary>
        public static string _0ReferencedItemsCouldNotBeLoaded {
            get {
                return ResourceManager.GetString("_0ReferencedItemsCouldNotBeLoaded", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No differences found.
        /// </summary>
        public static string NoDifferencesFound {
            get {
                return ResourceManager.GetString("NoDifferencesFound", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} more lines.
        /// </summary>
        public static string _0MoreLines {
            get {
                return ResourceManager.GetString("_0MoreLines", global::System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
    }
}
