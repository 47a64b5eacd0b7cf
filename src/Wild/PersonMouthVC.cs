/*
 * Turns a person's walkie audio levels into a speech parameter for the avatar. While enabled after
 * Init, it listens on a per-person message name "ws_WalkieLevel_" plus the id; each level sets an
 * amplitude of absAvg times 100 and pushes it at once. If no new level arrives for 0.5 seconds,
 * Update fades the last received amplitude linearly to zero over the next second. The listening
 * flag keeps the subscription single across enable, disable and Init.
 */
namespace Wild
{
    using UnityEngine;

    using Port;

    public class PersonMouthVC : VCComponent
    {
        const float maxAmplitude = 2f;
        #region PROPERTIES
        public float voiceMax = 25;
        float timeUntilFade = 0.5f;
        #endregion

        #region PRIVATE_VARS

        private bool listening = false;
        private float lastRecievedAmplitude = 0f;
        private float lastAmplitude = 0f;
        private float lastUpdateTime = 0;

        #endregion

        #region INIT
		
		public override void Init(PersonVC person) 
        {
            base.Init (person);
            // OnEnable can run before Init while person is null, so Init calls it again to
            // subscribe.
            OnEnable();
		}

        #endregion

        #region MESSAGES

        public void OnEnable()
        {
            if(person != null && !listening)
            {
                port.msg.Add<WalkieLevels>("ws_WalkieLevel_"+ person.id, OnWalkieLevel);
                listening = true;
            }
        }

        void OnDisable()
        {
            if(listening)
            {
                port.msg.Remove<WalkieLevels>("ws_WalkieLevel_" + person.id, OnWalkieLevel);
                listening = false;
            }
        }

        void Update()
        {
            if (lastAmplitude > 0)
            {
                float timeElapsed = Time.time - lastUpdateTime;
                if (timeElapsed > timeUntilFade)
                {
                    // For example, 1 second after the last level t is 0.5, giving half the
                    // amplitude; Lerp clamps t, so after 1.5 seconds it reaches 0 and Update stops
                    // pushing.
                    UpdateVisualization(Mathf.Lerp(lastRecievedAmplitude, 0f, (timeElapsed - timeUntilFade) / 1f));
                }
            }
        }

        void OnWalkieLevel(WalkieLevels levels)
        {
            lastUpdateTime = Time.time;
            lastRecievedAmplitude = levels.absAvg * 100f;
            UpdateVisualization(lastRecievedAmplitude);
        }

        void UpdateVisualization(float amplitude)
        {
            lastAmplitude = amplitude;
            float clampedAmplitude = Mathf.Min(amplitude, maxAmplitude) / maxAmplitude;
            // For example, amplitude 1 gives 0.5 times 25, so 12.5; 2 or more gives 25; near-zero
            // amplitude gives 1, under the avatar's voice-bar threshold of 3.
            float speechParam = clampedAmplitude > 0.01f ? clampedAmplitude * voiceMax : 1;
            person.avatar.SetSpeechParam(speechParam);
        }

        #endregion
    }
}
