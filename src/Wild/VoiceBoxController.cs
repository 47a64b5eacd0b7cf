using System.Linq;
using Port;
using Port.Msg;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Simple controller for the voice box state.
    /// </summary>
    public class VoiceBoxController : ControllerComponent
    {
        /// <summary>
        /// Commands used from keyboard to make input cleaning easier.
        /// </summary>
        private static string[] ClearFlags = new string[] { "clear", "delete" };

        private readonly VoiceBoxSerializer data = new VoiceBoxSerializer();

        [HideInInspector]
        public bool canUpdate = true;

        /// <summary>
        /// Information to pass to walkie view.
        /// </summary>
        public VoiceBoxSerializer voiceData { get { return data; } }

        private void Awake()
        {
            // Starts closed, not listening, with empty text.
            data.open = false;
            data.listening = false;
            data.text = "";
        }

        /// <summary>
        /// Turns dictation (and associated ui) on
        /// </summary>
        public void StartListening()
        {
            // Ignored while updates are blocked or while already listening. The UI is opened
            // first, so listening never starts with the box closed.
            if (!canUpdate || data.listening) return;

            Show();
            data.listening = true;
            Debug.Log("Listening");
        }

        /// <summary>
        /// Turns dictation off
        /// </summary>
        public void StopListening()
        {
            if (!data.listening) return;

            data.listening = false;

            Debug.Log("Stop listening");
        }

        /// <summary>
        /// Hides ui, stops dictation.
        /// </summary>
        public void Hide()
        {
            if (data.open)
            {
                // Listening is stopped before closing, so a closed box never stays in the
                // listening state.
                StopListening();
                data.open = false;
            }
        }

        /// <summary>
        /// Shows ui
        /// </summary>
        public void Show()
        {
            // Repeated calls leave the box open with no further effect.
            if (data.open) return;
            data.open = true;
        }

        /// <summary>
        /// Hides the voice box when a triggerable touches it.
        /// </summary>
        /// <param name="collision"></param>
        private void OnTriggerEnter(Collider collision)
        {
            // canUpdate gates hiding by touch only. Direct calls to Hide or StopListening ignore
            // it.
            if (!canUpdate) return;

            // Any collider carrying a Triggerable component closes the box.
            if (collision.GetComponent<Triggerable>() != null)
            {
                Hide();
            }
        }
    }
}
