/*
 * Rescales the object before each render so that its size follows the x value of the current
 * render camera's world scale, on the axes chosen by axisEffected.
 */
using UnityEngine;
using Wild.Unity;
namespace Wild
{
public class ScaleWithMe : WildspaceComponent
{
    
    public Vector3 axisEffected = Vector3.one;
    public Vector3 originalScale = Vector3.zero;
    private void Start()
    {
        if (originalScale == Vector3.zero)
        {
            originalScale = transform.localScale;
        }
    }

    public void OnWillRenderObject()
    {
        
        if (originalScale == Vector3.zero)
        {
            return;
        }

        
        float cameraScaleNormalized = RenderPipelineCamera.current.transform.lossyScale.x;

        if (axisEffected == Vector3.one)
        {
            transform.localScale = originalScale * cameraScaleNormalized;
            return;
        }
        
        // Example: axisEffected (1,0,1), originalScale (2,2,2) and a camera scale of 3 set x and z
        // to 6 and leave y at its current local scale.
        Vector3 notChanged =  (Vector3.one - axisEffected).MultiplyBy(transform.localScale) ;
        Vector3 changed = (axisEffected).MultiplyBy(originalScale * cameraScaleNormalized);
        
        transform.localScale = notChanged + changed;
    }
}
}
