using System;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The compression mode for SAS export. Supported by SAS7BDAT only, where <see cref="Default"/> is the
/// legacy RLE compression.
/// </summary>
public enum DatasetExportCompression {
  /// <summary>The legacy RLE compression.</summary>
  Default,
  /// <summary>No compression.</summary>
  None,
  /// <summary>Run-length encoding compression.</summary>
  Rle,
  /// <summary>Ross data compression.</summary>
  Rdc,
  /// <summary>Byte code compression.</summary>
  Bytecode,
  /// <summary>Zstandard compression.</summary>
  Zstandard,
  /// <summary>LZ4 frame compression (Feather).</summary>
  Lz4Frame
}
