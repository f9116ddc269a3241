namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// A category value and its frequency.
/// </summary>
public class CategoryStatistic
{
    /// <summary>
    /// Both members are required, so an object initializer must set each of them.
    /// </summary>
    public required string Notation { get; set; }

    public required double Frequency { get; set; }
}
