/*
 * Extension methods that attach a numeric input parameter aliased 'DynamicIterationCount' to a
 * loop and later find it again. The loop's user attribute holds the parameter's identifier as
 * text, and that is the only link between the two.
 */
using System;
using System.Linq;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public static class LoopExtensions
    {
        private static string dynamicIterationCountKey = "extension:DynamicIterationCountParameterIdentifier";

        /// <summary>
        /// Dynamically create a DynamicIterationCount parameter.
        /// </summary>
        public static void AddDynamicIterationCountParameter(this CustomLoopActivity loop)
        {
            var parameter = new Parameter();
            parameter.ValueRepresentation = new NumericDomain();
            parameter.Alias = "DynamicIterationCount";
            // The attribute stores the new parameter's identifier string, which the lookup below
            // compares against.
            loop.SetUserAttribute(dynamicIterationCountKey, parameter.Identifier.ToString());
            loop.InParameters.Add(parameter);
        }

        /// <summary>
        /// Get a dynamic iteration count parameter, if one exists.
        /// </summary>
        public static Parameter GetDynamicIterationCountParameter(this CustomLoopActivity loop)
        {
            // Null is returned when the attribute is missing or blank, or when no input
            // parameter's identifier string equals it.
            string parameterId = loop.GetUserAttribute(dynamicIterationCountKey)?.Value;
            if (String.IsNullOrWhiteSpace(parameterId)) return null;

            return loop.InParameters
                    .Where(x => x.Identifier.ToString() == parameterId)
                    .FirstOrDefault();
        }

    }
}
