/*
 * Draws a box collider's bounds as twelve line segments and, optionally, three labels that face
 * the camera and give the box's length along each local axis. Start builds the line and label
 * child objects once. Update then calls UpdateState every frame to move them onto the collider's
 * current world-space corners. The camera is targetCamera, or is filled in from the render
 * pipeline's current camera in OnWillRenderObject; without one, lines get a fixed width and labels
 * are not updated. Label text comes from GetFormattedDisplayText, which may switch to a larger or
 * smaller unit of the same system.
 */
using TMPro;
using UnityEngine;
using Wild.Unity;

namespace Wild
{
    public class BoundingBoxVisualization : MonoBehaviour
    {
        [Header("References")]
        public BoxCollider boxCollider;
        public Camera targetCamera;

        [Header("Rendering")]
        public Material boxMaterial;
        public Material backgroundMaterial;
        public TMP_FontAsset labelTextFont;
        public FontStyles fontStyle;

        public Color boxColor = Color.white;
        /// <summary>
        /// Extra padding added on each side of the label text; UpdateState multiplies it by the
        /// same depth factor as the font size.
        /// </summary>
        public float bgMarginWidth;
        public float bgMarginHeight;
        public Units.UnitTypes displayUnits;
        /// <summary>
        /// When set, line widths and font sizes are multiplied by the point's depth in camera space
        /// times the camera's x lossy scale, so they keep a roughly steady size on screen; e.g.
        /// lineWidth 0.01 at depth 5 with unit camera scale draws 0.05 wide.
        /// </summary>
        public bool perspectiveCorrection;

        [Header("Text")]
        public bool showText = true;
        public Color labelTextColor = Color.white;
        public float labelFontSize = 1;
        /// <summary>
        /// Local z offset of the text from its background quad; the label copies the camera's
        /// rotation, so a negative value moves the text toward the camera, in front of the quad.
        /// </summary>
        public float labelTextZBias = -0.001f;
        public float lineWidth = 0.01f;

        /// <summary>
        /// Multiplier applied to every displayed length, set through SetDisplayScaleFactor; 1 shows
        /// the collider's world size unchanged.
        /// </summary>
        private float displayScaleFactor = 1;

        /// <summary>
        /// One renderer per box edge: indices 0-3 run along x, 4-7 along y, 8-11 along z, as laid
        /// out by the edge loop in UpdateState.
        /// </summary>
        private LineRenderer[] lineRenderers = new LineRenderer[12];
        /// <summary>
        /// Per-axis label parts, indexed like axisLabels; they stay null when showText was off at
        /// Start.
        /// </summary>
        private TextMeshPro[] labelText = new TextMeshPro[3];
        private GameObject[] labelObjects = new GameObject[3];
        private GameObject[] labelBackgroundObjects = new GameObject[3];

        // the text used for each label, their order pertains to the axis they measure (label 0 measures the x axis, etc)
        private static string[] axisLabels = { "X", "Y", "Z" };

