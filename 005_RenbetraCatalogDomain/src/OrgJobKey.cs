using System;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// A (Type, Id) key identifying an organization job.
/// </summary>
public readonly record struct OrgJobKey(OrgJobType Type, Guid Id);
