/*
 * Declares four granularity levels, numbered 0 to 3 in declaration order.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renbetra.Catalog.Domain.Entities;

public enum Granularity
{
    Year,
    Month,
    Day,
    DateTime
}
