/*
 * Draws the visibility panel from a VisibilityUISerializer: a header, then one group object per
 * group with one row per row, or a fallback graphic when there is nothing to show.
 * UpdateVisibilityData either shows the fallback, rebuilds every group and row when the space id
 * or the set of expanded groups changes, or updates the existing objects in place by index.
 * UpdateCursorData only stores the cursor ray. Update then projects that ray onto the panel plane
 * each frame, drags the group list from the projected point and repositions the header.
 */
using Port;
using TMPro;
using UnityEngine;
using Transform = UnityEngine.Transform;
using UnityEngine.UI;
using System;
using System.Linq;
using System.Collections.Generic;


namespace Wild
{
    sealed class VisibilityPanelVC : LegacyPanelVC
    {
        /// <summary>
        /// Latest data passed to UpdateVisibilityData; UpdateScroll reads its scrolling flag every
        /// frame.
        /// </summary>
        VisibilityUISerializer visibilityUIdata;
        [SerializeField] RectTransform visibilityGroupsParent;
        [SerializeField] GameObject headerPanel;
        [SerializeField] TextMeshProUGUI headerText;
        [SerializeField] GameObject cursorHoverObj;
        [SerializeField] Image cursorHoverImage;
        [SerializeField] Sprite openHoverCursorSprite;
        [SerializeField] Sprite closedHoverCursorSprite;
        [SerializeField] GameObject fallbackStateGraphics;
        [SerializeField] GameObject vrui;
        [SerializeField] GameObject scrollView;
        /// <summary>
        /// Cached once in Init and used by UpdateScroll to compare content height with viewport
        /// height.
        /// </summary>
        RectTransform scrollViewRect;
        public GameObject visibilityGroupTemplate;
        public GameObject visibilityRowTemplate;

        /// <summary>
        /// Last projected cursor point on the panel plane; UpdateScroll reads it so the list
        /// follows the cursor.
        /// </summary>
        Vector3 cursorHoverPos = Vector3.zero;
        const float minCursorDistance = 0.001f;
        RectTransform headerPanelRect;

        int centerGroupIndex = 0;

        /// <summary>
        /// Written by UpdateCursorData and applied every frame in Update.
        /// </summary>
        bool showCursor = false;
        Vector3 cursorRayStart;
        Vector3 cursorRayDir;
        float cursorSize;

        const int maxChars = 150;

        // Scrolling
        bool scrolling = false;
        /// <summary>
        /// Offset between the list's local y and the cursor's y, taken when a drag starts, so the
        /// list moves with the cursor and does not jump to it.
        /// </summary>
        float scrollDeltaY = 0f;

        /// <summary>
        /// Space id of the last full rebuild; a different id forces a rebuild.
        /// </summary>
        string spaceId;

        /// <summary>
        /// Expanded flag of each group at the last call, kept by CacheAndCheckSelected to detect
        /// changes.
        /// </summary>
        bool[] selected;

        public override void Init(PersonVC person)
        {
            base.Init(person);

            // Looked up only when not yet cached, so a repeated Init reuses the cached component.
            if (headerPanelRect == null)
            {
                headerPanelRect = headerPanel.GetComponent<RectTransform>();
            }
            if (scrollViewRect == null)
            {
                scrollViewRect = scrollView.GetComponent<RectTransform>();
            }
        }

        void ClearVisibilityData()
        {
            // Destroys only children that carry VRUIVisibilityGroup, so the child ahead of the
            // groups stays (the in-place path and UpdateScroll expect the first group at child 1).
            foreach (Transform child in visibilityGroupsParent)
            {
                var group = child.GetComponent<VRUIVisibilityGroup>();
                if (group != null)
                {
                    GameObject.Destroy(group.gameObject);
                }
            }
        }

