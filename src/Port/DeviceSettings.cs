/*
 * Keeps one device id per server, loading it from storage on construction and writing it back
 * whenever SetDeviceInfo changes it. Storage errors are logged rather than thrown.
 */
using System;

namespace Port
{
    class DeviceSettings
    {
        private readonly Api _api;
        private readonly IStorage _storage;
        private readonly string _server;

        public string DeviceId { get; private set; }

        public DeviceSettings(Api api, IStorage storage, string server)
        {
            _api = api;
            _storage = storage;
            // A null or empty server falls back to "local", so the storage key becomes
            // "local\deviceid".
            _server = string.IsNullOrEmpty(server) ? "local" : server;
            Load();
        }

        public void SetDeviceInfo(string deviceId)
        {
            // An unchanged id skips the storage write.
            if (deviceId == DeviceId)
                return;

            DeviceId = deviceId;
			
            Save();
        }

        private void Load()
        {
            try
            {
                DeviceId = _storage.GetString(_server + "\\deviceid", StorageAccess.Open);			
            }
            catch (Exception e)
            {
                // A failed load leaves DeviceId null.
                Api.Logger.Log("DeviceSettings error: " + e.Message);
            }
        }

        private void Save()
        {
            try
            {
                _storage.SetString(_server + "\\deviceid", DeviceId);
            }
            catch (Exception e)
            {
                Api.Logger.LogError("Failed saving device info: " + e.Message);
            }
        }
    }
}
