using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// Positions a client-side snapshot within the metadata event journal so
/// realtime events from revisions the snapshot has already seen are ignored.
/// Entities without revisions use a predicate-only monotonicity rule.
/// </summary>
public static class MetadataEventMerge
{
    /// <summary>
    /// Merge state is kept beside each entity without a field on it and is freed together with the
    /// entity.
    /// </summary>
    private static readonly ConditionalWeakTable<EntityResponse, Versions> versions = new();

    /// <summary>
    /// Applies monotonicity checks and updates the per-predicate revision.
    /// </summary>
    public static bool Accept(EntityResponse entity, string predicate, long? revision)
    {
        if (revision == null)
        {
            // Events without a revision cannot be ordered, so they are always applied.
            return true;
        }

        // The first check starts the baseline at the entity's loaded version, so events already in
        // the snapshot are refused.
        var state = versions.GetValue(entity, _ => new Versions(entity.Version));
        // An equal revision counts as seen, so replaying the same event is refused too.
        if (revision <= state.Baseline
            || revision <= state.Properties.GetValueOrDefault(predicate, -1))
        {
            return false;
        }

        // Updated only after acceptance, so a refused event never moves the predicate forward.
        state.Properties[predicate] = revision.Value;
        return true;
    }

    /// <summary>
    /// Adopts a revision-stamped snapshot as the new merge baseline. Every
    /// change the snapshot contains belongs to that revision — `backward`
    /// inverses included — so it becomes the floor; later events replay
    /// anyway because they carry higher revisions. Overrides recorded at or
    /// below the baseline are dropped: their positions predate the snapshot.
    /// </summary>
    public static void CompleteSnapshot(EntityResponse entity, long revision)
    {
        var state = versions.GetValue(entity, _ => new Versions(entity.Version));
        // Max keeps the baseline from moving backward when an older snapshot completes late.
        state.Baseline = Math.Max(state.Baseline, revision);
        // ToArray takes a copy first, because removing keys while enumerating the dictionary would
        // throw.
        foreach (var predicate in state.Properties
            .Where(pair => pair.Value <= state.Baseline)
            .Select(pair => pair.Key)
            .ToArray())
        {
            state.Properties.Remove(predicate);
        }

        entity.Version = Math.Max(entity.Version, revision);
    }

    /// <summary>
    /// Values present in the merged smart snapshot that the local (base)
    /// snapshot did not — values removed while the connection was down.
    /// </summary>
    /// <param name="local">The base snapshot from before the merge.</param>
    /// <param name="snapshot">The merged snapshot.</param>
    /// <returns>Removed value URIs; empty when nothing was removed.</returns>
    public static List<string> RemovedInSnapshot(
        EntityResponse local,
        EntityResponse snapshot)
    {
        // Ordinal comparison: URIs that differ only in case count as different values.
        var present = snapshot.Properties
            .Select(property => property.Value.Uri)
            .ToHashSet(StringComparer.Ordinal);

        return local.Properties
            .Where(property => !string.IsNullOrEmpty(property.Etag))
            .Select(property => property.Value.Uri)
            .Where(uri => !present.Contains(uri))
            .ToList();
    }

    /// <summary>
    /// Applies one persisted change event to a loaded SmartAPI entity.
    /// Returns whether the event changed anything; a replay whose
    /// revisions are all already present leaves the entity untouched.
    /// </summary>
    public static bool Apply(EntityResponse entity, CatalogRecordChangeEvent change)
    {
        // Events for another entity are ignored and leave no revision in the merge state.
        if (entity.Id != change.EntityId)
        {
            return false;
        }

        var changed = false;

        if (change.Property is { } property
            && Accept(entity, property.Value.Uri, change.EntityVersion))
        {
            // A property is found by its URI, so each URI keeps at most one entry.
            var index = entity.Properties.FindIndex(p => p.Value.Uri == property.Value.Uri);
            if (index < 0)
            {
                entity.Properties.Add(property);
                changed = true;
            }
            else if (entity.Properties[index].Etag != property.Etag)
            {
                entity.Properties[index] = property;
                changed = true;
            }
        }

        foreach (var predicate in change.RemovedPredicates ?? [])
        {
            if (Accept(entity, predicate, change.EntityVersion))
            {
                // Each removed predicate is checked separately, so a newer revision on one does
                // not block the others.
                changed |= entity.Properties.RemoveAll(p => p.Value.Uri == predicate) > 0;
            }
        }

        if (change.EntityVersion is { } version)
        {
            // Raised even when nothing changed, so the version keeps up with every event seen.
            entity.Version = Math.Max(entity.Version, version);
        }

        // A null or older timestamp leaves UpdatedAt unchanged.
        if (change.EntityUpdatedAt is { } updatedAt && updatedAt > entity.UpdatedAt)
        {
            entity.UpdatedAt = updatedAt;
        }

        return changed;
    }

    private sealed class Versions
    {
        /// <summary>
        /// The baseline starts at the entity version taken when the state is first created.
        /// </summary>
        public Versions(long baseline)
        {
            Baseline = baseline;
        }

        public long Baseline { get; set; }

        public Dictionary<string, long> Properties { get; } = new();
    }
}