        /// <summary>
        /// Maps the group's visibility and the row's visibility onto row flags: a visible row gets
        /// None, a hidden row gets HIDDEN, and a hidden group adds HIDDEN_BY_ANCESTOR.
        /// </summary>
        Wild.VRUIVisibilityRow.VisibilityFlags DeriveVisibilityState(bool ancestorsVisible, bool visible)
        {
            // We have the following use cases:
            //    Core controls base modification to object on/off state
            //    The personal controls toggle how the base modification is presented to the user
            // The default personal control state is to hide anything hidden by core controls
            // The core control when set to off must results in an on modification to honor the setting
            VRUIVisibilityRow.VisibilityFlags value = visible ? VRUIVisibilityRow.VisibilityFlags.None : VRUIVisibilityRow.VisibilityFlags.HIDDEN;
            // The ancestor flag is added, not substituted. A visible row in a hidden group gives
            // HIDDEN_BY_ANCESTOR alone; a hidden row in a hidden group gives HIDDEN plus
            // HIDDEN_BY_ANCESTOR.
            if (!ancestorsVisible)
            {
                value |= VRUIVisibilityRow.VisibilityFlags.HIDDEN_BY_ANCESTOR;
            }
            return value;
        }

        public void UpdateVisibilityData(VisibilityUISerializer visibilityUI)
        {
            // If you update data, panel offset doesnt update. Can only
            // update the data once at creation and offset never changes
            visibilityUIdata = visibilityUI;

            // have we become "not ready" or changed our selection since we were last built
            bool reselect = CacheAndCheckSelected(visibilityUIdata?.groups);

            // The selection cache above has already been updated, so a pass through this fallback
            // clears selected, and the next valid data counts as reselected and is rebuilt.
            if ((visibilityUIdata == null) || (visibilityUIdata.groups.Count == 0) || String.IsNullOrEmpty(visibilityUIdata.spaceId))
            {
                ShowFallbackState(true);

                ShowVRUI(true);
            }
            else if (spaceId != visibilityUIdata.spaceId || reselect)
            {
                // Space has changed. Rebuild visibility data
                spaceId = visibilityUIdata.spaceId;
                // Full rebuild: the old groups are destroyed, the scroll returns to the top, and
                // each group and row is created fresh in list order.
                ShowFallbackState(false);
                ShowVRUI(true);

                ClearVisibilityData();
                ResetScroll();

                headerText.text = visibilityUIdata.name;

                for (int i = 0; i < visibilityUIdata.groups.Count; i++)
                {
                    VisibilityGroupSerializer grp = visibilityUIdata.groups[i];
                    VRUIVisibilityGroup visibilityGroup = Instantiate(visibilityGroupTemplate, visibilityGroupsParent).GetComponent<VRUIVisibilityGroup>();
                    // The group's packed state arrives as a raw value and is read as
                    // VRUIVisibilityGroup flags.
                    VRUIVisibilityGroup.PackedFlags packedState = (VRUIVisibilityGroup.PackedFlags)grp.packedState;

                    visibilityGroup.gameObject.SetLayerRecursively(inheritedLayer);
                    visibilityGroup.Init(person.id, grp.groupIndex, inheritedLayer, 0, grp.rows.Count);
                    visibilityGroup.SetHeaderText(grp.name);
                    visibilityGroup.ApplyPackedFlags(packedState);
                    bool groupVisible = packedState.HasFlag(VRUIVisibilityGroup.PackedFlags.Visible);
                    // The group's Visible flag sets its own layer and is passed to each row as the
                    // ancestor visibility.
                    visibilityGroup.ToggleLayerVisibility(groupVisible);

                    for (int j = 0; j < grp.rows.Count; j++)
                    {
                        VisibilityRowSerializer row = grp.rows[j];
                        VRUIVisibilityRow visibilityGroupRow = Instantiate(visibilityRowTemplate, visibilityGroup.body).GetComponent<VRUIVisibilityRow>();

                        visibilityGroupRow.gameObject.SetLayerRecursively(inheritedLayer);
                        visibilityGroupRow.Init(person.id, grp.groupIndex, row.rowIndex);
                        visibilityGroupRow.SetHeaderText(row.name);
                        visibilityGroupRow.ToggleVisibilityButton(row.visButtonHighlight, row.visible);
                        // Each row's flags combine its own visibility with the group's, via
                        // DeriveVisibilityState.
                        visibilityGroupRow.ToggleLayerVisibility(DeriveVisibilityState(groupVisible, row.visible));
                    }
                }
            }
            else // We are are now contructed properly are are updating our info
            {
                ShowVRUI(true);
                ShowFallbackState(false);

                // Group
                for (int i = 0; i < visibilityUIdata.groups.Count; i++)
                {
                    VisibilityGroupSerializer grp = visibilityUIdata.groups[i];
                    // Positional lookup: group i is expected at child 1 + i. Any change in group
                    // count reallocates the selection cache and takes the rebuild path, so this
                    // order matches the last rebuild.
                    VRUIVisibilityGroup visibilityGroup = visibilityGroupsParent.GetChild(1 + i).GetComponent<VRUIVisibilityGroup>();

                    if (visibilityGroup != null)
                    {
                        VRUIVisibilityGroup.PackedFlags packedState = (VRUIVisibilityGroup.PackedFlags)grp.packedState;
                        visibilityGroup.ApplyPackedFlags(packedState);
                        bool groupVisible = packedState.HasFlag(VRUIVisibilityGroup.PackedFlags.Visible);
                        visibilityGroup.ToggleLayerVisibility(groupVisible);

                        // Row
                        for (int j = 0; j < grp.rows.Count; j++)
                        {
                            VisibilityRowSerializer row = grp.rows[j];
                            // Only rows that already have a child object are refreshed; this path
                            // never creates rows.
                            if (visibilityGroup.body.childCount > 0 && j < visibilityGroup.body.childCount)
                            {
                                VRUIVisibilityRow visibilityGroupRow = visibilityGroup.body.GetChild(j).GetComponent<VRUIVisibilityRow>();

                                visibilityGroupRow.gameObject.SetLayerRecursively(inheritedLayer);
                                // Re-initialised each time, so row and group indices that changed
                                // after a sort reach the existing objects.
                                visibilityGroupRow.Init(person.id, grp.groupIndex, row.rowIndex);
                                visibilityGroupRow.SetHeaderText(row.name);
                                visibilityGroupRow.ToggleVisibilityButton(row.visButtonHighlight, row.visible);
                                visibilityGroupRow.ToggleLayerVisibility(DeriveVisibilityState(groupVisible, row.visible));
                            }
                        }
                    }
                }
            }
        }

