/*
 * Routes native log messages into the Unity console. One LogCallback delegate, created in the
 * static constructor, is registered with the native library when Enabled becomes true and replaced
 * by null when it becomes false; DomainUnload switches it off so native code stops calling into an
 * unloading domain.
 */
using System;
using System.Runtime.InteropServices;
using AOT;

namespace Wild.Native
{
    public static class Log
    {
        public enum LogLevel : uint
        {
            Info = 0,
            Warn = 1,
            Error = 2
        }

        public delegate void LogCallback( LogLevel level, string msg );

        private static LogCallback logCallback;
        private static bool logEnabled;
        
        [DllImport("ws_native_image", EntryPoint = "WSNativeImage_Initialize", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetLogCallback( LogCallback callback );

        /// <summary>
        /// Warn and any level outside the three named ones go to LogWarning, because default shares
        /// that case.
        /// </summary>
        [MonoPInvokeCallback(typeof(LogCallback))]
        static void LogMsg( LogLevel level, string msg )
        {
            switch (level)
            {
                case LogLevel.Info:
                    UnityEngine.Debug.Log( msg );
                    break;
                case LogLevel.Warn:
                default:
                    UnityEngine.Debug.LogWarning( msg );
                    break;
                case LogLevel.Error:
                    UnityEngine.Debug.LogError( msg );
                    break;
            }
        }

        public static bool Enabled
        {
            get {
                return logEnabled;
            }

            set {
                if (value != logEnabled)
                {
                    try
                    {
                        SetLogCallback( value ? logCallback : null );
                        // Assigned only after the native call returns, so if the library is
                        // missing the flag keeps its old value and the failure goes to
                        // Lib.OnLibraryLoadFailed instead of throwing.
                        logEnabled = value;
                    }
                    catch ( DllNotFoundException e) {
                        Lib.OnDllNotFoundException( e );
                    }
                }
            }
        }

        static Log() {
            // The log callback instance cannot be destroyed or go out of scope
            // in managed code while the delegate is possibly still in use in native side.
            logCallback = new LogCallback( LogMsg );
            logEnabled = false;

            AppDomain.CurrentDomain.DomainUnload += ((s,e ) => {
                Enabled = false;
            });
        }
    }
}
