/*
 * Declares the viewpoint model. IViewpointData holds an id, a pose, a scale, a field of view and a
 * thumbnail id, and keeps registered IViewpointParticipant objects with added and removed events.
 * IViewpoint adds a removal event and a validity flag. IViewpointManager registers IViewpointData,
 * looks up IViewpoint by id and returns a default IViewpointGroup, which lists viewpoints, moves
 * them and finds the next or previous one by id. Walkie player, level and audio-device receiver
 * types cover audio.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Wild
{
    public interface IViewpointData
    {
        string Id { get; }
        Vector3 Position { get; }
        Quaternion Rotation { get; }
        float Scale { get; }
        float FOV { get; }
        string ThumbnailAssetId { get; }
        void RegisterParticipant( IViewpointParticipant participant );
        void UnregisterParticipant( IViewpointParticipant participant );
        /// <summary>
        /// Typed as IReadOnlyCollection, so callers change membership through RegisterParticipant
        /// and UnregisterParticipant rather than through the collection.
        /// </summary>
        IReadOnlyCollection<IViewpointParticipant> Participants { get; }
        event Action<IViewpointParticipant> OnParticipantAdded;
        event Action<IViewpointParticipant> OnParticipantRemoved;
        event Action OnUpdated;
        bool PresenterPreviewEnabled { get; set; }
    }


    /// <summary>
    /// Extends the data interface, so every IViewpoint also carries the pose, the participants and
    /// their events.
    /// </summary>
    public interface IViewpoint : IViewpointData
    {
        event Action OnRemoved;
        bool IsValid { get; }
    }


    public interface IViewpointGroup
    {
        IReadOnlyList<IViewpoint> Viewpoints { get; }
        bool TryGetViewpoint( string id, out IViewpoint viewpoint );
        /// <summary>
        /// Both lookups take the current id and a required wrap flag, and report through a bool and
        /// an out viewpoint.
        /// </summary>
        bool TryGetNextViewpoint( string id, bool wrap, out IViewpoint viewpoint );
        bool TryGetPrevViewpoint( string id, bool wrap, out IViewpoint viewpoint );
        void MoveViewpointUp( string id );
        void MoveViewpointDown( string id );
        event Action OnViewpointsUpdated;
    }


    public interface IViewpointManager
    {
        /// <summary>
        /// create is optional and defaults to false.
        /// </summary>
        IViewpointGroup GetDefaultViewpointGroup( bool create = false );
        bool TryGetViewpoint( string id, out IViewpoint viewpoint );
        /// <summary>
        /// Registration takes IViewpointData, while lookups return the derived IViewpoint.
        /// </summary>
        void RegisterViewpoint( IViewpointData viewpoint );
        void UnregisterViewpoint( IViewpointData viewpoint );
        event Action OnUpdated;
        event Action<string> OnViewpointRegistered;
        event Action<string> OnViewpointUnregistered;
        void SignalUpdate();
    }


    public interface IViewpointParticipant
    {
        string Id { get; }
        Texture2D UserIcon { get; }
        event Action<Texture2D> OnUserIconChanged;
        event Action<WalkieLevels> OnVoiceLevels;
        bool IsSelf { get; }
        /// <summary>
        /// Set-only, so this interface gives no way to read the current spatialization state.
        /// </summary>
        bool AudioSpatialization { set; }
        void Eject();
    }


    /// <summary>
    /// Three float measures of one voice signal, delivered through OnVoiceLevels.
    /// </summary>
    public struct WalkieLevels
    {
        public float absAvg;
        public float rms;
        public float peak;
    }


    public interface IWalkieStreamPlayer
    {
        AudioSource AudioSource { get; }
        bool IsPlaying { get; }
        bool IsStarted { get; }
        float BufferHealth { get; }
        float SmoothedBufferHealth { get; }
        void OnAudioFrame( float[] data );
        void Stop();
        /// <summary>
        /// Takes a sample rate, a channel count, samples per frame and a play buffer length in
        /// milliseconds.
        /// </summary>
        void Start( int sampleRate, int channels, int frameSamples, int playBufferMs );
        void Update();
        bool DebugInfo { get; set; }
        float Gain { get; set; }
    }


    public interface IAudioManagerReciever
    {
        void DisplayDevices( List<AudioDeviceInfo> inputDevices, List<AudioDeviceInfo> outputDevices );
        void ShowInputLevels( float delta );
        void ToggleView( bool show );
        void FocusInput( int i );
        void FocusOutput( int i );
        /// <summary>
        /// The two selection handlers are set-only Action&lt;int&gt; properties, not events, so
        /// assigning one replaces the previous handler instead of adding to it.
        /// </summary>
        Action<int> OnInputSelected { set; }
        Action<int> OnOutputSelected { set; }
    }
}