        void ResetScroll()
        {
            // Local y 0 is the unscrolled position, with the first group at the top.
            Vector3 pos = visibilityGroupsParent.localPosition;
            pos.y = 0;
            visibilityGroupsParent.localPosition = pos;
        }

        internal void UpdateCursorData(bool showVRUICursor, Vector3 rayStart, Vector3 rayDir, float size)
        {
            // Only stores the values; Update applies them on the next frame.
            showCursor = showVRUICursor;
            cursorRayStart = rayStart;
            cursorRayDir = rayDir;
            cursorSize = size;
        }

        void ShowVRUI(bool show)
        {
            // SetActive is called only when the active state actually differs.
            if (vrui != null && vrui.activeSelf != show)
            {
                vrui.SetActive(show);
            }
        }

        void ShowFallbackState(bool show)
        {
            if (show)
            {
                // When the fallback is shown, the panel, the VRUI root and the scroll offset all
                // return to zero.
                this.transform.localPosition = Vector3.zero;
                vrui.transform.localPosition = Vector3.zero;
                ResetScroll();
            }

            fallbackStateGraphics.SetActive(show);
            // The header and the scroll view are hidden exactly when the fallback graphic is
            // shown.
            headerPanel.SetActive(!show);
            scrollView.SetActive(!show);
        }

        public void UpdateCursorVisualization(bool showVRUICursor, Vector3 cursorRayStart, Vector3 cursorRayDir, float cursorSize)
        {
            // With the cursor off, only the hover object is hidden; the stored hover point keeps
            // its last value.
            if (showVRUICursor == false)
            {
                // Show nothing go home early
                cursorHoverObj.SetActive(false);
                return;
            }

            // Transfrom
            // Ray
            Plane plane = new Plane(this.transform.forward, this.transform.position);
            Ray ray = new Ray(cursorRayStart, cursorRayDir);

            // Raycast
            float enter = 0.0f;
            // enter gets the distance along the ray to the plane. The hover point then steps enter
            // / person.scale along cursorRayDir; for example enter 2 with scale 2 puts it 1 unit
            // along the direction.
            plane.Raycast(ray, out enter);

            // Set location
            cursorHoverPos = cursorRayStart + (enter / person.scale) * cursorRayDir;

            // Apply transforms
            cursorHoverObj.SetActive(showVRUICursor);
            cursorHoverObj.transform.position = cursorHoverPos;
            // Small cursor sizes shrink the open cursor (size 0.2 gives scale 0.8). At 0.5 and
            // above the closed sprite is shown at a fixed scale of 0.5.
            if (cursorSize < 0.5f)
            {
                cursorHoverObj.transform.localScale = Vector3.one * (1 - cursorSize);
                cursorHoverImage.sprite = openHoverCursorSprite;
            }
            else
            {
                cursorHoverObj.transform.localScale = Vector3.one * 0.5f;
                cursorHoverImage.sprite = closedHoverCursorSprite;
            }


        }

