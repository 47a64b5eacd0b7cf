/*
 * Base for person icons that stores the current icon texture and declares the hooks for texture,
 * voice level, position and scale. The UserIconTexture setter goes through the subclass's
 * SetUserIconTexture, and ScaleResponse gives subclasses a shared curve for turning voice level
 * into a pulse size.
 */
namespace Wild
{
    using UnityEngine;

    abstract class PersonIconVCBase : MonoBehaviour
    {
        protected Texture2D userIconTexture;

        public abstract void SetUserIconTexture(Texture2D tex);
        public abstract void SetWalkieLevels(WalkieLevels levels);

        public Texture2D UserIconTexture
        {
            get => userIconTexture;
            set => SetUserIconTexture(value);
        }

        public abstract Vector3 LocalPosition
        {
            get;
            set;
        }

        public abstract float LocalScale
        {
            get;
            set;
        }

        /// <summary>
        /// Equals 0.9x / (0.1 + 0.8x): 0 maps to 0, 0.1 to 0.5, 0.5 to 0.9 and 1 to 1, so it rises
        /// fast for quiet levels and levels off near 1.
        /// </summary>
        protected static float ScaleResponse(float x)
        {
            const float m = 0.9f;
            const float eps = 1 - m;

            float mx = m * x;
            return mx / (eps - x + 2 * mx);
        }

        protected const float VOICE_SCALE = 0.5f;
    }
}