        /// <summary>
        /// Every child object takes this object's layer, so it is drawn or culled together with its
        /// owner.
        /// </summary>
        private void Start()
        {
            for(int i = 0; i < lineRenderers.Length; i++)
            {
                GameObject obj = new GameObject();
                var line = obj.AddComponent<LineRenderer>();
                obj.transform.parent = transform;
                obj.name = "Line";
                obj.layer = gameObject.layer;

                line.positionCount = 2;
                // Colors are converted to linear space here, while SetLineColors later passes its
                // color unchanged.
                line.startColor = boxColor.linear;
                line.endColor = boxColor.linear;
                line.numCapVertices = 6;
                line.material = boxMaterial;

                lineRenderers[i] = line;
            }

            if(showText)
            {
                // One shared quad mesh serves every label background; UpdateState stretches it per
                // label through localScale.
                var labelMesh = global::PrimitiveHelper.GetPrimitiveMesh(PrimitiveType.Quad);

                for(int i = 0; i < labelText.Length; i++)
                {
                    // Each label is a container holding a background quad and a text child, so
                    // UpdateState can place and rotate the container while resizing only the
                    // background.
                    GameObject labelContainer = new GameObject();
                    labelContainer.transform.parent = transform;
                    labelContainer.name = "Label " + axisLabels[i];
                    labelContainer.layer = gameObject.layer;
                    labelObjects[i] = labelContainer;

                    GameObject bgObject = new GameObject();
                    bgObject.name = "BG";
                    bgObject.layer = labelContainer.layer;
                    labelBackgroundObjects[i] = bgObject;

                    bgObject.transform.parent = labelContainer.transform;
                    bgObject.AddComponent<MeshFilter>().sharedMesh = labelMesh;
                    bgObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { backgroundMaterial };

                    var textObj = new GameObject();
                    textObj.name = "Text";
                    textObj.transform.parent = labelContainer.transform;
                    textObj.layer = labelContainer.layer;

                    textObj.transform.localPosition = new Vector3(0, 0, labelTextZBias);

                    labelText[i] = textObj.AddComponent<TextMeshPro>();
                    labelText[i].fontSize = labelFontSize;
                    labelText[i].alignment = TextAlignmentOptions.Midline;
                    labelText[i].color = labelTextColor.linear;
                    // Keeping each label on one line lets renderedWidth reflect the full string
                    // when the background is sized.
                    labelText[i].enableWordWrapping = false;
                    labelText[i].fontStyle = this.fontStyle;

                    if (labelTextFont)
                    {
                        labelText[i].font = labelTextFont;
                    }
                }
            }

            // Runs once right away so the box is placed before the first Update.
            UpdateState();
        }

        /// <summary>
        /// Fills a missing camera from the render pipeline's current camera; an assigned
        /// targetCamera is never replaced.
        /// </summary>
        private void OnWillRenderObject()
        {
            if (!targetCamera)
            {
                targetCamera = RenderPipelineCamera.current;
            }
        }

