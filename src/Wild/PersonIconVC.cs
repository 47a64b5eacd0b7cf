/*
 * Person icon drawn on a 3D quad whose transform combines an external position and scale set by
 * callers with an internal voice-driven scale and offset. Final local scale is external times
 * internal scale, and final local position is the external position plus the internal offset times
 * the internal scale. Each Update method changes one part and recomputes from the stored others,
 * so the order of calls does not matter. Awake seeds the external values from the authored
 * transform. Changing the texture creates a per-instance material on first use, which OnDestroy
 * destroys.
 */
namespace Wild
{
    using UnityEngine;

    class PersonIconVC : PersonIconVCBase
    {
        private Material instanceMaterial;

        [SerializeField]
        public Renderer quadRenderer;

        float internalLocalScale = 1;
        float externalLocalScale = 1;
        Vector3 internalLocalPos;
        Vector3 externalLocalPos;

        void Awake()
        {
            // The initial icon texture is read from the shared material, so no instance material
            // is created until the texture changes.
            userIconTexture = quadRenderer.sharedMaterial.mainTexture as Texture2D;
            externalLocalPos = transform.localPosition;
            externalLocalScale = transform.localScale.x;
        }

        void OnDestroy()
        {
            if (instanceMaterial)
            {
                // The instance material belongs to this icon and must be destroyed explicitly.
                Destroy(instanceMaterial);
                instanceMaterial = null;
            }
        }

        public override void SetWalkieLevels(WalkieLevels levels)
            => UpdateInternalLocalScale(1 + 0.5f * ScaleResponse(levels.rms));

        public override void SetUserIconTexture(Texture2D tex)
        {
            if (!instanceMaterial)
            {
                // Reading renderer.material clones the shared material for this renderer; doing it
                // lazily lets icons that keep the default texture share one material.
                instanceMaterial = quadRenderer.material;
            }
            instanceMaterial.mainTexture = tex;
            userIconTexture = tex;
        }

        void UpdateInternalLocalPos(Vector3 pos)
        {
            internalLocalPos = pos;
            transform.localPosition = externalLocalPos + internalLocalScale * pos;
        }
        void UpdateInternalLocalScale(float scale)
        {
            internalLocalScale = scale;
            float actualScale = externalLocalScale * scale;
            // For example, external position (0,1,0), internal offset (0,0.1,0) and scale 1.45
            // give local position (0,1.145,0).
            transform.localPosition = externalLocalPos + scale * internalLocalPos;
            transform.localScale = new Vector3(actualScale, actualScale, actualScale);
        }

        void UpdateExternalLocalPos(Vector3 pos)
        {
            externalLocalPos = pos;
            transform.localPosition = pos + internalLocalPos * internalLocalScale;
        }

        void UpdateExternalLocalScale(float scale)
        {
            externalLocalScale = scale;
            // For example, external scale 2 with a voice scale of 1.45 gives 2.9 on every axis.
            float actualScale = scale * internalLocalScale;
            transform.localScale = new Vector3(actualScale, actualScale, actualScale);
        }

        /// <summary>
        /// The getters return only the external values, so callers never see the voice pulse.
        /// </summary>
        public override Vector3 LocalPosition { get => externalLocalPos; set => UpdateExternalLocalPos(value); }
        public override float LocalScale { get => externalLocalScale; set => UpdateExternalLocalScale(value); }
    }
}
