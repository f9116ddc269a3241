/*
 * One row of an advanced search: an item's identity and type, plus its property values grouped by
 * kind in dictionaries keyed by property name.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.Generic;

namespace Ixvoria.Renbetra.Model.Repository;

public class AdvancedSearchResult : IRepositoryItemIdentity
{
    public string AgencyId { get; set; }
    public Guid Identifier { get; set; }
    public long Version { get; set; }

    /// <summary>
    /// Built from Identifier, Version and AgencyId on each read, and assigning it writes back the
    /// three parts, so both views stay in step.
    /// </summary>
    public IdentifierTriple CompositeId
    {
        get
        {
            return new IdentifierTriple(Identifier, Version, AgencyId);
        }
        set
        {
            Identifier = value.Item1;
            Version = value.Item2;
            AgencyId = value.Item3;
        }
    }

    public bool IsDeprecated { get; set; }
    /// <summary>
    /// Text, date, decimal, code and locator properties each map a name to a list of values, while
    /// BooleanProperties holds a single value per name.
    /// </summary>
    public Dictionary<string, List<LanguageTaggedString>> TextProperties { get; set; } = new Dictionary<string, List<LanguageTaggedString>>();
    public Dictionary<string, List<DateTime>> DateProperties { get; set; } = new Dictionary<string, List<DateTime>>();
    public Dictionary<string, Boolean> BooleanProperties { get; set; } = new Dictionary<string, bool>();
    public Dictionary<string, List<decimal>> DecimalProperties { get; set; } = new Dictionary<string, List<decimal>>();
    public Dictionary<string, List<CodeValue>> CodeValueProperties { get; set; } = new Dictionary<string, List<CodeValue>>();
    public Dictionary<string, List<string>> LocatorProperties { get; set; } = new Dictionary<string, List<string>>();
    public Guid ItemType { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null until assigned.
    /// </summary>
    public List<string> Tags { get; set; }
    public long InternalRowId { get; set; }
}
