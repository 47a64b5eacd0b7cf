using System;
using System.Security.Cryptography;
using System.Text;

namespace Port.Security
{
    /// <summary>
    /// Decrypts the secure blocks the server sends: base64 of a 16-byte IV followed by AES-CBC (PKCS7) cipher text,
    /// keyed with the given bytes (32 for AES-256); the plain text is UTF-8.
    /// </summary>
    internal static class Crypto
    {
        public static string Decrypt(string data, byte[] key)
        {
            byte[] all = Convert.FromBase64String(data);
            // Fewer than 16 bytes cannot hold the IV.
            if (all.Length < 16)
                throw new CryptographicException("Secure block too short");
            using (var aes = Aes.Create())
            {
                // Setting Key throws unless the key is 16, 24 or 32 bytes.
                aes.Key = key;
                byte[] iv = new byte[16];
                Array.Copy(all, iv, 16);
                // A wrong key or corrupt data usually surfaces here as a CryptographicException
                // from the padding check.
                byte[] plain = aes.DecryptCbc(new ReadOnlySpan<byte>(all, 16, all.Length - 16), iv, PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
