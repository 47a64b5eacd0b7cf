/*
 * Drives per-renderer shader state for a prop: a paint color, a tinted color for a separate LOD
 * bounds renderer, and a per-metadata highlight bitmask kept both in a uint array and in a GPU
 * compute buffer. InitMetadataHighlight must run before any highlight call, since it allocates the
 * bit array, the two refcount maps and the buffer; ShutdownMetadataHighlight releases them.
 * Increment and Decrement refcount each (metadata index, state) pair and flip single bits on first
 * use and last release. When the overall count leaves or returns to zero, every renderer swaps
 * between original and highlight materials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{

public class PropEffects : SpaceObjectEffects
{
    /// <summary>
    /// Stays Color.clear until a paint color is set; hasPaintColor, not this value, decides whether
    /// paint is applied.
    /// </summary>
    Color paintColor = Color.clear;
    Color lodColor = Color.clear;
    
    [HideInInspector]
    PropView view;
    bool hasPaintColor;
    
    Renderer lodBoundsRenderer;
    AssetSharedRuntimeData assetRuntimeData;
    uint[] highlightBitState;
    ComputeBuffer highlightBitBuffer;
    Dictionary<int, int>[] highlightedMetadata; // refcounts highlights per state: metadataIndex -> refcount
    int highlightMetadataCount = 0; // fast check of highlightedMetadata totals
    /// <summary>
    /// Set when the application loses focus; the next EnableMetadataHighlight, or regaining focus
    /// with highlights active, repairs the materials and clears it.
    /// </summary>
    bool invalidatedMaterials;
    
    protected override void Awake()
    {
        base.Awake();
        view = gameObject.GetComponent<PropView>();
    }

    public MeshRenderer GetRenderer()
    {
        return gameObject.GetComponentInChildren<MeshRenderer>();
    }

    public override void ClearPaintColor()
    {
        if (hasPaintColor) {
            hasPaintColor = false;
            OnEffectsStateChange();
        }
    }

    public override void SetPaintColor(Color color)
    {
        // A negative alpha is the signal to remove paint rather than apply it.
        if (color.a < 0)
        {
            ClearPaintColor();
            return;
        }

        // The state change fires only when paint is newly set or the color differs, so repeated
        // identical calls do nothing.
        if (!hasPaintColor || color != paintColor)
        {
            paintColor     = color;
            hasPaintColor  = true;
            OnEffectsStateChange();
        }
    }

    protected override MaterialPropertyBlock GetPropertyBlock(MaterialPropertyBlock input)
    {
        input = base.GetPropertyBlock(input);
        
        if (hasPaintColor)
        {
            input = AcquirePropertyBlock(input);
            input.SetColor(s_colorID, paintColor);
        }

        // The bitmask buffer is bound only while at least one highlight is counted; before
        // InitMetadataHighlight or after shutdown the buffer is null and nothing is bound.
        if (highlightBitBuffer != null && highlightMetadataCount > 0) {
            input = AcquirePropertyBlock(input);
            input.SetBuffer("highlightBitmask", highlightBitBuffer);
        }
        
        return input;
    }

    protected override void OnEffectsStateChange()
    {
        base.OnEffectsStateChange();
        // Keeps the LOD bounds renderer in step with every paint change, since ClearPaintColor and
        // SetPaintColor both route through here.
        UpdateBoundsLODProperties();
    }

    public void UpdateBoundsLODProperties()
    {
        if (!lodBoundsRenderer)
        {
            return;
        }
        
        MaterialPropertyBlock propertyBlock = AcquirePropertyBlock(GetHighlightPropertyBlock(null));
        Color newColor = lodColor;
        
        if (hasPaintColor)
        {
            // Paint tints the LOD color by multiplying in linear space and converting back to
            // gamma; with a white lodColor the result is the paint color itself.
            newColor = (paintColor.linear * newColor.linear).gamma;
        }
        
        propertyBlock.SetColor(s_colorID, newColor);
        lodBoundsRenderer.SetPropertyBlock(propertyBlock);
    }

    public void SetBoundsLOD(Renderer renderer, Color lodColor)
    {
        this.lodColor = lodColor;
        this.lodBoundsRenderer = renderer;
        UpdateBoundsLODProperties();
    }

    public void InitMetadataHighlight(AssetSharedRuntimeData runtimeData)
    {
        if (highlightBitBuffer == null) {
            // Two bits per metadata index, one per highlight state, for metadataCount + 1 indices,
            // rounded up to whole 32-bit words; metadataCount 20 gives (21 * 2 + 31) / 32 = 2
            // words.
            int numWords = ((runtimeData.metadataCount + 1) * 2 + 31) / 32;
            highlightBitState = new uint[numWords];
            highlightedMetadata = new Dictionary<int, int>[2];
            for (int i = 0; i < 2; i++) highlightedMetadata[i] = new Dictionary<int, int>();
            // Stride 4 matches one uint per element, and the initial upload starts every bit at
            // zero.
            highlightBitBuffer = new ComputeBuffer(numWords, 4);
            highlightBitBuffer.SetData(highlightBitState);
            this.assetRuntimeData = runtimeData;
            runtimeData.InitMaterials(renderers);
        }
    }

    public void ShutdownMetadataHighlight()
    {
        if (highlightBitBuffer != null) {
            highlightBitBuffer.Dispose();
            assetRuntimeData.ShutdownMaterials(renderers);
            highlightBitBuffer = null;
            assetRuntimeData = null;
        }
    }

    void ReplaceMaterials(Material[][] newMaterials, MaterialPropertyBlock propertyBlock = null)
    {
        if (propertyBlock != null) {
            for (int i = 0; i != renderers.Length; i++) {
                Renderer renderer = renderers[i];
                renderer.SetPropertyBlock(propertyBlock);
                renderer.sharedMaterials = newMaterials[i];
            } 
        } else {
            for (int i = 0; i != renderers.Length; i++) {
                renderers[i].sharedMaterials = newMaterials[i];
            }
        }
    }

    public void EnableMetadataHighlight()
    {
        // Repair lands here after a focus loss when no highlight was active at the moment focus
        // returned.
        if (invalidatedMaterials) {
            assetRuntimeData.RepairMaterials();
            invalidatedMaterials = false;
        }
        ReplaceMaterials(assetRuntimeData.highlightMaterials, GetPropertyBlock(null));
    }

    public void DisableMetadataHighlight()
    {
        ReplaceMaterials(assetRuntimeData.originalMaterials, GetPropertyBlock(null));
    }

    public void EnableMetadataHighlight(int metadataIndex, HighlightState state) {
        // The state selects the low or high bit of the index's pair: metadataIndex 17 in state 1
        // is bit 35, which falls in word 1 at bit 3.
        int bit = metadataIndex * 2 + (int)state, word = bit / 32;
        bit -= word * 32;
        highlightBitState[word] |= 1u << bit;
        // Only the changed word is uploaded to the GPU buffer.
        highlightBitBuffer.SetData(highlightBitState, word, word, 1);
    }

    public void DisableMetadataHighlight(int metadataIndex, HighlightState state) {
        int bit = metadataIndex * 2 + (int)state, word = bit / 32;
        bit -= word * 32;
        highlightBitState[word] &= ~(1u << bit);
        highlightBitBuffer.SetData(highlightBitState, word, word, 1);
    }

    public void IncrementMetadataHighlight(int metadataIndex, HighlightState state) {
        // The first highlight across all indices and states switches the renderers to highlight
        // materials before any bit is set.
        if (highlightMetadataCount++ == 0) EnableMetadataHighlight();
        // The state indexes a two-element array, so its integer value must be 0 or 1.
        Dictionary<int, int> indexMap = highlightedMetadata[(int)state];
        // A missing entry leaves refCount at 0, so the bit is set only on the first reference and
        // the stored count becomes 1.
        if (!indexMap.TryGetValue(metadataIndex, out int refCount)) {
            EnableMetadataHighlight(metadataIndex, state);
        }
        indexMap[metadataIndex] = refCount + 1;
    }

    public void DecrementMetadataHighlight(int metadataIndex, HighlightState state) {
        if (highlightMetadataCount > 0) {
            // Dropping the last counted highlight restores the original materials. This pair's own
            // bit is cleared only when its refcount was 1.
            if (--highlightMetadataCount == 0)  DisableMetadataHighlight();
            Dictionary<int, int> indexMap = highlightedMetadata[(int)state];
            if (indexMap.TryGetValue(metadataIndex, out int refCount)) {
                if (refCount == 1) {
                    indexMap.Remove(metadataIndex);
                    DisableMetadataHighlight(metadataIndex, state);
                } else {
                    indexMap[metadataIndex] = refCount - 1;
                }
            } else {
                Debug.LogWarning("Unbalanced highlight state", this);
            }
        }
    }

    /// <summary>
    /// Unity focus message: losing focus marks the materials invalidated, while regaining it
    /// repairs at once only if highlights are showing, leaving other cases to
    /// EnableMetadataHighlight.
    /// </summary>
    public void OnApplicationFocus(bool focus) {
        if (assetRuntimeData == null) return;
        if (focus) {
            if (highlightMetadataCount > 0) {
                assetRuntimeData.RepairMaterials();
                invalidatedMaterials = false;
            }
        } else {
            invalidatedMaterials = true;
        }
    }
}

}
