/*
 * Holds the native library name and an event that Log and Profile raise, with that name, when the
 * library cannot be loaded.
 */
using System;

namespace Wild.Native {
    public static class Lib
    {
        public const string name = "ws_native_image";
        public static event System.Action<string, DllNotFoundException> OnLibraryLoadFailed;

        internal static void OnDllNotFoundException(DllNotFoundException e) {
            OnLibraryLoadFailed?.Invoke(Lib.name, e);
        }
    }
}
