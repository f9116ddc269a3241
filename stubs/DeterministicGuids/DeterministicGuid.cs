// Stand-in for the DeterministicGuids package, which no registry here serves: the one member the
// project calls, a name-based UUID as RFC 4122 section 4.3 describes it (version 5, SHA-1).
using System;
using System.Security.Cryptography;
using System.Text;

namespace DeterministicGuids
{
    public static class DeterministicGuid
    {
        /// <summary>
        /// Creates the version 5 UUID of <paramref name="name"/> (UTF-8) in <paramref name="namespaceId"/>.
        /// The same namespace and name always give the same Guid.
        /// </summary>
        public static Guid Create(Guid namespaceId, string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // The namespace is hashed in network byte order (big-endian), then the name.
            byte[] namespaceBytes = namespaceId.ToByteArray(bigEndian: true);
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] input = new byte[namespaceBytes.Length + nameBytes.Length];
            Buffer.BlockCopy(namespaceBytes, 0, input, 0, namespaceBytes.Length);
            Buffer.BlockCopy(nameBytes, 0, input, namespaceBytes.Length, nameBytes.Length);

            byte[] hash = SHA1.HashData(input);
            byte[] result = new byte[16];
            Array.Copy(hash, result, 16);
            // Version 5 in the high nibble of time_hi_and_version, RFC 4122 variant in clock_seq_hi.
            result[6] = (byte)((result[6] & 0x0F) | 0x50);
            result[8] = (byte)((result[8] & 0x3F) | 0x80);
            return new Guid(result, bigEndian: true);
        }
    }
}