        /// <summary>
        /// The cursor runs first so UpdateScroll uses this frame's projected point.
        /// </summary>
        void Update()
        {
            // Update the cursor
            UpdateCursorVisualization(showCursor, cursorRayStart, cursorRayDir, cursorSize);

            // Scrolling
            UpdateScroll();
        }

        void UpdateScroll()
        {
            // Drag-scrolling needs the serializer's scrolling flag and a list taller than the
            // viewport.
            if (visibilityUIdata != null && visibilityUIdata.scrolling)
            {
                if (visibilityGroupsParent.rect.height > scrollViewRect.rect.height)
                {
                    // The offset is captured only on the first frame of a drag.
                    if (!scrolling)
                    {
                        // Start the scroll here, we only need to set this when we start
                        scrolling = true;

                        // Our delta is to be the offset between the object and the cursor
                        var localPos = visibilityGroupsParent.parent.InverseTransformPoint(cursorHoverPos).y;
                        // Example: list at y 0.2 and cursor at y 0.5 give a delta of -0.3. When
                        // the cursor moves to 0.6 the list goes to 0.3, keeping the same distance.
                        scrollDeltaY = (visibilityGroupsParent.localPosition.y - localPos);

                    }

                    // Only y follows the cursor; x and z are forced to 0.
                    visibilityGroupsParent.localPosition = new Vector3(
                        0,
                        visibilityGroupsParent.parent.InverseTransformPoint(cursorHoverPos).y + scrollDeltaY,
                        0);
                }
                else
                {
                    // Once the list fits, the drag ends, and the next drag captures a fresh
                    // offset.
                    scrolling = false;
                }
            }
            else
            {
                // Not scrolling anymore
                scrolling = false;
            }

            // Check if we should reset the scroll at the end
            if (visibilityGroupsParent.rect.height > scrollViewRect.rect.height)
            {
                // Header should be easy
                Vector3 newRootPos = headerPanelRect.transform.localPosition;
                // When the list overflows, the header stays pinned at local y 0 of its parent.
                newRootPos.y = 0;
                headerPanelRect.transform.localPosition = newRootPos;
            }
            else
            {
                // When the list fits, the header sits on the first group (child 1, as in the
                // in-place update). With no group it returns to the local origin.
                if (visibilityGroupsParent.childCount > 1)
                {
                    // First Group
                    Vector3 position = visibilityGroupsParent.GetChild(1).position;

                    headerPanelRect.transform.position = position;
                }
                else
                {
                    headerPanelRect.transform.localPosition = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Returns true when the expanded state differs from the cache. Example: cache [true,
        /// false] with groups expanded [true, true] updates index 1 and returns true; identical
        /// flags return false.
        /// </summary>
        bool CacheAndCheckSelected(List<VisibilityGroupSerializer> groups)
        {
            if (null == groups || groups.Count < 1)
            {
                if (null == selected || selected.Length < 1)
                {
                    // Empty or null input reports a change only the first time after a non-empty
                    // cache, when it clears the cache.
                    return false;
                }
                else
                {
                    selected = null;
                    return true;
                }
            }

            bool dirty = false;
            if (null == selected || selected.Length != groups.Count)
            {
                selected = new bool[groups.Count];
                // A new group count always counts as a change, even if every new flag matches the
                // fresh all-false array.
                dirty = true;
            }

            for (int i = 0; i < groups.Count; i++)
            {
                bool expanded = groups[i].GetExpanded();
                if (selected[i] != expanded)
                {
                    dirty = true;
                    selected[i] = expanded;
                }
            }

            return dirty;
        }
    }
}
