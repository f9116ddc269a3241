/*
 * Carries one read cell: storage type, release, raw numeric bits, text bytes and encoding, a
 * system-missing flag, and where fixed text came from.
 */
using System.Text;

namespace Renbetra.Sasquatch.Internal;


internal readonly record struct StataCell(StataStorageType Storage,
                                          int Release,
                                          ulong Bits,
                                          ReadOnlyMemory<byte> Bytes = default,
                                          Encoding? Encoding = null,
                                          bool SystemMissing = false,
                                          StataFixedTextLocation TextLocation = default);