        /// <summary>
        /// Recomputes all geometry from the collider on each call; with no collider it returns at
        /// once and leaves the lines where they were.
        /// </summary>
        private void UpdateState()
        {
            if (!boxCollider)
            {
                return;
            }

            var worldTransform = boxCollider.transform;

            // Local min and max corners of the collider: center minus and plus half the size.
            var positionOffset = boxCollider.size * 0.5f;
            var p0 = boxCollider.center - positionOffset;
            var p1 = boxCollider.center + positionOffset;

            var linePoints = new Vector3[8];

            // Bit 0 of i picks max x, bit 1 max y, bit 2 max z, so corner 5 (binary 101) is (p1.x,
            // p0.y, p1.z), and corners 0 and 7 are the local min and max; each corner is then
            // moved to world space.
            for (int i = 0; i < 8; i++)
            {
                var p = new Vector3(
                    ((i & 1) == 0 ? p0.x : p1.x),
                    ((i & 2) == 0 ? p0.y : p1.y),
                    ((i & 4) == 0 ? p0.z : p1.z)
                );

                linePoints[i] = worldTransform.TransformPoint(p);
            }

            var pos = new Vector3[2];

            // Edge i runs along axis i / 4, and i % 4 picks one of the four parallel edges by
            // setting the bits of the other two axes. For i = 6: axis 1 (y), pair 2, d0 = 4 (z
            // bit), d1 = 1 (x bit), so other0 = 1 and other1 = 3, giving the y edge from (p1.x,
            // p0.y, p0.z) to (p1.x, p1.y, p0.z).
            for (int i = 0; i < 12; i++)
            {
                int dimension = (i / 4);
                int pair = i % 4;

                var d0 = (1 << ((dimension + 1) % 3));
                var d1 = (1 << ((dimension + 2) % 3));

                int other0 = ((pair & 1) == 0 ? 0 : d0) | ((pair & 2) == 0 ? 0 : d1);
                int other1 = other0 | (1 << dimension);

                pos[0] = linePoints[other0];
                pos[1] = linePoints[other1];
                lineRenderers[i].SetPositions(pos);

                // Widths are recomputed every frame because the camera distance changes whenever
                // either object moves.
                if (targetCamera)
                {
                    lineRenderers[i].startWidth = lineWidth * (perspectiveCorrection ? (targetCamera.transform.InverseTransformPoint(pos[0]).z * targetCamera.transform.lossyScale.x) : 1f);
                    lineRenderers[i].endWidth = lineWidth * (perspectiveCorrection ? (targetCamera.transform.InverseTransformPoint(pos[1]).z * targetCamera.transform.lossyScale.x) : 1f);
                }
                else
                {
                    lineRenderers[i].startWidth = lineWidth;
                    lineRenderers[i].endWidth = lineWidth;
                }
            }

            // Labels need the camera for both placement and orientation, so without one they keep
            // their last state.
            if(targetCamera && showText)
            {
                // Despite its name this holds the camera position in the collider's local space;
                // it decides which side of the box each label goes on.
                var bboxCenter = boxCollider.transform.InverseTransformPoint(targetCamera.transform.position);

                for(int i = 0; i < 3; i++)
                {
                    // For label i the mask is 0 on axis i and +1 or -1 on the other two, whichever
                    // sign faces the camera, so the label sits at the middle of the axis-i edge
                    // nearest the camera. E.g. camera at local (5, -3, 2) with the center at the
                    // origin gives label 0 the mask (0, -1, 1).
                    var mask = new Vector3(
                        i == 0 ? 0 : ( bboxCenter.x >= boxCollider.center.x ? 1:-1),
                        i == 1 ? 0 : ( bboxCenter.y >= boxCollider.center.y ? 1:-1),
                        i == 2 ? 0 : ( bboxCenter.z >= boxCollider.center.z ? 1:-1)
                    );

                    var localLabelPos = new Vector3(
                        boxCollider.center.x + positionOffset.x * mask.x,
                        boxCollider.center.y + positionOffset.y * mask.y,
                        boxCollider.center.z + positionOffset.z * mask.z
                    );

                    // Local size times the transform's lossy scale on that axis gives the length
                    // in world units before unit formatting.
                    labelText[i].text = GetFormattedDisplayText(boxCollider.transform.lossyScale[i], boxCollider.size[i]);

                    var labelPos = boxCollider.transform.TransformPoint(localLabelPos);
                    labelObjects[i].transform.position = labelPos;
                    // Copying the camera's rotation keeps each label parallel to the camera plane.
                    labelObjects[i].transform.rotation = targetCamera.transform.rotation;

                    // Same depth factor as the line widths, applied to the font size so text keeps
                    // a steady size on screen.
                    var scale = labelFontSize * (perspectiveCorrection ? (targetCamera.transform.InverseTransformPoint(labelPos).z * targetCamera.transform.lossyScale.x) : 1f);
                    labelText[i].fontSize = scale;

                    // The background quad matches the text's rendered width and height plus the
                    // margins on both sides, scaled by the same factor.
                    labelBackgroundObjects[i].transform.localScale = new Vector3(labelText[i].renderedWidth + 2f * bgMarginWidth * scale, labelText[i].renderedHeight + 2f * bgMarginHeight * scale, 1f);
                }
            }
        }

