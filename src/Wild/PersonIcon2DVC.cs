/*
 * UI variant of a person icon that shows the icon texture in a RawImage and pulses a separate
 * target transform with voice level. LocalPosition and LocalScale map straight onto this
 * transform, while the voice pulse only scales targetTransform, so the two never overwrite each
 * other.
 */
namespace Wild
{
    using UnityEngine;
    using UnityEngine.UI;

    class PersonIcon2DVC : PersonIconVCBase
    {
        [SerializeField]
        RawImage rawImage;

        [SerializeField]
        Transform targetTransform;

        float baseScale;

        void Awake()
        {
            baseScale = targetTransform.localScale.x;
        }

        public override Vector3 LocalPosition { get => transform.localPosition; set => transform.localPosition = value; }

        public override float LocalScale { get => transform.localScale.x; set => transform.localScale = new Vector3(value, value, value); }

        public override void SetUserIconTexture(Texture2D tex)
        {
            rawImage.texture = tex;
            userIconTexture = tex;
        }

        public override void SetWalkieLevels(WalkieLevels levels)
        {
            // For example, rms 0 gives scale 1, rms 0.5 gives 1.45 and rms 1 gives 1.5.
            targetTransform.localScale = (1 + 0.5f * ScaleResponse(levels.rms)) * Vector3.one;
        }
    }
}
