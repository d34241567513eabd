using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixretix.Cryptography
{
    /// <summary>
    /// Encrypts and decrypts text with AES-256 (CBC, PKCS7) under a key derived from a passphrase with
    /// PBKDF2. The cipher text is base64 of salt (32 bytes), IV (16 bytes) and the encrypted bytes.
    /// </summary>
    public static class StringCipher
    {
        private const int SaltSize = 32;
        private const int IvSize = 16;
        private const int KeySize = 32;
        private const int Iterations = 1000;

        /// <summary>
        /// Encrypts the text with a fresh salt and IV, so the same text gives a different result each time.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = RandomBytes(SaltSize);
            byte[] iv = RandomBytes(IvSize);
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            using (Aes aes = CreateAes(passPhrase, salt, iv))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            using (MemoryStream result = new MemoryStream())
            {
                result.Write(salt, 0, salt.Length);
                result.Write(iv, 0, iv.Length);
                byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                result.Write(cipherBytes, 0, cipherBytes.Length);
                return Convert.ToBase64String(result.ToArray());
            }
        }

        /// <summary>
        /// Decrypts text made by Encrypt; a wrong passphrase throws a CryptographicException.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] all = Convert.FromBase64String(cipherText);
            byte[] salt = new byte[SaltSize];
            byte[] iv = new byte[IvSize];
            Buffer.BlockCopy(all, 0, salt, 0, SaltSize);
            Buffer.BlockCopy(all, SaltSize, iv, 0, IvSize);
            using (Aes aes = CreateAes(passPhrase, salt, iv))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] plainBytes = decryptor.TransformFinalBlock(all, SaltSize + IvSize, all.Length - SaltSize - IvSize);
                return Encoding.UTF8.GetString(plainBytes);
            }
        }

        private static Aes CreateAes(string passPhrase, byte[] salt, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (Rfc2898DeriveBytes keyBytes = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            {
                aes.Key = keyBytes.GetBytes(KeySize);
            }
            aes.IV = iv;
            return aes;
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
