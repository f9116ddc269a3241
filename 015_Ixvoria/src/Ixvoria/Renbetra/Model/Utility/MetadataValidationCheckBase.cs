/*
 * Base for validation checks: subclasses implement PerformCheck for one item and inherit settable
 * Category and Name.
 */
using System;
using System.Collections.Generic;

namespace Ixvoria.Renbetra.Model.Utility
{
    public abstract class MetadataValidationCheckBase : IMetadataValidationCheck
    {
        public abstract List<MetadataValidationResult> PerformCheck(IVersionable item);
        public String Category { get; set; }
        public String Name { get; set; }
    }
}
