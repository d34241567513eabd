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

        /// <summary>
        /// The fields of a feature serial (a line of ssFeatures.lic); field 1 is the feature code.
        /// The serial format belongs to the product and is not known here, so nothing is decrypted:
        /// every field is empty and no serial grants a feature.
        /// </summary>
        public static string[] DecryptFeatureSerial(string serial)
        {
            return new string[3];
        }
    }
}
