/*
 * Combines a disposable float audio stream with a channel count, an Enabled flag and a HasAEC
 * flag.
 */
using System;
using Wild.Voice;


namespace Wild.Audio
{
    internal interface IDeviceAudioStreamFloat : IAudioStream<float>, IAudioStreamBase, IDisposable
    {
        int Channels { get; }
        bool Enabled { get; }
        bool HasAEC { get; }
    }
}
