namespace Renbetra.Data.CommandContracts.Options;

/// <summary>What one row in an <see cref="IPackageDestination.ListEntries"/> answer is - the listing is directories and files alike.</summary>
public enum PackageEntryKind {
  /// <summary>A directory the destination offers descent into.</summary>
  Folder,
  /// <summary>A file the destination offers.</summary>
  File,
  /// <summary>A BagIt tag file - a file inside a bag's root, never part of its payload.</summary>
  BagTag,
  /// <summary>A zip the destination offers descent into as though it were a folder - its
  /// contents, in their stored form, with no single top-level directory assumed.</summary>
  Zip
}
