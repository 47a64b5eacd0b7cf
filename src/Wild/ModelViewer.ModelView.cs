/*
 * Abstract camera rig plus two viewer views that react to model scale: MaterialView divides its
 * base texture tiling by the scale on the sphere's shared material, e.g. (4, 4) at scale 2 becomes
 * (2, 2), while ImageView ignores the scale.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace Wild
{
    public abstract class CameraRig : WildspaceComponent 
    {
        public abstract void Reset();
    }

    public class MaterialView : ModelViewerView
    {
        public Vector2 baseTextureScale;
        public MeshRenderer sphereRen;
        public override void SetModelScale(float scale)
        {
            sphereRen.sharedMaterial.SetTextureScale("_MainTex", baseTextureScale/scale);
        }
    }

    public class ImageView : ModelViewerView
    {
        
        public override void SetModelScale(float scale)
        {
        }
    }
    
}
