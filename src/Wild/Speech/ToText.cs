/*
 * Starts and stops speech-to-text on the Port audio service given to the constructor. SpeechLog
 * calls are removed at compile time unless WILD_SPEECH_LOG is defined.
 */
using Port;
using System.Diagnostics;
using Wild.Voice;
using UnityEngine;

using Debug = UnityEngine.Debug;

namespace Wild.Speech
{
    public class ToText
    {
        private readonly Port.Api port;

        public ToText(Api port)
        {
            this.port = port;
        }

        public void Start()
        {
            port.audio.StartSpeechToText();
        }

        public void Stop()
        {
            port.audio.EndSpeechToText();
        }

        [Conditional("WILD_SPEECH_LOG")]
        internal static void SpeechLog(object message)
        {
            Debug.Log(message);
        }
    }
}
