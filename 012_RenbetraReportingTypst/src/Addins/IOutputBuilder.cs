/*
 * Declares the members every add-in uses to advertise itself: identity and category text, plus
 * per-item support, output formats, cacheability and option descriptions.
 */
using System.Collections.Generic;
using Ixvoria.Renbetra.Model;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>Shared advertisement behavior for all add-ins.</summary>
public interface IOutputBuilder
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    string Category { get; }
    bool SupportsItem(IVersionable item);
    IReadOnlyList<OutputFormat> GetFormats(IVersionable item);
    bool IsCacheable(IVersionable item);
    IReadOnlyList<OptionField> DescribeOptions(IVersionable item);
}
