/*
 * A plain settable data holder with a multilingual label, a GUID type, and two string identifiers.
 */
using System;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class ParentBreadcrumbModel
    {
        public MultilingualString Label { get; set; }
        public Guid ItemType { get; set; }
        public string Id { get; set; }
        public string IdWithoutVersion { get; set; }

        /// <summary>
        /// Leaves the label and both identifiers null and ItemType as Guid.Empty until set.
        /// </summary>
        public ParentBreadcrumbModel()
        {
        }
    }
}
