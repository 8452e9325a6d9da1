using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace PrisaRix.Core
{
    /// <summary>
    /// File hashes compared with the catalogs and the app config, and the salted signature of a
    /// download URL kept in a BITS job's display name. Hashes are upper-case hex strings.
    /// </summary>
    public static class EncryptionUtils
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Mixed into the URL signature so that only this service recognises its own BITS jobs.
        /// </summary>
        private const string UrlSignatureSalt = "PrisaRix.BitsJob.UrlSignature";

        /// <summary>
        /// SHA-256 of the file, as the catalogs' Checksum gives it.
        /// </summary>
        public static string Sha256(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
                return ToHex(sha256.ComputeHash(stream));
        }

        /// <summary>
        /// MD5 of the file (32 characters), as the app config's AppHash gives it.
        /// </summary>
        public static string ComputeHashString(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filePath))
                return ToHex(md5.ComputeHash(stream));
        }

        public static bool CompareHashValues(string expected, string actual)
        {
            return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
        }

        public static string MD5WithSalt(string value)
        {
            using (var md5 = MD5.Create())
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(UrlSignatureSalt + value)));
        }

        public static bool VerifyMD5WithSalt(string value, string hash)
        {
            return CompareHashValues(MD5WithSalt(value), hash);
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
