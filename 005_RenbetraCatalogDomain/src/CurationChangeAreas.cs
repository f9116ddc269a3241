using System;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// Identifies the curation-responsibility area that a completion identity point
/// update changed. A record-wide event (an applicability override, for example)
/// combines the affected areas as a bit set.
/// </summary>
[Flags]
public enum CurationChangeAreas
{
    /// <summary>
    /// Each area owns one bit, so areas combine with | and are tested with HasFlag.
    /// </summary>
    None = 0,
    Summary = 1 << 0,
    RequiredFields = 1 << 1,
    AutomatedChecks = 1 << 2,
    ManualChecks = 1 << 3,
    Tasks = 1 << 4,
    Comments = 1 << 5,
    Publication = 1 << 6,
    Applicability = 1 << 7,
    /// <summary>
    /// Must be extended whenever a new area bit is added, or All will not cover it.
    /// </summary>
    All = Summary | RequiredFields | AutomatedChecks | ManualChecks | Tasks |
        Comments | Publication | Applicability
}
