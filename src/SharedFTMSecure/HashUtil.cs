using System.Security.Cryptography;
using System.Text;

namespace SharedFTMSecure
{
    /// <summary>Which bytes of a text are hashed: its UTF-16 code units as they stand (Raw), or its UTF-8 bytes.</summary>
    public enum HashStandard
    {
        Raw,
        Unicode = Raw,
        Default = Raw,
        Netstandard20,
    }

    public static class HashUtil
    {
        public enum HashType
        {
            MD5,
            Default = MD5,
        }

        /// <summary>The SHA-256 hash of the text, as hex digits.</summary>
        public static string GetHash(string text)
        {
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }

        /// <summary>The MD5 hash of the text's bytes in the standard's form, as hex digits.</summary>
        public static string GetHash(string text, HashType type, HashStandard standard)
        {
            Encoding encoding = standard == HashStandard.Raw ? Encoding.Unicode : Encoding.UTF8;
            using (var md5 = MD5.Create())
                return Hex(md5.ComputeHash(encoding.GetBytes(text ?? string.Empty)));
        }

        private static string Hex(byte[] hash)
        {
            var hex = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                hex.Append(b.ToString("x2"));
            return hex.ToString();
        }
    }
}
