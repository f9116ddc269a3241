/*
 * Extension helpers that read missing-value definitions and code lists from a Variable. Missing
 * values come from three sources, in order: the active representation's MissingValues strings,
 * code domains among the variable's missing representations, and code-representation codes whose
 * category is marked missing. They are gathered either parsed to double or as raw strings.
 * GetAllDefinedMissingValues joins both forms, and ValueIsInMissing tests a data value against
 * that joined list. The remaining members build a code list, produce a numeric format string, look
 * up category labels and test whether a code list is numeric. No step removes duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public static class VariableExtensions
    {
        /// <summary>
        /// The function helps to gather all possible missing values as defined on the variable from the datafile (SPSS, SAS, Stata)
        /// </summary>
        /// <param name="variable"></param>
        /// <returns></returns>
        public static List<double> GetDefinedMissingDoubleValues(this Variable variable)
        {
            // Entries that double.TryParse rejects under the current culture are skipped silently,
            // so text codes never appear in this list.
            List<double> returnList = new List<double>();

            if (variable.ActiveRepresentation != null && variable.ActiveRepresentation.MissingValues.Count > 0)
            {
                foreach (var mv in variable.ActiveRepresentation.MissingValues)
                {
                    double val;
                    if (double.TryParse(mv, out val))
                    {
                        returnList.Add(val);
                    }
                }
            }

            if (variable.MissingValues != null)
            {
                // OfType keeps only CodeDomain representations; other kinds of missing
                // representation are ignored.
                foreach (var missing in variable.MissingValues.MissingRepresentations.OfType<CodeDomain>())
                {
                    if (missing.Codes != null)
                    {
                        foreach (var mv in missing.Codes.GetFlattenedCodes())
                        {
                            double val;
                            if (double.TryParse(mv.Value, out val))
                            {
                                returnList.Add(val);
                            }
                        }
                    }
                }
            }

            if (variable.CodeRepresentation != null && variable.CodeRepresentation.Codes != null)
            {
                // Only codes whose category exists and is flagged IsMissing count. Codes with no
                // category are treated as valid values.
                foreach (var code in variable.CodeRepresentation.Codes.GetFlattenedCodes().Where(x => x.Category != null && x.Category.IsMissing))
                {
                    double val;
                    if (double.TryParse(code.Value, out val))
                    {
                        returnList.Add(val);
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// The function helps to gather all possible missing values as defined on the variable from the datafile (SPSS, SAS, Stata)
        /// </summary>
        /// <param name="variable"></param>
        /// <returns></returns>
        public static List<string> GetDefinedMissingStringValues(this Variable variable)
        {
            // Same three sources in the same order as the double version, but every value is added
            // as it stands, without parsing or trimming.
            List<string> returnList = new List<string>();

            var mvs = variable.ActiveRepresentation?.MissingValues;
            if (mvs != null)
            {
                foreach (var mv in mvs)
                {
                    returnList.Add(mv);
                }
            }

            if (variable.MissingValues != null)
            {
                foreach (var missing in variable.MissingValues.MissingRepresentations.OfType<CodeDomain>())
                {
                    if (missing.Codes != null)
                    {
                        foreach (var mv in missing.Codes.GetFlattenedCodes())
                        {
                            returnList.Add(mv.Value);
                        }
                    }
                }
            }

            if (variable.CodeRepresentation != null && variable.CodeRepresentation.Codes != null)
            {
                foreach (var code in variable.CodeRepresentation.Codes.GetFlattenedCodes().Where(x => x.Category != null && x.Category.IsMissing))
                {
                    returnList.Add(code.Value);
                }
            }

            return returnList;
        }

        /// <summary>
        /// Starts from the code representation's label codes. It then appends the codes of only the
        /// first CodeDomain among the missing representations, read from Codes.Codes rather than
        /// from GetFlattenedCodes.
        /// </summary>
        public static List<Code> GatherAllCodes(this Variable variable)
        {
            var result = new List<Code>();

            if (variable.CodeRepresentation != null)
            {
                result = variable.CodeRepresentation.GetLabelsAsCodes().ToList();
            }

            if (variable.MissingValues != null && variable.MissingValues.MissingRepresentations.Count > 0)
            {
                var missValues = variable.MissingValues.MissingRepresentations.OfType<CodeDomain>().FirstOrDefault();
                if (missValues?.Codes?.Codes != null)
                {
                    foreach (var code in missValues.Codes.Codes)
                    {
                        result.Add(code);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Based on a variables NumericRepresentation properties it extracts the decimal value (representing the actual used decimals on the variable in the datafile)
        /// </summary>
        /// <param name="variable"></param>
        /// <returns></returns>
        public static string GetNumericFormatCode(this Variable variable)
        {
            // Returns "" when there is no numeric representation or no decimal count. For example,
            // DecimalPositions 2 gives "N2", a .NET numeric format string.
            var returnValue = string.Empty;

            if (variable != null && variable.NumericRepresentation != null)
            {
                if (variable.NumericRepresentation.DecimalPositions.HasValue)
                {
                    returnValue = "N" + variable.NumericRepresentation.DecimalPositions.Value.ToString();
                }
            }

            return returnValue;
        }

        public static List<string> GetAllDefinedMissingValues(this Variable variable)
        {
            var missingVals = GetDefinedMissingDoubleValues(variable);
            var stringMissingVals = GetDefinedMissingStringValues(variable);

            // A numeric missing value usually appears twice, once from each list. For example, an
            // active missing value "9.0" yields "9" from the parsed double and "9.0" from the
            // string list.
            return missingVals.Select(x => x.ToString().Trim()).Concat(stringMissingVals.Select(x => x.Trim())).ToList();
        }

        public static bool ValueIsInMissing(this List<string> missingValues, string value)
        {
            // These three literal strings are reported as missing without looking at the list.
            if (value == "." || value == "-1.7976931348623157E+308" || value == "-1.79769313486232E+308")
            {
                return true;
            }
            else
            {
                // Matching is exact and case-sensitive after trimming. The second test also strips
                // leading dots: " .5" is checked as ".5" and then as "5".
                return missingValues.Contains(value.Trim()) || missingValues.Contains(value.Trim().TrimStart(['.']));
            }
        }

        /// <summary>
        /// Scans codes in order. For the first code whose value matches and has a non-empty Best
        /// label, it returns that label, otherwise the Best description. If a matching code has
        /// neither, scanning continues, and if nothing matches the result is "".
        /// </summary>
        public static string GetLabelForCategoryValue(this string value, IEnumerable<Code> codes)
        {
             foreach (var code in codes)
             {
                if (code.Value == value)
                {
                    if (!string.IsNullOrEmpty(code.Category.Label.Best))
                    {
                        return code.Category.Label.Best;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(code.Category.Description.Best))
                        {
                            return code.Category.Description.Best;
                        }
                    }
                }
            
             }

            return string.Empty;
        }

        /// <summary>
        /// Determines whether all non-missing codes in the code list are numeric.
        /// Returns true if all non-missing codes can be parsed as numbers, false otherwise.
        /// </summary>
        /// <param name="codeList">The code list to check. Can be null.</param>
        /// <returns>True if all non-missing codes are numeric or if the code list is null; otherwise, false.</returns>
        public static bool AreAllNonMissingCodesNumeric(this CodeList codeList)
        {
            // A null code list counts as numeric.
            if (codeList == null)
            {
                return true;
            }

            foreach (var code in codeList.GetFlattenedCodes())
            {
                // Codes with a missing-flagged category are ignored, and a null category counts as
                // non-missing. For example, codes "1", "2" and a missing "DK" give true, while a
                // non-missing "A" gives false.
                if (code.Category?.IsMissing != true && !decimal.TryParse(code.Value, out _))
                {
                    return false;
                }
            }

            return true;
        }
    }    
}
