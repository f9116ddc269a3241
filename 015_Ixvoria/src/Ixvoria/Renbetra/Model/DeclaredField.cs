/*
 * Two plain data holders with no behaviour of their own. DeclaredField describes a named field:
 * its type, label, search settings and an optional enumeration codelist reference. ItemIndexValue
 * carries a named value in whichever typed slot fits.
 */
using System.Collections.Generic;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model
{
    public class DeclaredField
    {
        public string Name { get; set; }
        public CustomFieldType FieldType { get; set; }
        public bool IsStructured { get; set; }
        public bool UseNGram { get; set; }

        public string DisplayLabel { get; set; }

        public SearchUiFacetType SearchUiType { get; set; }
        public int SearchUiWeight { get; set; }
        /// <summary>
        /// Starts at 1.0 instead of the default zero that SearchUiWeight gets.
        /// </summary>
        public double DefaultWeight { get; set; } = 1.0;

        public IdentifierTriple EnumerationCodeListId { get; set; }
    }

    public class ItemIndexValue
    {
        public string Name { get; set; }
        public string StringValue { get; set; }
        public List<string> StringValues { get; set; }
        public List<object> ObjectValues { get; set; }

        public object ObjectValue { get; set; }
        /// <summary>
        /// Nullable, so an unset number or flag stays distinct from zero or false.
        /// </summary>
        public int? IntValue { get; set; }
        public bool? BoolValue { get; set; }
    }
}
