using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Bridelor
{
    /// <summary>
    /// AES (CBC, PKCS7) for the beta feature keys kept in the registry. A value is the Base64 form
    /// of "Salted__", an 8-byte salt and the cipher text; key and IV come from the password and the
    /// salt through Encryption.DeriveKeyAndIV.
    /// </summary>
    public static class AesOperation
    {
        // The password is not part of this source.
        private const string Password = "<REGISTRY_AES_PASSWORD>";
        private static readonly byte[] Header = Encoding.ASCII.GetBytes("Salted__");

        public static string EncryptString(string plainText)
        {
            byte[] salt = new byte[Encryption.SaltSize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            byte[] key, iv;
            Encryption.DeriveKeyAndIV(Password, salt, out key, out iv);

            using (Aes aes = Aes.Create())
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(Header, 0, Header.Length);
                ms.Write(salt, 0, salt.Length);
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(key, iv), CryptoStreamMode.Write))
                {
                    byte[] data = Encoding.UTF8.GetBytes(plainText);
                    cs.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string DecryptString(string cipherText)
        {
            byte[] all = Convert.FromBase64String(cipherText);
            byte[] salt = new byte[Encryption.SaltSize];
            Buffer.BlockCopy(all, Header.Length, salt, 0, salt.Length);
            byte[] key, iv;
            Encryption.DeriveKeyAndIV(Password, salt, out key, out iv);

            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
            {
                byte[] plain = decryptor.TransformFinalBlock(all, Encryption.HeaderSize, all.Length - Encryption.HeaderSize);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
