namespace Renbetra.Sasquatch.Internal;

/// <summary>Includes metadata for a record in the .wk1 stream.</summary>
/// <param name="Description">The record type and declared payload length.</param>
/// <param name="CipherIndex">The value of the byte that preceded the record header.</param>
/// <param name="Encrypted">Whether the following <see cref="LotusRecordDescription.Length"/> bytes are encrypted.</param>
internal readonly record struct LotusRecord(LotusRecordDescription Description, byte CipherIndex, bool Encrypted);
