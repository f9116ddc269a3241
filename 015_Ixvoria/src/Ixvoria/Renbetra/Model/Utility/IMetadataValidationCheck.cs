/*
 * A named, categorized check that returns validation results for one versionable item.
 */
using System.Collections.Generic;

namespace Ixvoria.Renbetra.Model.Utility
{
    public interface IMetadataValidationCheck
    {
        string Category { get; }

        string Name { get; }

        List<MetadataValidationResult> PerformCheck(IVersionable item);
    }
}
