/*
 * Builds and refreshes a metadata inspection panel from serialized accordion data, and each frame
 * draws a hover cursor and drag-scrolls the content. UpdateAccordionData chooses one of four
 * outcomes: hide the panel, show the fallback graphics, rebuild every group and row from
 * templates, or restyle the existing groups. CacheAndCheckSelected remembers each group's
 * rowsVisible flag, so a change in expansion forces a rebuild. UpdateCursorData only stores the
 * latest cursor ray; Update projects it onto the panel plane, and UpdateScroll uses that point to
 * drag the group list while the data's scrolling flag is set. Init caches the header and
 * scroll-view RectTransforms that UpdateScroll reads, so it has to run before the first Update.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    internal sealed class InspectPanelVC : LegacyPanelVC
    {
        /// <summary>
        /// Last data passed to UpdateAccordionData, kept even when null; UpdateScroll reads its
        /// scrolling flag every frame.
        /// </summary>
        private AccordionUISerializer accordionUIdata;
        /// <summary>
        /// objectId of the panel currently built, or empty when none; comparing it with incoming
        /// data decides between a rebuild and a restyle.
        /// </summary>
        private string selectedObjectId;

        [SerializeField] private RectTransform accordionGroupsParent;
        [SerializeField] private GameObject headerPanel;
        [SerializeField] private TextMeshProUGUI headerText;
        [SerializeField] private GameObject cursorHoverObj;
        [SerializeField] private Image cursorHoverImage;
        [SerializeField] private Sprite openHoverCursorSprite;
        [SerializeField] private Sprite closedHoverCursorSprite;
        [SerializeField] private GameObject fallbackStateGraphics;
        [SerializeField] private GameObject vrui;
        [SerializeField] private GameObject scrollView;
        /// <summary>
        /// Cached in Init; its height is the visible window that the groups' content height is
        /// compared against to decide whether scrolling applies.
        /// </summary>
        private RectTransform scrollViewRect;
        public GameObject accordionGroupTemplate;
        public GameObject accordionRowTemplate;
        /// <summary>
        /// World point where the cursor ray meets the panel plane, recomputed each frame; it also
        /// serves as the drag reference for scrolling.
        /// </summary>
        private Vector3 cursorHoverPos;
        private const float minCursorDistance = 0.001F;
        private RectTransform headerPanelRect;

        private int centerGroupIndex;

        /// <summary>
        /// Latest cursor state from UpdateCursorData, consumed on the next Update.
        /// </summary>
        private bool showCursor;
        private Vector3 cursorRayStart;
        private Vector3 cursorRayDir;
        private float cursorSize;

        /// <summary>
        /// Row values longer than this are cut to this many characters plus "...", so a
        /// 200-character value is shown as 153 characters.
        /// </summary>
        private const int maxChars = 150;

        /// <summary>
        /// True while a drag is in progress; the frame that sets it also captures scrollDeltaY so
        /// the list does not jump under the cursor.
        /// </summary>
        private bool scrolling;
        private float scrollDeltaY;
        /// <summary>
        /// Per-group rowsVisible values from the previous update; null when the last data had no
        /// groups.
        /// </summary>
        private bool[] selected;

        /// <summary>
        /// The null checks let repeated Init calls reuse the cached components.
        /// </summary>
        public override void Init(PersonVC person)
        {
            base.Init(person);
            if (headerPanelRect == null)
            {
                headerPanelRect = headerPanel.GetComponent<RectTransform>();
            }
            if (scrollViewRect == null)
            {
                scrollViewRect = scrollView.GetComponent<RectTransform>();
            }
        }

        /// <summary>
        /// Removes only children that carry a VRUIAccordionGroup, so any other child of the parent,
        /// such as the one at index 0, survives. Unity destroys the objects at the end of the
        /// frame, so they stay children until then.
        /// </summary>
        private void ClearAccordionData()
        {
            foreach (Transform groupTransform in accordionGroupsParent)
            {
                VRUIAccordionGroup accordionGroup = groupTransform.GetComponent<VRUIAccordionGroup>();
                if (accordionGroup != null)
                {
                    UnityEngine.Object.Destroy(accordionGroup.gameObject);
                }
            }
        }
        public void UpdateAccordionData(AccordionUISerializer accordionUI)
        {
            accordionUIdata = accordionUI;
            // Runs before any early return, so the expansion cache always matches the latest data;
            // null data clears it.
            bool accordionChanged = CacheAndCheckSelected(accordionUIdata?.groups);
            // With no data or no objectId, selectedObjectId is cleared so the next valid object
            // always rebuilds. The fallback shows only when objectNotSupported is set; otherwise
            // the whole VRUI is hidden.
            if (accordionUIdata == null || string.IsNullOrEmpty(accordionUIdata.objectId))
            {
                selectedObjectId = "";
                if (accordionUIdata != null && accordionUIdata.objectNotSupported)
                {
                    ShowVRUI(true);
                    ShowFallbackState(true);
                    return;
                }
                ShowVRUI(false);
                return;
            }
            // A known object that is not supported shows the fallback, but selectedObjectId is
            // kept.
            if (accordionUIdata.objectNotSupported)
            {
                ShowVRUI(true);
                ShowFallbackState(true);
                return;
            }
            // Rebuilds when the object changed or any group's expansion changed. For example, the
            // same object with group 2 newly opened still rebuilds, because CacheAndCheckSelected
            // reported the change.
            if (selectedObjectId != accordionUIdata.objectId || accordionChanged)
            {
                ShowFallbackState(false);
                ShowVRUI(true);
                //Rebuild UI from data
                ClearAccordionData();
                // A rebuilt list always starts scrolled to the top.
                ResetScroll();
                selectedObjectId = accordionUIdata.objectId;
                headerText.text = accordionUIdata.name;
                for (int i = 0; i < accordionUIdata.groups.Count; i++)
                {
                    AccordionGroupSerializer group = accordionUIdata.groups[i];
                    // Groups are appended under accordionGroupsParent in data order, after its
                    // existing first child; the restyle branch relies on this ordering.
                    VRUIAccordionGroup accordionGroup = Instantiate(accordionGroupTemplate, accordionGroupsParent).GetComponent<VRUIAccordionGroup>();
                    accordionGroup.gameObject.SetLayerRecursively(inheritedLayer);
                    // Passes the serialized groupIndex, not the loop index, so events from this
                    // group carry the data's own index.
                    accordionGroup.Init(person.id, group.groupIndex, inheritedLayer);
                    accordionGroup.SetHeaderText(group.name);
                    accordionGroup.ToggleAccordion(group.rowsVisible);
                    accordionGroup.ToggleButtonHighlight(group.buttonHighlight);
                    accordionGroup.ToggleHeaderHighlight(group.headerHighlight);
                    for (int j = 0; j < group.rows.Count; j++)
                    {
                        AccordionRowSerializer row = group.rows[j];
                        // Rows go under the group's body, so ToggleAccordion shows or hides them
                        // together.
                        VRUIAccordionRow accordionRow = Instantiate(accordionRowTemplate, accordionGroup.body).GetComponent<VRUIAccordionRow>();
                        accordionRow.gameObject.SetLayerRecursively(inheritedLayer);
                        accordionRow.Init(person.id, group.groupIndex);
                        string val = row.value;
                        if (val.Length > maxChars)
                        {
                            val = row.value.Substring(0, maxChars) + "...";
                        }
                        accordionRow.SetRowData(row.name, val);
                    }
                }
            }
            else
            {
                // Same object and unchanged expansion: only the highlight and visibility styling
                // of the existing groups is updated.
                ShowVRUI(true);
                ShowFallbackState(false);
                //Update existing accordion groups
                for (int i = 0; i < accordionUIdata.groups.Count; i++)
                {
                    AccordionGroupSerializer group = accordionUIdata.groups[i];
                    // Child 0 of the parent is not a group, so group i sits at child 1+i, matching
                    // the build order; children without the component are skipped.
                    VRUIAccordionGroup accordionGroup = accordionGroupsParent.GetChild(1+i).GetComponent<VRUIAccordionGroup>();
                    if(accordionGroup != null)
                    {
                        accordionGroup.ToggleAccordion(group.rowsVisible);
                        accordionGroup.ToggleButtonHighlight(group.buttonHighlight);
                        accordionGroup.ToggleHeaderHighlight(group.headerHighlight);
                    }
                }
            }
        }
        
        /// <summary>
        /// Moves the list back to local y 0 and keeps x and z.
        /// </summary>
        private void ResetScroll()
        {
            Vector3 position = accordionGroupsParent.localPosition;
            position.y = 0f;
            accordionGroupsParent.localPosition = position;
        }

        /// <summary>
        /// Only stores the values; the visuals are applied in Update.
        /// </summary>
        internal void UpdateCursorData(bool showVRUICursor, Vector3 rayStart, 
            Vector3 rayDir, float size)
        {
            showCursor = showVRUICursor;
            cursorRayStart = rayStart;
            cursorRayDir = rayDir;
            cursorSize = size;
        }

        /// <summary>
        /// Toggles only on a real state change; a missing vrui is ignored.
        /// </summary>
        private void ShowVRUI(bool show)
        {
            if (vrui != null && vrui.activeSelf != show)
            {
                vrui.SetActive(show);
            }
        }

        /// <summary>
        /// Showing the fallback recenters this panel and the VRUI on their parents and resets
        /// scroll. The header and scroll view are always set opposite to the fallback graphics.
        /// </summary>
        private void ShowFallbackState(bool show)
        {
            if(show)
            {
                transform.localPosition = Vector3.zero;
                vrui.transform.localPosition = Vector3.zero;
                ResetScroll();
            }

            fallbackStateGraphics.SetActive(show);

            headerPanel.SetActive(!show);
            scrollView.SetActive(!show);
        }

        public void UpdateCursorVisualization(bool showVRUICursor, Vector3 cursorRayStart,
            Vector3 cursorRayDir, float cursorSize)
        {
            if (!showVRUICursor)
            {
                cursorHoverObj.SetActive(false);
                return;
            }
            // Plane through the panel's position, facing along its forward axis.
            Plane plane = new Plane(transform.forward, transform.position);
            Ray ray = new Ray(cursorRayStart, cursorRayDir);
            float dist = 0f;
            plane.Raycast(ray, out dist);
            // The hit distance is divided by person.scale before stepping along the ray; a
            // distance of 2 at scale 2 places the cursor 1 unit along cursorRayDir.
            cursorHoverPos = (cursorRayStart + dist/person.scale * cursorRayDir);
            cursorHoverObj.SetActive(showVRUICursor);
            cursorHoverObj.transform.position = cursorHoverPos;
            // Below 0.5 the open sprite shrinks as size grows (0.2 gives scale 0.8). At 0.5 or
            // above, the closed sprite is used at a fixed 0.5, so the scale meets at 0.5 without a
            // jump.
            if (cursorSize < 0.5f)
            {
                cursorHoverObj.transform.localScale = Vector3.one * (1f-cursorSize);
                cursorHoverImage.sprite = openHoverCursorSprite;
                return;
            }
            cursorHoverObj.transform.localScale = Vector3.one * 0.5f;
            cursorHoverImage.sprite = closedHoverCursorSprite;
        }

        /// <summary>
        /// The cursor is updated first, so UpdateScroll drags with this frame's cursorHoverPos.
        /// </summary>
        private void Update()
        {
            UpdateCursorVisualization(showCursor, cursorRayStart, cursorRayDir, cursorSize);
            UpdateScroll();
        }

        private void UpdateScroll()
        {
            if (accordionUIdata != null && accordionUIdata.scrolling)
            {
                // Dragging applies only when the groups are taller than the visible window.
                if (accordionGroupsParent.rect.height > scrollViewRect.rect.height)
                {
                    // On the first frame of a drag, stores the offset between the list's y and the
                    // cursor's y in the parent's space; later frames set list y to cursor y plus
                    // that offset. For example, list 0.2 and cursor 0.5 give -0.3, and moving the
                    // cursor to 0.6 puts the list at 0.3.
                    if (!scrolling)
                    {
                        scrolling = true;
                        scrollDeltaY = accordionGroupsParent.localPosition.y -
                            accordionGroupsParent.parent.InverseTransformPoint(cursorHoverPos).y;
                    }

                    accordionGroupsParent.localPosition = new Vector3(0f,
                        (accordionGroupsParent.parent.InverseTransformPoint(cursorHoverPos).y + scrollDeltaY), 0f);
                }
                else
                {
                    // Clearing the flag makes the next drag recapture its offset.
                    scrolling = false;
                }
            }
            else
            {
                scrolling = false;
            }

            // When the content overflows, the header is pinned at local y 0. Otherwise it follows
            // the first group (child 1) in world space, or returns to its anchor when there are no
            // groups.
            if (accordionGroupsParent.rect.height > scrollViewRect.rect.height)
            {
                Vector3 position = headerPanelRect.transform.localPosition;
                position.y = 0f;
                headerPanelRect.transform.localPosition = position;
            }
            else
            {
                if (accordionGroupsParent.childCount > 1)
                {
                    Vector3 position = accordionGroupsParent.GetChild(1).position;
                    headerPanelRect.transform.position = position;
                }
                else
                {
                    headerPanelRect.anchoredPosition = Vector2.zero;
                }
            }
        }

        /// <summary>
        /// Returns true when the group count or any rowsVisible differs from the cache, and updates
        /// the cache. Null or empty groups return true only if the cache had entries, then clear
        /// it. The first call with groups always returns true because a new array is made.
        /// </summary>
        private bool CacheAndCheckSelected(List<AccordionGroupSerializer> groups)
        {
            if (groups == null || groups.Count < 1)
            {
                if (selected == null || selected.Length < 1)
                    return false;
                selected = null;
                return true;
            }
            bool result = false;
            if (selected == null || selected.Length != groups.Count)
            {
                selected = new bool[groups.Count];
                result = true;
            }

            for(int i = 0; i < groups.Count; ++i)
            {
                bool val = groups[i].rowsVisible;
                if(selected[i] != val)
                {
                    result = true;
                    selected[i] = val;
                }
            }
            return result;
        }
    }
}
