/*
 * The view side of a scrolling portfolio mode. It lays items out in a grid that fills each column
 * top to bottom before starting the next, and it shifts the item holder along X by the synced
 * scroll value. When enabled for a person, it answers that person's GET_SCROLL_PARAMS requests for
 * this mode with the maximum scroll, step and page size derived from the window width and column
 * spacing. Init must supply the scrollable and the window transform before layout or scroll
 * requests run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public class PortfolioScrollVC : PortfolioItemModeVC
    {
        const float kBoundaryEpsilon = 1.5259022e-05f; // Very small number, near float math error

        [Header("Variables")]
        [SerializeField]
        private Portfolio.Mode _type;
        [SerializeField]
        protected float rowSpacing;
        [SerializeField]
        protected float colSpacing;
        [SerializeField]
        protected float tileScale = 1f;
        [SerializeField]
        protected int rows;

        protected PortfolioScrollable scrollable;
        private Transform windowT;
        protected Dictionary<string, PortfolioItemVC> itemLookup = new Dictionary<string, PortfolioItemVC>();
        protected bool updatedFlag = false;

        public override Portfolio.Mode type
        {
            get { return _type; }
        }

        public void Init(PortfolioScrollable scrollable, Transform windowT)
        {
            this.scrollable = scrollable;
            this.windowT = windowT;
        }

        public override Portfolio.ModeButtons buttons
        {
            get
            {
                // ScrollLeft appears once the holder is past 0, and ScrollRight while it is short
                // of the maximum. The epsilon keeps float error at either edge from showing a
                // button that would do nothing.
                return (itemHolder.localPosition.x < kBoundaryEpsilon ? 0 : Portfolio.ModeButtons.ScrollLeft) |
                    (itemHolder.localPosition.x < MaxScroll(itemLookup.Count) - kBoundaryEpsilon ? Portfolio.ModeButtons.ScrollRight : 0);
            }
        }

        void OnEnable()
        {
            if (person != null)
            {
                // Registration happens only when a person is set. It answers the controller that
                // uses the same person id and mode in its key.
                port.msg.Add<Portfolio.ScrollRequest>(Portfolio.GetEventKey(person.id, type, Portfolio.Events.GET_SCROLL_PARAMS), MaxScrollRequest);
            }
        }

        void OnDisable()
        {
            if (person != null)
            {
                port.msg.Remove<Portfolio.ScrollRequest>(Portfolio.GetEventKey(person.id, type, Portfolio.Events.GET_SCROLL_PARAMS), MaxScrollRequest);
            }
        }

        public override void UpdateData(Port.ISerializer newData)
        {
            // The data must be a PortfolioScrollSerializer. The synced scroll value is used
            // directly as the holder's local X.
            PortfolioScrollSerializer data = newData as PortfolioScrollSerializer;
            SyncItems(data.items);
            SetVoiceText(data.voiceTxt);
            if (itemHolder.localPosition.x != data.scroll)
            {
                Vector3 v = itemHolder.localPosition;
                v.x = data.scroll;
                itemHolder.localPosition = v;
            }
        }

        void OnDestroy()
        {
            foreach (var kvp in itemLookup)
            {
                kvp.Value.DeInit();
            }
        }

        protected virtual void SyncItems(List<PortfolioItemSerializer> items)
        {
            // Flipping a bool each pass means flags never need clearing. Any view whose flag did
            // not follow this flip was not in the new list.
            updatedFlag = !updatedFlag; // Simple Mark and Sweep to remove items. If the updatedFlag matches, the item has been updated
            int r = 0;
            int c = 0;
            float offset = ColOffset(items.Count);
            // Items filled along the X axis, so c is the X axis
            float vertOffset = (rowSpacing * ((Cols(items.Count) <= 1 ? items.Count : rows) - 1)) / 2.0f;
            for (int i = 0; i < items.Count; i++)
            {
                PortfolioItemSerializer item = items[i];
                PortfolioItemVC itemScript = null;
                if (!itemLookup.TryGetValue(item.id, out itemScript))
                {
                    itemScript = CreateItem(item);
                    itemScript.Init(person, portalLayer, type, item, scrollable);
                    itemLookup[item.id] = itemScript;
                }

                // Rows fill first, then columns step toward negative X starting at offset. With 3
                // rows, item index 4 lands in column 1, row 1.
                itemScript.homePosition = new Vector3(offset - (c * colSpacing), vertOffset - (r * rowSpacing), 0);
                itemScript.transform.localScale = Vector3.one * tileScale;
                itemScript.updateFlag = updatedFlag;
                itemScript.UpdateData(item);
                r++;
                if (r >= rows)
                {
                    r = 0;
                    c++;
                }
            }

            // Values are copied to a list because removing from the dictionary while enumerating
            // it would throw.
            List<PortfolioItemVC> items2 = new List<PortfolioItemVC>(itemLookup.Values);
            foreach (var item in items2)
            {
                if (item.updateFlag != updatedFlag)
                {
                    itemLookup.Remove(item.id);
                    item.DeInit();
                    Object.Destroy(item.gameObject);
                }
            }
        }

        protected float ColOffset(int count)
        {
            // Counts the whole columns that fit in the window width and centers the grid only
            // across those. For example, with window 3, spacing 1 and two columns filled, the
            // offset is 0.5.
            int partialCols = Mathf.FloorToInt(windowT.localScale.x / colSpacing);
            int nonScrolling = Mathf.Min(Cols(count), partialCols);
            return 0.5f * colSpacing * Mathf.Max(0, nonScrolling - 1);
        }

        protected int Cols(int count)
        {
            // This is ceiling division, so 7 items in 3 rows need 3 columns.
            return (count + rows - 1) / rows;
        }

        protected float MaxScroll(int count)
        {
            // The width spanned by all columns, minus the part already visible through centering.
            // For example, with 5 columns, spacing 1 and window 3, the offset is 1, giving 4 - 2 =
            // 2.
            return (colSpacing * (Cols(count) - 1)) - (ColOffset(count) * 2);
        }


        void MaxScrollRequest(Portfolio.ScrollRequest sr)
        {
            sr.answered = true;
            sr.maxScroll = MaxScroll(sr.count);
            sr.pageStep = colSpacing;
            // A page is the number of whole visible columns times the column spacing, so a page
            // step never cuts a column.
            sr.pageSize = Mathf.Floor(windowT.localScale.x / colSpacing) * colSpacing;
        }

    }
}
