using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using AOT;

namespace Wild.Audio
{
    public static class Native
    {
        private const string dllName = "ws_native_image";

        /// <summary>
        /// Values must match the result codes returned by the native library.
        /// </summary>
        public enum WSAudioResult : int
        {
            Ok = 0, WSAOK = Ok, // WSAOK: the name 007 calls
            Error = 1,
            NotInitialized = 2,
            InvalidHandle = 3,
            InvalidArgument = 4,
            AlreadyExists = 5,
            DeviceLost = 6,
            NotSupported = 7,
            TooManyStreams = 8,
            BufferOverflow = 9,
            BufferUnderrun = 10,
            NotImplemented = 11,
            AccessDenied = 12
        }

        private enum WSAudioNotification : int
        {
            Nothing = 0,                // invoked because something unrelated to the list below happened
            DevicesChanged = 1 << 0     // there was no device records, but not any more, or some device got removed or an existing one got restored back to "connected".
        }

        public enum WSAudioDeviceType : int
        {
            None = 0,
            Input = 1 << 0,
            Output = 1 << 1,
            All = ( Input | Output )
        }

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern WSAudioResult ws_audio_init();


        /// <summary>
        /// Layout must match the native struct. name and guid are native UTF-16 strings that are
        /// copied, then freed with FreeCoTaskMem.
        /// </summary>
        struct WSAudioDeviceInfo
        {
            public IntPtr name;
            public IntPtr guid;
            public byte type;
        }

        private static string[] microphoneNames;

        public static Dictionary<string, AudioDevice> microphones;

        /// <summary>
        /// Update compares this with devicesVersion. Several notifications between two Updates
        /// cause only one refresh.
        /// </summary>
        private static uint currentDevicesVersion;
        private static uint devicesVersion;

        public static AudioDevice[] inputDevices { private set; get; }
        public static AudioDevice[] outputDevices { private set; get; }

        // notifications execute on a different thread
        // the callbacks will not perform a direct call to the user, but instead store data for later processing.
        public delegate void WSAudioNotificationCallback( uint notification );
        /// <summary>
        /// The static field keeps the delegate alive while native code holds a pointer to it.
        /// </summary>
        private static WSAudioNotificationCallback notificationRef;

        [MonoPInvokeCallback(typeof(System.Action))]
        private static void NotificationCallback( uint notification )
        {
            // only care about updating our list of available dev devices
            if ( (notification & (uint) WSAudioNotification.DevicesChanged ) != 0 )
            {
                devicesVersion++;
            }
        }

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        private static extern WSAudioResult ws_audio_set_notification_callback( WSAudioNotificationCallback callback );

        // this will not update the list of devices if they aren't "idle" but will set
        // a flag in the internal system to force them to be updated later.
        // only call this from a game/application idle callback.
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern WSAudioResult ws_audio_update();

        /// <summary>
        /// Refreshes devices and raises OnDevicesChanged on the calling thread, only when the
        /// version has moved. Always returns Ok.
        /// </summary>
        public static WSAudioResult Update()
        {
            var currentVersion = devicesVersion;

            if ( currentVersion != currentDevicesVersion )
            {
                currentDevicesVersion = currentVersion;

                RefreshDevices();

                OnDevicesChanged?.Invoke();
            }

            return WSAudioResult.Ok;
        }

        public static event System.Action OnDevicesChanged;

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern void ws_audio_shutdown();

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_get_inputs(
            out IntPtr inputDevs,
            out uint   inputCount );

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_get_outputs(
            out IntPtr outputDevs,
            out uint   outputCount );

        /// <summary>
        /// Reads count 32-bit handles spaced 4 bytes apart. For a count of 3, the offsets are 0, 4
        /// and 8.
        /// </summary>
        private static AudioDevice[] MarshalHandles( IntPtr ptr, uint count)
        {
            var devices = new AudioDevice[count];

            for ( int i = 0; i < count; i++ )
            {
                devices[i] = new AudioDevice( (uint) Marshal.ReadInt32( ptr, i * 4 ) );
            }

            return devices;
        }

