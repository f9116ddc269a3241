using System.Collections.Generic;

namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// What a check hands back from <c>PerformCheckAsync</c>: its findings, and
/// how many items it actually examined. The count lets a check that examined
/// nothing say so, rather than reporting a clean pass.
/// </summary>
/// <param name="Findings">
/// The findings, in no particular order - the caller sorts. A frame a check
/// had nothing to say about contributes nothing here.
/// </param>
/// <param name="ItemsExamined">
/// How many items the check actually looked at. Zero is not an error - a
/// study with no value labels has nothing for a value-label check to examine
/// - but the caller reports it as zero rather than as a pass, so an empty
/// result is not mistaken for a verified one.
/// </param>
/// <param name="PassNote">
/// Why the check came back clean, phrased for a sentence that follows "Checked". Leave
/// it null and the caller falls back to the check's own name.
/// </param>
public sealed record CurationCheckOutcome(
  IReadOnlyList<CurationFinding> Findings,
  int ItemsExamined,
  string? PassNote);
