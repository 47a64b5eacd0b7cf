using System;
using UnityEngine;
using UnityEngine.Events;

namespace Wild
{
    /// <summary>
    /// Keeps a render texture the size of this UI rect (the screen's size outside a canvas) for a preview camera
    /// to draw into, and tells the listeners each time it is made anew with the texture and its aspect.
    /// </summary>
    public class RenderTextureUI : MonoBehaviour
    {
        [Serializable]
        public class RenderTextureEvent : UnityEvent<RenderTexture, float> { }

        public RenderTextureEvent onRenderTextureUpdated = new RenderTextureEvent();
        [SerializeField] int depthBits = 24;

        public RenderTexture renderTexture { get; private set; }

        void Update()
        {
            var rectTransform = transform as RectTransform;
            Vector2 size = rectTransform ? rectTransform.rect.size : new Vector2(Screen.width, Screen.height);
            // Rounded and clamped to at least 1, so a collapsed rect still yields a valid texture
            // and a finite aspect. For example, 1920.4×1080 gives 1920×1080 and 1.78.
            int width = Mathf.Max(1, Mathf.RoundToInt(size.x));
            int height = Mathf.Max(1, Mathf.RoundToInt(size.y));
            // A new texture is made only when the pixel size changes, not every frame.
            if (renderTexture && renderTexture.width == width && renderTexture.height == height) return;

            ReleaseTexture();
            renderTexture = new RenderTexture(width, height, depthBits);
            renderTexture.Create();
            // Listeners get the new texture after the old one is already destroyed, so they must
            // drop earlier references.
            onRenderTextureUpdated.Invoke(renderTexture, (float)width / height);
        }

        void OnDestroy()
        {
            ReleaseTexture();
        }

        void ReleaseTexture()
        {
            if (!renderTexture) return;
            // Release frees the GPU memory; Destroy removes the asset object itself.
            renderTexture.Release();
            Destroy(renderTexture);
            renderTexture = null;
        }
    }
}
