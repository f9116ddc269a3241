namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// What 'Record 3 of 250' means: a check that examines the whole data frame
/// at once (every spelling pass, every variable-label pass, every structure
/// check) declares <see cref="DataFrame"/> and is handed the whole frame's
/// values in one call; a check that genuinely becomes meaningful by reading
/// one record at a time (the outlier and missing-data counts) declares
/// <see cref="Record"/> and is called once per record, with the record it
/// is examining. A two-class distinction on purpose - every "N Issues" row
/// count and every "Record N of M" progress readout stays a plain per-frame
/// render with no group concept to fall out of step with.
/// </summary>
public enum CurationCheckScope {
  /// <summary>Each run of the check is one data frame.</summary>
  DataFrame,
  /// <summary>Each run of the check is one record.</summary>
  Record
}
