using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Port.Security
{
    /// <summary>
    /// Content fingerprints for uploads: SHA-256 as lower-case hex. When <see cref="local"/> is set
    /// (BRILATO_LOCAL_FINGERPRINT), it is hashed in first, so a local setup's fingerprints stay its own.
    /// </summary>
    public static class Fingerprint
    {
        public static string local;

        public static string Stream(System.IO.Stream stream)
        {
            using (var sha = SHA256.Create())
            {
                if (!string.IsNullOrEmpty(local))
                {
                    var salt = Encoding.UTF8.GetBytes(local);
                    // The salt is hashed before the content, so the same content gives a different
                    // fingerprint when local is set.
                    sha.TransformBlock(salt, 0, salt.Length, null, 0);
                }
                var buffer = new byte[81920];
                int n;
                // Reads from the current position to the end. The caller must rewind first, and
                // the stream is not disposed here.
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    sha.TransformBlock(buffer, 0, n, null, 0);
                // The empty final block only completes the hash. The 32 hash bytes become 64 hex
                // characters.
                sha.TransformFinalBlock(buffer, 0, 0);
                return ToHex(sha.Hash);
            }
        }

        public static string File(string path)
        {
            using (var f = System.IO.File.OpenRead(path))
                return Stream(f);
        }

        private static string ToHex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
