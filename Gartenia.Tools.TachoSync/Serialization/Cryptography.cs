/*
 * Protects and unprotects strings with Windows DPAPI at machine scope and a fixed entropy, so data
 * decodes only on the same machine. Encode stores null as an empty string, which Decode returns as
 * empty.
 */
using System.Security.Cryptography;
using System.Text;

namespace Gartenia.Tools.TachoSync.Serialization
{
    internal static class Cryptography
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        internal static byte[] Encode(string input)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(input ?? ""), Entropy, DataProtectionScope.LocalMachine);
        }

        internal static string Decode(byte[] data)
        {
            var output = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(output);
        }
    }
}
