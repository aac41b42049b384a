/*
 * Creates and checks client UIDs written as the Base64 text of 32 random bytes.
 */
using System;
using System.Security.Cryptography;

namespace DataMatrixGenerator
{
    internal static class LicenseUidGenerator
    {
        public static string Generate(int uidLength)
        {
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                string uid;
                do
                {
                    // 32 bytes always encode to 44 Base64 characters (eleven 4-character groups,
                    // the last ending in one =), so with the store's length of 44 the first pass
                    // matches.
                    byte[] buffer = new byte[32];
                    rng.GetBytes(buffer);
                    uid = Convert.ToBase64String(buffer);
                }
                while (uid.Length != uidLength);

                return uid;
            }
        }

        public static bool IsValid(string uid, int uidLength)
        {
            if (string.IsNullOrWhiteSpace(uid) || uid.Length != uidLength)
            {
                return false;
            }

            try
            {
                // The round trip rejects text that decodes but is not in canonical form, such as
                // text with whitespace or non-zero unused bits in the last character. Text that
                // fails to decode is rejected too.
                string reconverted = Convert.ToBase64String(Convert.FromBase64String(uid));
                return reconverted == uid;
            }
            catch
            {
                return false;
            }
        }
    }
}
