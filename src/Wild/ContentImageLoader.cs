/*
 * Starts texture loads through the shared file registry and keeps each listener handle keyed by
 * asset id, so all pending listeners can be removed together; this also happens when the component
 * is destroyed.
 */
namespace Wild
{
    using System.Collections.Generic;
    using UnityEngine;
    using Port;
    using Wild.Assets;
    
    public class ContentImageLoader : VCComponent {
        public override void Init(PersonVC person)
        {
            this.person = person;
        }

        protected virtual void OnDestroy()
        {
            CancelAllLoads();
        }

        public void CancelAllLoads()
        {
            foreach (var l in loading) {
                Wildspace.fileRegistry.RemoveTextureListener(l.Value);
            }
            loading.Clear();
        }

        /// <summary>
        /// Finds the content's reference with the given tag and loads its wref asset. Returns that
        /// asset id, or null when the content is missing or the reference has no asset id.
        /// </summary>
        public string LoadImage(TextureStatus.Callback onFinished, Content content, TextureParams p, string tag = "")
        {
            if (content != null)
            {
                var r = content.FindRefByTag(tag);
                if (r != null && !string.IsNullOrEmpty(r.wref))
                {
                    var assetid = r.wref;
                    LoadImageFromAsset(onFinished, assetid, p);
                    return assetid;
                }
            }
            else
            {
                Debug.LogWarning("No Content provided for image loader");
            }

            return null;
        }
        
        public void LoadImageFromAsset(TextureStatus.Callback onFinished, string assetid, TextureParams p)
        {
            if (string.IsNullOrEmpty(assetid)) {
                return;
            }

            var l = Wildspace.fileRegistry.AddTextureListener(assetid, onFinished, p);
            // An invalid listener is not stored, so there is nothing to remove for it later.
            if (l != TextureStatus.InvalidListener) {
                // Keyed by asset id, so loading the same asset again replaces the stored handle,
                // and CancelAllLoads then removes only the newer one.
                loading[assetid] = l;
            }
        }

        private readonly Dictionary<string, TextureStatus.ListenerHandle> loading = new Dictionary<string, TextureStatus.ListenerHandle>();
    }
}
