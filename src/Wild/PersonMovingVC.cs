/*
 * Draws one moving person from a PersonMovingSerializer. It places the person and target markers,
 * draws a line between the two positions, and tints the mesh with ableColor or unableColor.
 */
using UnityEngine;
using Port;
using Color = UnityEngine.Color;
using Transform = UnityEngine.Transform;
using Jalvofen;

namespace Wild {
    public class PersonMovingVC : VCComponent
    {
        [SerializeField] Transform personT;
        [SerializeField] Transform targetT;
        [SerializeField] LineObject line;

        [SerializeField] MeshRenderer coloredMesh;

        [SerializeField] Color ableColor = Color.white;
        [SerializeField] Color unableColor = Color.red;

        public override void UpdateData(ISerializer newData)
        {
            PersonMovingSerializer data = (PersonMovingSerializer)newData;

            WildspaceUtils.ApplyDataToTransform(data.currentTransform, personT, false);
            WildspaceUtils.ApplyDataToTransform(data.landingTransform, targetT, false);

            // A target sitting exactly at the world origin means no landing spot was found, so the
            // target marker and the line are hidden and the unable colour is used.
            bool enabled = targetT.position != Vector3.zero;
            targetT.gameObject.SetActive(enabled);
            line.gameObject.SetActive(enabled);
            coloredMesh.material.SetColor("_Color", enabled ? ableColor : unableColor);
            coloredMesh.material.SetColor("_EmissionColor", enabled ? ableColor : unableColor); 

            line.setLine(data.currentTransform.position, data.landingTransform.position);
        }
    }
}
