/*
 * Carries null and non-null counts and exact category frequencies for one physical column of an
 * entity.
 */
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Commands;

public sealed record ComputedColumnStatistics(
    Guid EntityId,
    int PhysicalColumnOrdinal,
    string PhysicalColumnName,
    long? NonNullCount,
    long? NullCount,
    IReadOnlyList<CategoryStatistic> ExactFrequencies);
