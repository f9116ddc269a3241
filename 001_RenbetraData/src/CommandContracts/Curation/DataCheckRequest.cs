using System.Collections.Generic;
using Renbetra.Data.Metadata;

namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// The payload handed to a <see cref="IDataCurationCheck"/>'s
/// <c>PerformCheckAsync</c>. It pairs the check's frame-level
/// <see cref="Context"/> with the frame's decoded parquet values, which
/// only a check actually reading data needs (the Engine checks run off
/// <see cref="EntityCheckRequest"/> instead).
/// </summary>
/// <param name="Context">The frame's dataset, record, and variables.</param>
/// <param name="ParquetFilePath">The frame's decoded parquet file.</param>
/// <param name="ProjectDictionary">
/// The words every text check shares - the bundled English dictionary, the
/// learned dictionary for <see cref="DefaultLanguage"/> when installed,
/// then the project's own words. Pooled once and handed to every frame's
/// opener, so each reuses it instead of pooling its own.
/// </param>
/// <param name="DefaultLanguage">
/// The ISO 639-1 code of the project's dominant natural language - the one
/// every string outside a frame-owned translation is to be written in.
/// </param>
public sealed record DataCheckRequest(
  Metadata.EntityHelpers.DataFrameContext Context,
  string ParquetFilePath,
  IReadOnlySet<string> ProjectDictionary,
  string DefaultLanguage);
