/*
 * Forwards pointer events on a UI element to callbacks. Down, up and drag positions become physics
 * raycasts through camera, so handlers receive the collider that was hit.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Turns pointer events on a UI image that shows a camera's render texture into raycasts into that camera's view.
/// </summary>
public class RenderTextureRaycaster : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IDragHandler
{
    /// <summary>
    /// new hides the inherited Component.camera member.
    /// </summary>
    public new Camera camera;
    public float maxDistance = Mathf.Infinity;

    public Action OnMouseEnter;
    public Action OnMouseExit;
    public Action<Collider, int> OnMouseDown;
    public Action<Collider, int> OnMouseUp;
    public Action<Collider, Vector3> OnMouseDownDrag;

    public void OnPointerEnter(PointerEventData eventData)
    {
        OnMouseEnter?.Invoke();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        OnMouseExit?.Invoke();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // When the pointer lies outside the rect or the ray misses, the handler still runs, with a
        // null collider and index -1.
        Raycast(eventData.position, out Collider collider, out int triangleIndex);
        OnMouseDown?.Invoke(collider, triangleIndex);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        Raycast(eventData.position, out Collider collider, out int triangleIndex);
        OnMouseUp?.Invoke(collider, triangleIndex);
    }

    public void OnDrag(PointerEventData eventData)
    {
        Raycast(eventData.position, out Collider collider, out int triangleIndex);
        // Drag handlers get the screen position rather than the triangle index.
        OnMouseDownDrag?.Invoke(collider, eventData.position);
    }

    // Screen position -> place on the image (0..1 over its rect) -> ray of the camera through that place.
    bool Raycast(Vector2 screenPosition, out Collider collider, out int triangleIndex)
    {
        collider = null;
        triangleIndex = -1;
        var rectTransform = transform as RectTransform;
        if (!camera || !rectTransform) return false;

        Vector2 local = rectTransform.InverseTransformPoint(screenPosition);
        Rect rect = rectTransform.rect;
        // rect.x and rect.y are the local lower-left corner, so the rect maps to 0..1. For a
        // 200x100 rect centred on its pivot (x -100, y -50), local (50, 0) becomes (0.75, 0.5).
        var viewport = new Vector3((local.x - rect.x) / rect.width, (local.y - rect.y) / rect.height, 0f);
        if (viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) return false;

        // maxDistance defaults to infinity, so any collider along the ray can be hit.
        if (!Physics.Raycast(camera.ViewportPointToRay(viewport), out RaycastHit hit, maxDistance)) return false;
        collider = hit.collider;
        triangleIndex = hit.triangleIndex;
        return true;
    }
}
