/*
 * Describes a faceted search: paging values, flags for which items are searched and what the
 * results include, and lists of per-property facets. Each facet class names the property it tests
 * and the values or bounds to match. Every collection starts out empty rather than null, so
 * callers can add to it directly. The optional bounds and switches are nullable, so leaving one
 * unset stays distinct from false or zero.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Renbetra.Repository.Api.Requests.V1
{

    public class AdvancedSearchRequest
    {
        /// <summary>
        /// Both paging values are nullable, so leaving one out differs from sending zero.
        /// </summary>
        public int? MaxResults { get; set; }

        public long? NextResult { get; set; }

        public bool SearchDepricatedItems { get; set; }

        public bool SearchLatestVersion { get; set; }

        public bool ResultsIncludeDescribable { get; set; }

        public bool ResultsIncludeItemTags { get; set; }

        public bool ResultsIncludeAll { get; set; }

        /// <summary>
        /// The collections from here down each start empty, so a request that sets none of them
        /// carries empty lists rather than nulls.
        /// </summary>
        public Collection<string> Tags { get; set; } = new Collection<string>();

        public Collection<System.Guid> ItemTypes { get; set; } = new Collection<System.Guid>();

        public List<string> AgencyIdFacets { get; set; } = new List<string>();

        public Collection<IdentifierInRequest> SearchParentSets { get; set; } = new Collection<IdentifierInRequest>();

        public Collection<IdentifierInRequest> SearchChildSets { get; set; } = new Collection<IdentifierInRequest>();

        public List<TextPropertyFacet> TextFacets { get; set; } = new List<TextPropertyFacet>();

        public List<DecimalPropertyFacet> DecimalFacets { get; set; } = new List<DecimalPropertyFacet>();

        public List<DatePropertyFacet> DateFacets { get; set; } = new List<DatePropertyFacet>();

        public List<CodeValuePropertyFacet> CodeValueFacets { get; set; } = new List<CodeValuePropertyFacet>();

        public List<BooleanPropertyFacet> BooleanFacets { get; set; } = new List<BooleanPropertyFacet>();

        public List<LocatorPropertyFacet> LocatorFacets { get; set; } = new List<LocatorPropertyFacet>();

    }

    /// <summary>
    /// A date facet may carry either bound, both, or neither, since each is nullable.
    /// </summary>
    public class DatePropertyFacet
    {
        public string PropertyName { get; set; }

        public System.DateTime? OnOrBeforeDate { get; set; }

        public System.DateTime? OnOrAfterDate { get; set; }
    }

    public class TextPropertyFacet
    {

        public string PropertyName { get; set; }

        /// <summary>
        /// TextTerms and LanguageCodes start empty; each of the three nullable switches below stays
        /// unset while null.
        /// </summary>
        public List<string> TextTerms { get; set; } = new List<string>();

        public List<string> LanguageCodes { get; set; } = new List<string>();

        public bool? ExactMatch { get; set; }

        public bool? ExactDiacriticalLigatures { get; set; }

        public bool? ExactCase { get; set; }

    }

    public class BooleanPropertyFacet
    {
        public string PropertyName { get; set; }

        public bool BooleanValue { get; set; }
    }

    public class DecimalPropertyFacet
    {

        public string PropertyName { get; set; }

        /// <summary>
        /// Holds a list of exact values to match alongside two optional bounds, either of which may
        /// be left null.
        /// </summary>
        public List<decimal> DecimalValues { get; set; } = new List<decimal>();

        public decimal? LessThanOrEqual { get; set; }

        public decimal? GreaterThanOrEqual { get; set; }
    }

    public class CodeValuePropertyFacet
    {

        public string PropertyName { get; set; }

        public List<string> CodeTerms { get; set; } = new List<string>();

        /// <summary>
        /// Identifies a code list by agency, identifier and version; it has no initializer, so it
        /// stays null unless set.
        /// </summary>
        public IdentifierInRequest CodeListUsed { get; set; }

        public bool? VersionlessCodeList { get; set; }
    }

    public class LocatorPropertyFacet
    {

        public string PropertyName { get; set; }

        /// <summary>
        /// Starts empty, like every list in these facet classes.
        /// </summary>
        public List<string> Locators { get; set; } = new List<string>();
    }


}
