/*
 * Stores strings in Unity's PlayerPrefs under prefix + key and saves to disk after every write or
 * delete.
 */
using System;
using Port;
using UnityEngine;

namespace Wild
{
	// The SDK's settings storage kept in PlayerPrefs, each key under a prefix.
	public class PlayerPrefsStorage : IStorage
	{
		public readonly string name;
		readonly string prefix;

		public PlayerPrefsStorage(string name, string prefix)
		{
			this.name = name;
			this.prefix = prefix;
		}

		public string GetString(string key, StorageAccess access = StorageAccess.Open)
		{
			// A missing key reads as null, not as an empty string.
			return PlayerPrefs.HasKey(prefix + key) ? PlayerPrefs.GetString(prefix + key) : null;
		}

		public bool SetString(string key, string value)
		{
			PlayerPrefs.SetString(prefix + key, value);
			PlayerPrefs.Save();
			return true;
		}

		public bool DeleteValue(string key)
		{
			// Deleting an absent key reports false and doesn't save.
			if (!PlayerPrefs.HasKey(prefix + key))
				return false;
			PlayerPrefs.DeleteKey(prefix + key);
			PlayerPrefs.Save();
			return true;
		}

		public void Transaction(Action<IStorage> fn)
		{
			// Writes made inside fn already save, and one more Save follows.
			fn(this);
			PlayerPrefs.Save();
		}
	}
}
