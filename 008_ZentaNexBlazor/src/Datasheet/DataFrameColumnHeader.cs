/*
 * Carries one datasheet column's id, name and display label together.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;

namespace ZentaNex.Blazor.Datasheet;

public sealed record DataFrameColumnHeader(Guid Id, string Name, string Label);