        private static AudioDevice[] GetInputDevices()
        {
            var result = ws_audio_get_inputs( out IntPtr pDevHandles, out uint devCount );

            // An error or a count of zero yields an empty array.
            if ( result == WSAudioResult.Ok &&
                 devCount > 0 )
            {
                var handles = MarshalHandles( pDevHandles, devCount );

                // Handles are copied into managed objects before the native array is freed.
                Marshal.FreeCoTaskMem( pDevHandles );

                return handles;

            }

            return new AudioDevice[0];
        }

        private static AudioDevice[] GetOutputDevices()
        {
            var result = Native.ws_audio_get_outputs(out IntPtr pDevHandles, out uint devCount);

            if ( result == WSAudioResult.Ok &&
                 devCount > 0 )
            {
                var handles = MarshalHandles( pDevHandles, devCount );

                Marshal.FreeCoTaskMem( pDevHandles );

                return handles;

            }

            return new AudioDevice[0];
        }

        /// <summary>
        /// Replaces the arrays and dictionary instead of changing them, so earlier references keep
        /// their old contents. Duplicate names keep the last device in microphones but appear twice
        /// in microphoneNames.
        /// </summary>
        private static void RefreshDevices()
        {
            outputDevices = GetOutputDevices();
            inputDevices = GetInputDevices();

            microphoneNames = new string[inputDevices.Length];
            microphones = new Dictionary<string, AudioDevice>();

            int i = 0;
            foreach ( var dev in inputDevices )
            {
                string name = dev.name;

                microphoneNames[i++] = name;
                microphones[name] = dev;
            }
        }


        /// <summary>
        /// Initializes the library, registers the notification callback and loads devices once,
        /// before any member is used.
        /// </summary>
        static Native()
        {
            ws_audio_init();

            // register for callback when devices changes
            notificationRef = new WSAudioNotificationCallback( NotificationCallback );
            ws_audio_set_notification_callback( notificationRef );

            // gets inputs and outputs for the first time
            RefreshDevices();
        }

        // just to ensure that the native calls is loaded on the main thread during initialization
        public static void Init()
        {
        }

        public static void Shutdown()
        {
            ws_audio_shutdown();
        }

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        private static extern WSAudioResult ws_audio_device_get_info( uint handle, out WSAudioDeviceInfo info );

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_device_open_stream(
            uint  devHandle,
            out uint streamHandle );

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_set_output_device_handle( uint devHandle );

        /// <summary>
        /// Name and guid are fetched together on first read. result keeps the last native result.
        /// After a failed fetch, each read retries and returns null.
        /// </summary>
        public class AudioDevice
        {
            private uint handle;
            public WSAudioResult result;

            private string _name;
            private string _guid;

            public AudioDevice( uint handle )
            {
                this.handle = handle;
                result = WSAudioResult.Ok;
                _name = null;
            }

            private WSAudioResult GetInfo()
            {
                var result = ws_audio_device_get_info( handle, out WSAudioDeviceInfo info );

                if (result == WSAudioResult.Ok )
                {
                    _name = Marshal.PtrToStringUni( info.name );
                    _guid = Marshal.PtrToStringUni( info.guid );

                    Marshal.FreeCoTaskMem( info.name );
                    Marshal.FreeCoTaskMem( info.guid );
                }

                return result;
            }

            public string name
            {
                get
                {
                    if ( _name == null )
                    {
                        result = GetInfo();
                    }

                    return _name;
                }
            }


            public string guid
            {
                get
                {
                    if ( _guid == null )
                    {
                        result = GetInfo();
                    }

                    return _guid;
                }
            }

            /// <summary>
            /// Returns null on failure, with the code left in result.
            /// </summary>
            public AudioStream Open()
            {
                result = ws_audio_device_open_stream(this.handle, out var streamHandle);

                if ( result == WSAudioResult.Ok )
                {
                    return new AudioStream(streamHandle);
                }

                return null;
            }

            public void SetOutputHint()
            {
                ws_audio_set_output_device_handle(this.handle);
            }
        }

