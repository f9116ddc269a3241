/*
 * Kinds of search UI facet: text queries, enumerated, date, keyword or none.
 */
namespace Ixvoria.Renbetra.Model
{
    public enum SearchUiFacetType
    {
        None,
        CombinedTextQuery,
        IndependentTextQuery,
        Enumerated,
        Date,
        Keyword
    }
}
