using System.Collections.Generic;

namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// A single curation check: one thing Curation can test about a dataset.
/// Nothing discovers checks at run time; the caller hands a Phase's checks
/// to the engine.
/// <para>
/// The contract is purposefully thin: per-check configuration - which words a
/// Spelling check should flag, what thresholds a check should use - lives on
/// the implementing check, reached through its own injected form-handling
/// interface, not on this one. Engine code never knows what any particular
/// check fields, and never grows a switch to find out.
/// </para>
/// <para>
/// The two delivery shapes - <see cref="IEntityCurationCheck"/> (metadata
/// only, no parquet) and <see cref="IDataCurationCheck"/> (reads the parquet
/// values) - live in <c>Renbetra.Data.CommandContracts/Curation/</c>. The
/// shape is the check's own decision, not a property of its phase: a Write
/// "Dataset has no record" check is an entity check (it counts objects) while
/// a Curate "More than N outliers" check is a data check (it reads the
/// column), but both run inside the Curation window next to each other.
/// </para>
/// </summary>
public interface ICurationCheck {

  /// <summary>This check's identifier; stable across app versions.</summary>
  public int Id { get; }

  /// <summary>This check as it appears on the Pre-Publish Review page, for example "Sentence-case value labels".</summary>
  public string Name { get; }

  /// <summary>What this check looks for, for the check's tooltip.</summary>
  public string Description { get; }

  /// <summary>The row group this check renders under.</summary>
  public CurationCheckGroup Group { get; }

  /// <summary>The severity a failure of this check reports at.</summary>
  public CurationCheckSeverity Severity { get; }

  /// <summary>
  /// Whether this check examines the whole data frame at once or records
  /// individually - see <see cref="CurationCheckScope"/>.
  /// </summary>
  public CurationCheckScope Scope { get; }

  /// <summary>
  /// The CURIES (short URIs) of the entity types this check is authoritative on, e.g.
  /// ("renbetra", "Dataset"), ("renbetra", "Variable"). A check with an empty
  /// list is authoritative on no object.
  /// </summary>
  public IReadOnlyList<string> TargetShapeUris { get; }

  /// <summary>
  /// The CURIES (short URIs) of incoming property URIs (e.g. the property you'd
  /// find as `?dependent &lt;property&gt; ?target`) that make a change on an entity
  /// relevant to this check's assessment. For example, a spelling check on a variable would
  /// include the variable's value-label set in this list, because retargeting
  /// that set affects the variable's value labels and therefore the check.
  /// </summary>
  public IReadOnlyList<string> DependsOnPropertyUris { get; }

}