        /// <summary>
        /// Turns a world length into text in displayUnits, switching to a neighbouring unit when
        /// the number would be awkward: mm at 250 or more and cm at 100 or more become m, m under 1
        /// becomes cm, in at 12 or more becomes ft, ft under 1 becomes in. Other unit types are
        /// shown as they are.
        /// </summary>
        private string GetFormattedDisplayText(float boxScale, float boxSize)
        {
            string unitsString = "";
            float dimensionValue = -1f;
            // Despite its name this is the length in displayUnits, since it uses that unit's
            // per-meter factor; the thresholds below are compared against it.
            float metricDimensionValue = Units.UnitsPerMeter(displayUnits) * boxScale * boxSize * displayScaleFactor;

            Units.UnitTypes shownUnits = displayUnits;

            switch (shownUnits)
            {
                case Units.UnitTypes.MM:
                    if (metricDimensionValue >= 250f)
                    {
                        shownUnits = Units.UnitTypes.M;
                        unitsString = shownUnits.ToString().ToLower();
                        dimensionValue = Units.UnitsPerMeter(Units.UnitTypes.M) * boxScale * boxSize * displayScaleFactor;
                    }
                    break;
                case Units.UnitTypes.CM:
                    if (metricDimensionValue >= 100f)
                    {
                        shownUnits = Units.UnitTypes.M;
                        unitsString = shownUnits.ToString().ToLower();
                        dimensionValue = Units.UnitsPerMeter(Units.UnitTypes.M) * boxScale * boxSize * displayScaleFactor;
                    }
                    break;
                case Units.UnitTypes.M:
                    if (metricDimensionValue < 1f)
                    {
                        shownUnits = Units.UnitTypes.CM;
                        unitsString = shownUnits.ToString().ToLower();
                        dimensionValue = Units.UnitsPerMeter(Units.UnitTypes.CM) * boxScale * boxSize * displayScaleFactor;
                    }
                    break;
                case Units.UnitTypes.IN:
                    if (metricDimensionValue >= 12f)
                    {
                        shownUnits = Units.UnitTypes.FT;
                        unitsString = shownUnits.ToString().ToLower();
                        dimensionValue = Units.UnitsPerMeter(Units.UnitTypes.FT) * boxScale * boxSize * displayScaleFactor;
                    }
                    break;
                case Units.UnitTypes.FT:
                    if (metricDimensionValue < 1)
                    {
                        shownUnits = Units.UnitTypes.IN;
                        unitsString = shownUnits.ToString().ToLower();
                        dimensionValue = Units.UnitsPerMeter(Units.UnitTypes.IN) * boxScale * boxSize * displayScaleFactor;
                    }
                    break;
                default:
                    break;
            }

            // A value of -1 and an empty suffix mean no switch happened, so the original units and
            // value are used.
            if (dimensionValue == -1f || unitsString == "")
            {
                // The suffix is the enum name in lower case, e.g. CM gives "cm".
                unitsString = displayUnits.ToString().ToLower();
                dimensionValue = metricDimensionValue;
            }

            string stringValue = "";

            // Feet are split into whole feet and leftover inches: 2.5 ft gives feet 2 and inches
            // 6, so the text is "2 ft 6.00 in"; a whole number of feet leaves out the inch part.
            if (unitsString == Units.UnitTypes.FT.ToString().ToLower())
            {
                int feet = (int)dimensionValue;
                float fractionalFeet = dimensionValue - feet;

                float inches = 12 * fractionalFeet;

                stringValue = feet + " " + unitsString;

                if (inches > 0f)
                {
                    stringValue += " " + string.Format("{0:N2}", inches) + " " + Units.UnitTypes.IN.ToString().ToLower();
                }
            }
            else
            {
                // N2 gives two decimals with the current culture's separators, e.g. 1234.5 becomes
                // "1,234.50" under an English culture.
                stringValue = string.Format("{0:N2}", dimensionValue) + " " + unitsString;
            }

            return stringValue;
        }

        /// <summary>
        /// Refreshes geometry every frame so the box follows the collider, its transform and the
        /// camera.
        /// </summary>
        private void Update()
        {
            UpdateState();
        }

        /// <summary>
        /// Toggles all edges without touching the labels; entries that Start has not yet created
        /// are skipped.
        /// </summary>
        public void ShowLineRenderers(bool show)
        {
            if (lineRenderers == null || lineRenderers.Length == 0)
            {
                return;
            }
            for (int i = 0; i < lineRenderers.Length; i++)
            {
                if (lineRenderers[i] != null)
                {
                    lineRenderers[i].enabled = show;
                }
            }
        }

        /// <summary>
        /// Unlike Start, the color is applied without linear conversion and is also written to the
        /// material's _Color. Reading Renderer.material gives each line its own material instance,
        /// so boxMaterial itself stays unchanged.
        /// </summary>
        public void SetLineColors(Color newColor)
        {
            if (lineRenderers == null || lineRenderers.Length == 0)
            {
                return;
            }
            for (int i = 0; i < lineRenderers.Length; i++)
            {
                if (lineRenderers[i] != null)
                {
                    lineRenderers[i].startColor = newColor;
                    lineRenderers[i].endColor = newColor;
                    lineRenderers[i].material.SetColor("_Color", newColor);
                }
            }
        }

        /// <summary>
        /// Takes effect on the next UpdateState, which multiplies it into every label value.
        /// </summary>
        public void SetDisplayScaleFactor(float scale)
        {
            displayScaleFactor = scale;
        }
    }
}
