using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Wild.Unity
{
    public static class RenderPipelineQualitySettings
    {
        // we intentionally is not using pipeline/urp <UniversalRenderPipelineAsset> conditionals here because the actively used one may be changed at runtime
        public static float shadowDistance
        {
            get
            {
                // Falls back to QualitySettings when the asset is not URP, is missing, or is a
                // destroyed Unity object. The setter uses the same rule, so reads and writes
                // always hit one target.
                if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp && urp)
                {
                    return urp.shadowDistance;
                }
                return QualitySettings.shadowDistance;
            }
            set
            {
                if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp && urp)
                {
                    urp.shadowDistance = value;
                    return;
                }
                QualitySettings.shadowDistance = value;
            }
        }
    }
}
