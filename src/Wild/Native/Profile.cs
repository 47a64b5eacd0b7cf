/*
 * Hands the native library four function pointers through which it reports thread and event begin
 * and end. Each delegate sits in a static field so it stays alive while native code holds its
 * pointer; InitProfiling converts them with GetFunctionPointerForDelegate and sends them in one
 * struct, and ShutdownProfiling sends a struct of zero pointers. Of the four callbacks, only
 * ThreadEnd has a body, which ends Unity profiler thread profiling.
 */
using System.Runtime.InteropServices;
using UnityEngine.Profiling;
using System;
using AOT;

namespace Wild.Native
{
    public static class Profile
    {
        // event & thread begin/end

        private delegate void WSNativeProfThreadBegin( string name );
        private delegate void WSNativeProfThreadEnd();
        private delegate void WSNativeProfEventBegin( string name );
        private delegate void WSNativeProfEventEnd();

        private static WSNativeProfThreadBegin threadBegin = ThreadBegin;
        private static WSNativeProfThreadEnd threadEnd = ThreadEnd;
        private static WSNativeProfEventBegin eventBegin = EventBegin;
        private static WSNativeProfEventEnd eventEnd = EventEnd;

        // the hooks need to be 1:1 with the ones in the native library

        [StructLayout( LayoutKind.Sequential )] 
        private struct WSNativeProfHooks {
            // marking the beginning or end of a thread
            public IntPtr threadBegin;
            public IntPtr threadEnd;

            // marking the beginning or end of a pair of operations,
            // and what name it is.
            public IntPtr eventBegin;
            public IntPtr eventEnd;
        }

        /// <summary>
        /// Takes the hooks by ref, so native code reads the four pointers in declared field order;
        /// reordering the struct fields changes which callback each native hook calls.
        /// </summary>
        [DllImport("ws_native_image", EntryPoint = "WSNativeSetProfHooks", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetProfHooks(ref WSNativeProfHooks hooks);

        [MonoPInvokeCallback(typeof(WSNativeProfThreadBegin))]
        static void ThreadBegin( string name ) 
        {
        }

        [MonoPInvokeCallback(typeof(WSNativeProfThreadEnd))]
        static void ThreadEnd()
        {
            Profiler.EndThreadProfiling();
        }

        [MonoPInvokeCallback(typeof(WSNativeProfEventBegin))]
        static void EventBegin( string name )
        {
        }

        [MonoPInvokeCallback(typeof(WSNativeProfEventEnd))]
        static void EventEnd()
        {
        }

        private static void InitProfiling()
        {
            WSNativeProfHooks hooks = new WSNativeProfHooks(){
                threadBegin = Marshal.GetFunctionPointerForDelegate<WSNativeProfThreadBegin>( threadBegin ),
                threadEnd   = Marshal.GetFunctionPointerForDelegate<WSNativeProfThreadEnd>( threadEnd ),
                eventBegin  = Marshal.GetFunctionPointerForDelegate<WSNativeProfEventBegin>( eventBegin ),
                eventEnd    = Marshal.GetFunctionPointerForDelegate<WSNativeProfEventEnd>( eventEnd )
            };

            // A missing library is reported through Lib.OnLibraryLoadFailed instead of
            // propagating, so Init does not throw for it.
            try {
                SetProfHooks( ref hooks );
            }
            catch ( DllNotFoundException e ) {
                Lib.OnDllNotFoundException( e );
            }
        }

        private static void ShutdownProfiling()
        {
            // A default struct has every pointer set to IntPtr.Zero, and that is what native code
            // receives in place of the callbacks.
            var hooks = new WSNativeProfHooks();

            SetProfHooks( ref hooks );
        }

        public static void Init()
        {
            InitProfiling();
        }

        public static void Shutdown()
        {
            ShutdownProfiling();
        }
    }
}
