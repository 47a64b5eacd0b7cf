/*
 * Declares voice transport and processing contracts. They include byte-sized event parameter and
 * subcode enums, frame durations, and generic audio streams with a pull path (GetData) and a push
 * path (OnDataAvailable). A frontend handles logging and sending voice info and frames, and a
 * receiver takes frames by player and voice id. Level-meter, processor and detector interfaces
 * complete the set.
 */
using System;


namespace Wild.Voice
{
    /// <summary>
    /// The byte base keeps each code within one byte; the values skip from 5 to 11.
    /// </summary>
    internal enum EventParam : byte
    {
        VoiceId = 1,
        SamplingRate = 2,
        Channels = 3,
        FrameDurationUs = 4,
        Bitrate = 5,
        EventNumber = 11,
    }


    /// <summary>
    /// The values are not contiguous: 1 to 3, then 10.
    /// </summary>
    internal enum EventSubcode : byte
    {
        VoiceInfo = 1,
        VoiceRemove = 2,
        Frame = 3,
        DebugEchoRemoveMyVoices = 10,
    }


    /// <summary>
    /// Each value is the duration in microseconds, e.g. Frame2dot5ms is 2500 and Frame20ms is
    /// 20000.
    /// </summary>
    public enum FrameDuration
    {
        Frame2dot5ms = 2500,
        Frame5ms = 5000,
        Frame10ms = 10000,
        Frame20ms = 20000,
        Frame40ms = 40000,
        Frame60ms = 60000,
    }


    public interface IAudioStreamBase : IDisposable
    {
        int SamplingRate { get; }
        bool NeedsService { get; }
    }


    /// <summary>
    /// Offers data both by pull, where GetData fills a caller buffer and returns bool, and by push
    /// through OnDataAvailable.
    /// </summary>
    public interface IAudioStream<T> : IAudioStreamBase
    {
        bool GetData( T[] buffer );
        event Action<T[]> OnDataAvailable;
    }


    public interface IVoiceFrontend
    {
        void LogError( string fmt, params object[] args );
        void LogWarning( string fmt, params object[] args );
        void LogInfo( string fmt, params object[] args );
        void LogDebug( string fmt, params object[] args );
        void SendVoicesInfo( VoiceInfo info );
        /// <summary>
        /// Marked [Obsolete] without the error flag, so calls still compile but give a warning;
        /// SendFrameThreaded takes the same object argument.
        /// </summary>
        [Obsolete]
        void SendFrame( object content );
        void SendFrameThreaded( object content );
        void OnLocalFrameThreaded( object buffer );
        bool SupportsArraySegmentSerialization { get; }
        object DeserializePacket( byte[] packet );
    }


    public interface IVoiceReceiver
    {
        /// <summary>
        /// voiceId is a byte, and missing is passed with every frame of floats.
        /// </summary>
        void ReceiveFrame( string playerId, byte voiceId, float[] frame, bool missing );
    }


    public interface LevelMeter
    {
        float CurrentAvgAmp { get; }
        float CurrentPeakAmp { get; }
        float AccumAvgPeakAmp { get; }
        void ResetAccumAvgPeakAmp();
    }


    internal interface Processor<T>
    {
        void process( T[] buf );
    }


    /// <summary>
    /// Threshold, ActivityDelayMs and On are settable, while Detected is read-only.
    /// </summary>
    public interface VoiceDetector
    {
        bool On { get; set; }
        float Threshold { get; set; }
        bool Detected { get; }
        int ActivityDelayMs { get; set; }
    }
}
