/*
 * Keeps each secret as a generic credential in the Windows Credential Manager, named TargetPrefix
 * followed by the key, with the value stored as UTF-8 bytes in the credential blob. Reads go
 * through CredRead, which hands back a native buffer that must be given back with CredFree. Writes
 * build a Credential in managed memory and copy the blob to unmanaged memory only for the length
 * of the CredWrite call. Every call goes straight to the credential store, so nothing is cached
 * between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Port.Storage.Win
{
    /// <summary>
    /// Secrets kept in the Windows Credential Manager as generic credentials, one per key.
    /// </summary>
    internal class Secure : IStorage
    {
        private const string TargetPrefix = "Northwind Studio/";

        /// <summary>
        /// Mirrors the native credential structure field for field. Sequential layout and Unicode
        /// strings keep the field order and string pointers matching what advapi32 reads and
        /// writes, so the fields must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public int Flags;
            public CredentialType Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public CredentialPersistance Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, CredentialType type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref Credential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, CredentialType type, int flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        public string GetString(string key, StorageAccess access = StorageAccess.Open)
        {
            IntPtr ptr;
            // CredRead fails both for a missing credential and for other errors, and both give
            // null. On success ptr holds a native buffer that only CredFree may release.
            if (!CredRead(TargetPrefix + key, CredentialType.Generic, 0, out ptr))
                return null;
            try
            {
                var c = Marshal.PtrToStructure<Credential>(ptr);
                // A credential with no blob comes back as an empty string, which keeps it apart
                // from null, the not-found result.
                if (c.CredentialBlob == IntPtr.Zero || c.CredentialBlobSize == 0)
                    return string.Empty;
                var bytes = new byte[c.CredentialBlobSize];
                Marshal.Copy(c.CredentialBlob, bytes, 0, bytes.Length);
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                // Runs in finally, so the native buffer is freed even if marshalling or decoding
                // throws. By this point c and bytes are managed copies.
                CredFree(ptr);
            }
        }

        public bool SetString(string key, string value)
        {
            // A null value is stored as an empty blob, so reading it back gives an empty string,
            // not null.
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            // At least one byte is allocated, so the blob pointer is a real allocation even for an
            // empty value. CredentialBlobSize keeps the true length, which is 0 in that case.
            var blob = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
            try
            {
                Marshal.Copy(bytes, 0, blob, bytes.Length);
                var c = new Credential
                {
                    Type = CredentialType.Generic,
                    TargetName = TargetPrefix + key,
                    CredentialBlobSize = bytes.Length,
                    CredentialBlob = blob,
                    Persist = CredentialPersistance.LocalMachine,
                    UserName = Environment.UserName
                };
                return CredWrite(ref c, 0);
            }
            finally
            {
                // The blob is needed only while CredWrite runs; it is freed whether the write
                // returned true, returned false or threw.
                Marshal.FreeHGlobal(blob);
            }
        }

        public bool DeleteValue(string key)
        {
            // Returns false when no credential of that name exists, as well as on other failures.
            return CredDelete(TargetPrefix + key, CredentialType.Generic, 0);
        }

        public void Transaction(Action<IStorage> fn)
        {
            fn(this);
        }
    }
}
