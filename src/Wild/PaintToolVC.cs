/*
 * Keeps a tool head's brush tip showing either a material loaded asynchronously from a content
 * reference or a plain color, depending on the serialized data passed to UpdateData. A material id
 * starts a registry listener whose callback carries a request number. OnGameObjectStatus applies
 * the result only while that number is still the latest, then promotes the pending listener handle
 * to current. An empty id drops both listeners and applies the data's color at once. The other
 * members rely on originalMaterial, which Awake captures.
 */
using Port;
using UnityEngine;
using Status = Wild.Assets.Status;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;
using Wild.Assets;

namespace Wild
{
    public class PaintToolVC : ToolHeadVC
    {
        [Tooltip("Apply only the main texture of the sampled material to the brush tip.")]
        public bool textureOnly;

        [Header("References")]

        public Renderer brushModel;

        private Material originalMaterial;

        private PaintToolSerializer data = new PaintToolSerializer();

        // A brute force fix to deal with async loading across several different cursors
        // sharing the same VC, sadly.
        // Used only to eject the eye dropper property if we already have a color in data.
        private string setMaterialId = "";

        // Used to abort listeners for outdated requests
        private uint pendingRequestIndex = 0;
        // Used to validate listener results for responses received out of order.
        private uint currentRequestIndex = 0;
        // Used only to abort the listener if we respond quicker than the listener resolves
        private GameObjectStatus.ListenerHandle pendingListener;
        // Used only to abort the listener if we need to get another one via OnChanged 
        private GameObjectStatus.ListenerHandle currentListener;

        protected override void Awake()
        {
            base.Awake();
            // Renderer.material returns a per-renderer copy, so this instance can be retinted
            // without touching the shared asset, which is why OnDestroy destroys it.
            originalMaterial = brushModel.material;
        }

        public override void Attach(DeviceVC device)
        {
            base.Attach(device);

            // Ensure that emission is disabled.
            originalMaterial.DisableKeyword("_EMISSION");
        }

        /// <summary>
        /// In textureOnly mode the texture is copied onto the private instance with a white tint so
        /// it shows unmodified; otherwise the brush shares the sampled material itself.
        /// </summary>
        private void SetMaterial(Material mat)
        {
            if (textureOnly)
            {
                brushModel.sharedMaterial = originalMaterial;
                originalMaterial.mainTexture = mat.mainTexture;
                originalMaterial.color = Color.white;
            }
            else
            {
                brushModel.sharedMaterial = mat;
            }
        }

        /// <summary>
        /// Reassigning the private instance also replaces any shared material that SetMaterial put
        /// on the brush.
        /// </summary>
        private void SetColor(Color col)
        {
            originalMaterial.color = col;
            brushModel.material = originalMaterial;
        }

        protected override void OnDestroy()
        {
            ReleaseResources();
            Destroy(originalMaterial);
            base.OnDestroy();
        }

        /// <summary>
        /// Unregisters both handles so no late load callback reaches a destroyed or reset tool.
        /// </summary>
        private void ReleaseResources()
        {
            if (pendingListener)
            {
                Wildspace.fileRegistry.RemoveGameObjectListener(pendingListener);
                pendingListener.Invalidate();
            }

            if (currentListener)
            {
                Wildspace.fileRegistry.RemoveGameObjectListener(currentListener);
                currentListener.Invalidate();
            }
        }

        private void OnGameObjectStatus(uint requestIndex, GameObjectStatus status)
        {
            if (!status.finished)
            {
                return;
            }

            // A newer UpdateData has moved pendingRequestIndex on: if requests 1 and 2 were
            // issued, a late finish for 1 sees pending 2 and is dropped.
            if (requestIndex != pendingRequestIndex)
            {
                return;
            }

            currentRequestIndex = requestIndex;

            // Only the old current handle is removed; the pending one becomes current so it can
            // still be released later.
            if (currentListener)
            {
                Wildspace.fileRegistry.RemoveGameObjectListener(currentListener);
            }

            currentListener = pendingListener;
            pendingListener.Invalidate();

            switch (status.state)
            {
                case Status.State.Ok:
                    // Only the first material of the loaded object is used; a missing registry or
                    // material falls back to white.
                    var mat = status.mockRegistry?.GetMaterial(0, false);
                    if (mat)
                    {
                        SetMaterial(mat);
                    }
                    else
                    {
                        Debug.LogError("Couldn't get material from loaded object");
                        SetColor(Color.white);
                    }
                    break;
                default:
                    SetColor(Color.white);
                    break;
            }
        }

        public override void UpdateData(ISerializer newData)
        {
            // The incremented index is committed only when a new load starts or a color is
            // applied, so resending the same material id leaves the counters unchanged.
            var requestIndex = pendingRequestIndex + 1;

            data = newData as PaintToolSerializer;

            if (!string.IsNullOrEmpty(data.materialId))
            {
                if (setMaterialId != data.materialId)
                {
                    setMaterialId = data.materialId;
                    pendingRequestIndex = requestIndex;
                    // If the content or its GLTFX ref is missing, no listener is added and the
                    // brush keeps its look, but pendingRequestIndex has already advanced, so older
                    // callbacks are dropped.
                    var contentRef = port.FindContent(setMaterialId)?.FindRef("GLTFX");
                    if (contentRef != null)
                    {
                        var newListener = Wildspace.fileRegistry.AddGameObjectListener(contentRef, null, null,
                            (GameObjectStatus s) => { OnGameObjectStatus(requestIndex, s); } );
                        // currentRequestIndex can only equal requestIndex here if the callback
                        // already ran inside AddGameObjectListener, so the handle is already the
                        // current one.
                        if (currentRequestIndex == requestIndex)
                        {
                            currentListener = newListener;
                        }
                        else
                        {
                            pendingListener = newListener;
                        }
                    }
                }
            }
            else
            {
                // Setting both indices makes any in-flight callback fail its index check.
                currentRequestIndex = pendingRequestIndex = requestIndex;

                ReleaseResources();

                setMaterialId = "";
                var dataColor = new Color(data.color.x, data.color.y, data.color.z, data.color.w);
                // Zero alpha counts as no color: (1, 0, 0, 0) becomes white.
                if (dataColor.a <= 0)
                {
                    Debug.LogWarning("PaintToolSerializer has no material or color.  How did this happen?");
                    dataColor = Color.white;
                }

                SetColor(dataColor);
            }

            // update base color
            base.UpdateData(data);
        }
    }
}
