using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Ixretix.AuthenticationSettings
{
    /// <summary>
    /// The content of AdminAuthenticationSettings.xml: the stored admin account.
    /// </summary>
    public class AuthenticationSettings
    {
        /// <summary>
        /// True once an admin account is stored; the services then sign in with it.
        /// </summary>
        public bool rolesAuthenticationIsAvailable;

        /// <summary>
        /// The admin account as DOMAIN\user.
        /// </summary>
        public string AdminUser = "";

        /// <summary>
        /// The admin password, AES-encrypted: base64 of the IV followed by the cipher text.
        /// </summary>
        public string AdminPassword = "";
    }

    /// <summary>
    /// Reads and stores the admin account in AdminAuthenticationSettings.xml beside the program (the folder of this
    /// assembly). The password is encrypted with AES under a key derived from the application's passphrase.
    /// </summary>
    public class AuthenticationSettingsManager : IDisposable
    {
        private static readonly string SettingsFile = Path.Combine(Path.GetDirectoryName(typeof(AuthenticationSettingsManager).Assembly.Location), "AdminAuthenticationSettings.xml");
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AuthenticationSettings));
        private readonly Aes aes = Aes.Create();

        /// <summary>
        /// The stored settings, or empty ones when no file exists.
        /// </summary>
        public AuthenticationSettings authSettings = new AuthenticationSettings();

        /// <summary>
        /// Loads the settings file if there is one.
        /// </summary>
        public AuthenticationSettingsManager()
        {
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes("Ixretix.AuthenticationSettings", Encoding.UTF8.GetBytes("AdminAuthenticationSettings"), 1000))
            {
                aes.Key = key.GetBytes(32);
            }
            if (File.Exists(SettingsFile))
            {
                using (FileStream stream = File.OpenRead(SettingsFile))
                {
                    authSettings = (AuthenticationSettings)Serializer.Deserialize(stream);
                }
            }
        }

        /// <summary>
        /// Returns the stored admin account as DOMAIN\user, or "" when none is stored.
        /// </summary>
        public string GetStoredAdminUser()
        {
            return authSettings.AdminUser;
        }

        /// <summary>
        /// Returns the stored admin password, or "-1" when none is stored.
        /// </summary>
        public string GetStoredAdminPassword()
        {
            if (authSettings.AdminPassword == "")
            {
                return "-1";
            }
            byte[] data = Convert.FromBase64String(authSettings.AdminPassword);
            using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, data.Take(16).ToArray()))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        /// <summary>
        /// Stores DOMAIN\user and the encrypted password, and marks the account as available.
        /// </summary>
        public void SetStoredAdminPassword(string password, string user, string domain)
        {
            aes.GenerateIV();
            byte[] plain = Encoding.UTF8.GetBytes(password);
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                authSettings.AdminPassword = Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
            authSettings.AdminUser = domain + "\\" + user;
            authSettings.rolesAuthenticationIsAvailable = true;
            using (FileStream stream = File.Create(SettingsFile))
            {
                Serializer.Serialize(stream, authSettings);
            }
        }

        /// <summary>
        /// Releases the cipher.
        /// </summary>
        public void Dispose()
        {
            aes.Dispose();
        }
    }
}
