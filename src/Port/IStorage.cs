/*
 * Key-value string store. Reads take a StorageAccess mode that defaults to Open, and Transaction
 * runs a callback that is given an IStorage.
 */
using System;

namespace Port
{    
    public interface IStorage
    {
        string GetString(string key, StorageAccess access = StorageAccess.Open);
        bool SetString(string key, string value);

        bool DeleteValue(string key);

        void Transaction(Action<IStorage> fn);
    }
}
