/*
 * Binds one native call, LogInfo, to the ws_native_window_info entry point; it takes no arguments
 * and returns nothing.
 */
using System.Runtime.InteropServices;

namespace Wild.Native
{
    public static class Window
    {
        [DllImport( "ws_native_image", EntryPoint = "ws_native_window_info", CallingConvention = CallingConvention.Cdecl )]
        public static extern void LogInfo();
    }
}
