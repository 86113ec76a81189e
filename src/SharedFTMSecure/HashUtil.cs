using System.Security.Cryptography;
using System.Text;

namespace SharedFTMSecure
{
    public static class HashUtil
    {
        /// <summary>The SHA-256 hash of the text, as hex digits.</summary>
        public static string GetHash(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hex = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)))
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
