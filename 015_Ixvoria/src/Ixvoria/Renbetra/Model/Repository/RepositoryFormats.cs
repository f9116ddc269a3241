/*
 * Keeps three fixed format Guids behind get-only properties and turns a Guid back into a display
 * name.
 */
using System;

namespace Ixvoria.Renbetra.Model.Repository
{
    public static class RepositoryFormats
    {
        static readonly Guid ddi31 = new Guid("34F5DC49-BE0C-4919-9FC2-F84BE994FA34");
        static readonly Guid ddi32 = new Guid("C0CA1BD4-1839-4233-A5B5-906DA0302B89");
        static readonly Guid ddi33 = new Guid("DC337820-AF3A-4C0B-82F9-CF02535CDE83");

        public static Guid Ddi31 { get => ddi31; }
        public static Guid Ddi32 { get => ddi32; }
        public static Guid Ddi33 { get => ddi33; }

        /// <summary>
        /// Tests the Guid against each constant in turn and returns the first matching name, e.g.
        /// Ddi32 yields "DDI 3.2"; any Guid that matches none of them returns "Unknown Format"
        /// rather than null.
        /// </summary>
        public static string GetFormatName(Guid format)
        {
            if (format == ddi31)
            {
                return "DDI 3.1";
            }

            if (format == ddi32)
            {
                return "DDI 3.2";
            }

            if (format == ddi33)
            {
                return "DDI 3.3";
            }

            return "Unknown Format";
        }
    }
}
