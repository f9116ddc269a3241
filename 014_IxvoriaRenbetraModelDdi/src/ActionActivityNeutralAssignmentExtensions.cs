/*
 * Plain data types, serialized with Json.NET, that describe a language-neutral assignment as a
 * list of statements. Each statement calls a named function with parameter values and assigns the
 * result to the item identified by Assigned. A parameter may be literal text, a number, a date, a
 * time, or a reference to an input or output parameter; null slots are left out of the JSON. The
 * IsValid checks are marked JsonIgnore, so they are computed on demand rather than stored. The
 * lookup classes hold the settings of a data lookup: file, model, index field, secondary key and
 * the fields it exposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class NeutralAssignment
    {
        public List<NeutralAssignmentStatement> Statements { get; set; } = new List<NeutralAssignmentStatement>();
    }
    public class NeutralAssignmentStatement
    {
        public IdentifierTriple Assigned { get; set; }
        public string FunctionName { get; set; }

        public List<ParameterValue> ParameterValues { get; set; } = new List<ParameterValue>();

        /// <summary>
        /// Renders the statement like a call, joining the parameters with ", " using each one's
        /// ToString. For example, FunctionName "Sum" with two parameters gives "Sum(x, y)".
        /// </summary>
        public override string ToString()
        {
            return FunctionName + "(" + string.Join(", ", ParameterValues) + ")";
        }


        [JsonIgnore]
        public bool IsValid
        {
            // A statement needs a target and a function name that is not blank; its parameters are
            // not checked here.
            get
            {
                if (Assigned == null) return false;
                if (string.IsNullOrWhiteSpace(FunctionName)) return false;
                return true;
            }
        }
    }

    public class ParameterValue
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public decimal? NumericValue { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? DateValue { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? TimeValue { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IdentifierTriple InputParameter { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IdentifierTriple OutputParameter { get; set; }
        [JsonIgnore]
        public bool IsValid
        {
            // A parameter counts as set when any one of its six slots holds something. Value must
            // be non-empty but may be whitespace, so " " passes.
            get
            {
                if (!string.IsNullOrEmpty(Value)) return true;
                if (InputParameter != null) return true;
                if (OutputParameter!=null) return true;
                if (NumericValue.HasValue) return true;
                if (DateValue.HasValue) return true;
                if (TimeValue.HasValue) return true;
                return false;
            }
        }
    }

    public class Blaise5DataLookupInformation
    {

        public string DataLookupBdixFileName { get; set; }
        public string DataLookupModelName { get; set; }

        public string DataLookupFieldToIndex { get; set; }

        public string DataLookupSecondaryKeyName { get; set; }

        public List<Blaise5DataLookupFieldInformation> DataLookupFields { get; set; } = new List<Blaise5DataLookupFieldInformation>();
    }
    public class Blaise5DataLookupFieldInformation
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsAssigned { get; set; }
        public Guid Identifier { get; set; }
    }
}