        public static class Microphone
        {
            public static string[] devices
            {
                get
                {
                    // Returns the shared array itself, so a change made by one caller is seen by
                    // all.
                    return microphoneNames;
                }
            }
        }

        public struct WSAudioFormat
        {
            public uint sampleRate;
            public uint channelCount;
        }

        public struct WSAudioBuffer
        {
            public IntPtr ptr;
            public int size;
        }

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_stream_close( uint streamHandle );

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_get_default_format(
            uint  streamHandle,
            out WSAudioFormat format );

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_stream_init(
            uint     streamHandle,
            ref WSAudioFormat format,
            uint     bufferCount,
            System.Action callback );

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_stream_initv2(
            uint streamHandle,
            ref WSAudioFormat format,
            uint bufferCount,
            ref uint enableAEC,
            WSAudioNotificationCallback callback ); // generic delegates can't be marshalled

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_stream_enqueue_buffer(
            uint          streamHandle,
            ref WSAudioBuffer buffer );

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_stream_start( uint streamHandle );

        [DllImport( dllName, CallingConvention = CallingConvention.Cdecl )]
        public static extern WSAudioResult ws_audio_stream_stop( uint streamHandle );

        /// <summary>
        /// callbackRef keeps the delegate given to native code alive until Close.
        /// </summary>
        public class AudioStream
        {
            private uint handle;
            private object callbackRef;
            public WSAudioResult result;

            public AudioStream( uint handle)
            {
                this.handle = handle;
                result = WSAudioResult.Ok;
            }

            public bool AECEnabled { private set; get; }

            /// <summary>
            /// The callback reference is dropped only after the native close, so the delegate
            /// outlives the stream.
            /// </summary>
            public WSAudioResult Close()
            {
                result             = ws_audio_stream_close( this.handle );
                callbackRef        = null;
                this.AECEnabled    = false;

                return result;
            }

            public WSAudioFormat GetDefaultFormat()
            {
                WSAudioFormat format = new WSAudioFormat();

                result = ws_audio_get_default_format(this.handle, out format);
                return format;
            }

            // called on audio initialization thread (may live on the main thread, but it's not guaranteed)
            public WSAudioResult Init(
                WSAudioFormat fmt,
                uint bufferCount,
                System.Action callback,
                bool requestAEC )
            {
                var uenableAEC = (uint) (requestAEC ? 1 : 0);
                // Wraps the Action in a delegate type that can be marshalled. The native argument
                // is ignored.
                WSAudioNotificationCallback nativeCallback = (handle) => {
                    callback();
                    return;
                };

                // Only on success does the wrapper handed to native code replace this reference.
                this.callbackRef = callback;

                result = ws_audio_stream_initv2(this.handle, ref fmt, bufferCount, ref uenableAEC, nativeCallback);

                if ( result == WSAudioResult.Ok )
                {
                    this.callbackRef = nativeCallback;
                    // Native code may clear the flag passed by ref, so this reflects what it
                    // actually enabled.
                    this.AECEnabled  = uenableAEC != 0;
                }

                return result;
            }

            // can be called at any time after Init has been called
            public WSAudioResult EnqueueBuffer( WSAudioBuffer buffer )
            {
                result = ws_audio_stream_enqueue_buffer(this.handle, ref buffer);
                return result;
            }

            // "kick-starts" the linear process of receiving or emitting audio data continously.
            // before Start() all buffers filled in must be filled at least with their first block of data.
            // after Start() is called, buffers are submited/fetched fast (synchronously) and automatically.
            // Callbacks are invoked to notify that buffers are emptied, or filled with new data and ready to enqueue again.
            // the arrangement and handling of these buffers are totally up to the user, usual management consists
            // of dequeueing and re-enqueueing them, so that a "ring-buffer" is done instead of allocating gratuitous buffers.
            // the simplest way of understanding this is to know that you can just for the most part, enqueue/dequeue buffers
            // where you need and that will just work.
            public WSAudioResult Start()
            {
                result = ws_audio_stream_start( this.handle );
                return result;
            }

            public WSAudioResult Stop()
            {
                result = ws_audio_stream_stop(this.handle);
                return result;
            }
        }
    }
}
