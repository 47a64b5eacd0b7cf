/*
 * Stores string settings as values under one subkey of HKEY_CURRENT_USER. Each call reopens that
 * subkey and disposes the handle before returning, so no key handle is held between calls.
 */
using System;

namespace Port.Storage
{
    /// <summary>
    /// Settings kept as string values under one key of the Windows registry (HKEY_CURRENT_USER).
    /// </summary>
    internal class Registry : IStorage
    {
        private readonly string keyPath;

        public Registry(string keyPath)
        {
            this.keyPath = keyPath;
        }

        /// <summary>
        /// With StorageAccess.Create a missing subkey is made, left empty, and the result is null;
        /// with Open a missing subkey gives a null handle and a null result. A value stored as a
        /// non-string, such as a DWORD, also comes back null through the as cast.
        /// </summary>
        public string GetString(string key, StorageAccess access = StorageAccess.Open)
        {
            using (var k = access == StorageAccess.Create
                ? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath)
                : Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath))
            {
                return k?.GetValue(key) as string;
            }
        }

        /// <summary>
        /// CreateSubKey opens the subkey for writing and creates it if needed. Any failure, such as
        /// access denied or a bad path, is logged and reported as false instead of thrown.
        /// </summary>
        public bool SetString(string key, string value)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath))
                    k.SetValue(key, value);
                return true;
            }
            catch (Exception e)
            {
                Api.Logger?.LogError("Storage.Registry write error=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false without throwing when either the subkey or the value is missing.
        /// </summary>
        public bool DeleteValue(string key)
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, true))
            {
                if (k == null || k.GetValue(key) == null)
                    return false;
                k.DeleteValue(key);
                return true;
            }
        }

        /// <summary>
        /// Writes are not grouped here: fn runs directly against this store, and each write takes
        /// effect as fn makes it.
        /// </summary>
        public void Transaction(Action<IStorage> fn)
        {
            fn(this);
        }
    }
}
