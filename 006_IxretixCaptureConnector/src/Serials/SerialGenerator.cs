using System.Security.Cryptography;
using System.Text;

namespace Ixretix.Serials
{
    /// <summary>
    /// Serial helpers shared with the registration server.
    /// </summary>
    public static class SerialGenerator
    {
        /// <summary>
        /// The full (untruncated) hash of a registration UID as the server lists it: SHA-256 of the UID's
        /// decimal text, as upper-case hex.
        /// </summary>
        public static string HashUIDFull(int UID)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(UID.ToString()));
                StringBuilder text = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    text.Append(b.ToString("X2"));
                }
                return text.ToString();
            }
        }
    }
}
