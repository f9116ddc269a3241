namespace Renbetra.Data.Metadata.Model;

/// <summary>
/// Marks an entity that is stored inside its parent as an inline entity value rather than as a
/// record of its own.
/// </summary>
public interface IInlineMetadataEntity;
