/*
 * Symmetric crypto for the license protocol. The 32-byte key is the SHA-256 hash of
 * uid|externalIp. Each message is encrypted with AES-256-CBC and PKCS7 padding and sent as Base64
 * of the 16-byte IV followed by the ciphertext.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DataMatrixGenerator
{
    internal static class LicenseCrypto
    {
        /// <summary>
        /// Both ends must build the same material string. The 32-byte SHA-256 output makes AES use
        /// a 256-bit key.
        /// </summary>
        public static byte[] DeriveKey(string uid, string externalIp)
        {
            string material = uid + "|" + externalIp;
            byte[] bytes = Encoding.UTF8.GetBytes(material);
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(bytes);
            }
        }

        public static string EncryptToBase64(string plainText, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                // A new random IV on each call means the same plaintext encrypts differently every
                // time. The IV travels in front of the ciphertext so the receiver can read it
                // back.
                aes.GenerateIV();

                byte[] cipherBytes;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                }

                // Layout is IV then ciphertext. For example, a 10-byte plaintext pads to one
                // 16-byte block, making a 32-byte payload and 44 Base64 characters.
                byte[] payload = new byte[aes.IV.Length + cipherBytes.Length];
                Buffer.BlockCopy(aes.IV, 0, payload, 0, aes.IV.Length);
                Buffer.BlockCopy(cipherBytes, 0, payload, aes.IV.Length, cipherBytes.Length);
                return Convert.ToBase64String(payload);
            }
        }

        public static string DecryptFromBase64(string cipherText, byte[] key)
        {
            byte[] payload = Convert.FromBase64String(cipherText);
            // At least 17 bytes are needed: 16 for the IV plus some ciphertext. With CBC and
            // PKCS7, valid ciphertext is a whole number of 16-byte blocks.
            if (payload.Length <= 16)
            {
                throw new InvalidOperationException("Недостаточно данных для расшифровки.");
            }

            byte[] iv = new byte[16];
            byte[] cipher = new byte[payload.Length - 16];
            Buffer.BlockCopy(payload, 0, iv, 0, iv.Length);
            Buffer.BlockCopy(payload, iv.Length, cipher, 0, cipher.Length);

            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plainBytes = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }
    }
}
