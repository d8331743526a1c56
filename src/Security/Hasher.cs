/*
 * Hashes strings with SHA-1, SHA-256, SHA-384 or SHA-512 after wrapping them in a configured
 * prefix and suffix, returning lowercase hex. Each method creates and disposes its own algorithm
 * object, so an instance holds only the two strings. The parameterless constructor leaves both
 * null, and concatenating null adds nothing, so the text is hashed unchanged.
 */
using System.Security.Cryptography;
using System.Text;

namespace Telvenor.Helper.Security
{
    public class Hasher
    {
        private readonly string _prefix;
        private readonly string _suffix;

        public Hasher() { }

        public Hasher(string prefix, string suffix)
        {
            _prefix = prefix;
            _suffix = suffix;
        }

        public string SHA1(string text)
        {
            // Example: prefix "a", suffix "z" and input "b" hash the UTF-8 bytes of "abz".
            text = _prefix + text + _suffix;
            string hashString;
            using (var algo = new SHA1Managed())
            {
                hashString = GenerateHashString(algo, text);
            }
            return hashString;
        }

        public string SHA256(string text)
        {
            text = _prefix + text + _suffix;
            string hashString;
            using (var algo = new SHA256Managed())
            {
                hashString = GenerateHashString(algo, text);
            }
            return hashString;
        }

        public string SHA384(string text)
        {
            text = _prefix + text + _suffix;
            string hashString;
            using (var algo = new SHA384Managed())
            {
                hashString = GenerateHashString(algo, text);
            }
            return hashString;
        }

        public string SHA512(string text)
        {
            text = _prefix + text + _suffix;
            string hashString;
            using (var algo = new SHA512Managed())
            {
                hashString = GenerateHashString(algo, text);
            }
            return hashString;
        }

        #region Helper Methods

        private static string GenerateHashString(HashAlgorithm algo, string text)
        {
            // The computed digest is read back from algo.Hash rather than from the return value.
            algo.ComputeHash(Encoding.UTF8.GetBytes(text));
            var result = algo.Hash;
            // Each byte becomes two hex digits, so 0x0A gives "0a" and a 32-byte SHA-256 digest
            // gives 64 characters.
            return string.Join(string.Empty, result.Select(x => x.ToString("x2")));
        }

        #endregion
    }
}
