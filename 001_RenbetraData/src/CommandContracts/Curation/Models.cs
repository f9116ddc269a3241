using System;
using System.Collections.Generic;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;

namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// A check's standing input: the referential graph the check runs over,
/// the project's shared dictionary, and the project default language (an
/// ISO code such as <c>"en"</c>, used as a fallback by checks that stamp a
/// language while fixing a gap with no other discriminator).
/// </summary>
/// <param name="Entities">The referential graph, shaped as an
/// <see cref="EntityResponse"/> tree where arrays are children.</param>
/// <param name="MetadataContext">The project's reference-index view,
/// for indexed references into the unindexed graph.</param>
/// <param name="ProjectDictionary">The project's extra word list, shared
/// with the spell checker.</param>
/// <param name="DefaultLanguage">The project default language; <see langword="null"/>
/// when it has none.</param>
public sealed record EntityCheckRequest(
    IReadOnlyList<EntityResponse> Entities,
    MetadataContext MetadataContext,
    IReadOnlySet<string> ProjectDictionary,
    string? DefaultLanguage);

/// <summary>Which of the four curation fields a finding sits on.</summary>
public enum CurationFieldKind
{
    /// <summary>Variable <c>label</c>.</summary>
    VariableLabel,

    /// <summary>Value label (one language).</summary>
    ValueLabel,

    /// <summary>Variable representation description.</summary>
    RepresentationDescription,

    /// <summary>Codelist description (one language).</summary>
    CodelistDescription,

    /// <summary>Variable name.</summary>
    VariableName,

    /// <summary>Value label set name.</summary>
    ValueLabelSetName
}

/// <summary>
/// A stable reference to a specific curation field — the endpoint a text
/// fix edits. Value labels and codelist descriptions carry the
/// notation/language of the label element the finding sits on;
/// <see cref="EntityId"/> is the containing value label set or codelist.
/// Variable labels and representation descriptions ride on a variable
/// identified by <see cref="EntityId"/> alone.
/// </summary>
/// <param name="Kind">Which field.</param>
/// <param name="EntityId">The entity owning the field — the variable,
/// value label set, or codelist.</param>
/// <param name="Notation">The label element's notation; <see langword="null"/>
/// for whole-description fields.</param>
/// <param name="Language">The label element's language; <see langword="null"/>
/// for whole-description fields.</param>
public sealed record CurationFieldRef(
    CurationFieldKind Kind,
    Guid EntityId,
    string? Notation,
    string? Language);

/// <summary>
/// The per-fix outcome of applying a curation fix, with a message the
/// user interface can show.
/// </summary>
/// <param name="Outcome">How the fix resolved.</param>
/// <param name="Message">User-visible detail: rejection reason,
/// partial-completion notes, or an artifact reference.</param>
public sealed record CurationFixResult(CurationFixOutcome Outcome, string Message);
