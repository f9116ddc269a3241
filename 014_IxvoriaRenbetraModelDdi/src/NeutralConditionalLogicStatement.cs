/*
 * One condition statement: a subject identifier, an operator, a value, and the BooleanType linking
 * it to other statements.
 */
using Newtonsoft.Json;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class NeutralConditionalLogicStatement
    {
        public BooleanType StatementBooleanType { get; set; }

        public IdentifierTriple Subject { get; set; }

        public OperatorType Operator { get; set; }

        public StatementValue Value { get; set; }

        /// <summary>
        /// Excluded from JSON. Valid only when Subject is set, Operator is not the enum's default
        /// value, and Value exists and is itself valid. Any single failure returns false.
        /// </summary>
        [JsonIgnore]
        public bool IsValid
        {
            get
            {
                if (this.Subject == null)
                {
                    return false;
                }
                if (this.Operator == default(OperatorType))
                {
                    return false;
                }
                if (this.Value == null || !this.Value.IsValid)
                {
                    return false;
                }
                return true;
            }
        }
    }
}
