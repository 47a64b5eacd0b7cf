/*
 * Runs the horizontal scroll state machine for a portfolio mode's item list. Input arrives as
 * ScrollCmd values (drag, drag release, page button down and up), and Update advances throwing,
 * paging or held-button scrolling each frame. The result is written to scrollData.scroll, and
 * UpdateNetwork is called only when that value changes. The scroll limits are not known here:
 * RefreshConstraints asks over the GET_SCROLL_PARAMS channel whenever the item count may have
 * changed. Subclasses fill the list through RefreshItems and AddItem, and UPDATE_ITEM messages
 * change per-item transform and layer data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public abstract class PortfolioScrollController : PortfolioModeController
    {
        /// <summary>
        /// Serves two purposes. It sets how far scrolling may overshoot 0 and maxScroll, and it
        /// sets the friction base: Friction(1) multiplies velocity by 0.9 and Friction(4) by 0.6.
        /// </summary>
        const float kPadScroll = 0.1f;
        const float kPageScrollDelay = 0.25f;
        const float kPageScrollRate = 1f;
        const float kPageRate = 4f;

        private Port.Msg.Router.Channel<Portfolio.ScrollRequest> scrollParamsChannel;

        private float dragToScroll; // The scroll value directly corrolated with dragging input, uncorrected for impossible values

        private float velocity; // Current scroll potential (While Dragging)
        private float scrollRate; // Current scroll rate (when paging button is down)
        private float pageButtonDownTime; // How long ago did you press the button?
        private float targetScroll; // Target scroll value set of paging
        private float pageRate; // Rate of paging

        private float maxScroll; // Max scroll for this item
        private bool constraintsDirty; // Do we need new values from the scroll constraint server?

        private ScrollControllerState scrollControllerState = ScrollControllerState.Idle;
        private PortfolioScrollSerializer _scrollData = new PortfolioScrollSerializer();

        protected Dictionary<string, PortfolioItemSerializer> itemLookup = new Dictionary<string, PortfolioItemSerializer>();

        /// <summary>
        /// The lower padded edge stays at -0.1. The upper edge starts at 0.1 and becomes maxScroll
        /// + 0.1 once a scroll request is answered.
        /// </summary>
        private float paddedMinScroll = -kPadScroll;
        private float paddedMaxScroll = kPadScroll;
        private float pageScrollStepSize = 1f;
        private float pageScrollPageSize = 1f;

        protected readonly Port.Parse.StringFilter filter = new Port.Parse.StringFilter();


        public override PortfolioModeSerializer modeData
        {
            get { return scrollData; }
        }

        protected virtual PortfolioScrollSerializer scrollData
        {
            get { return _scrollData; }
        }

        protected virtual List<PortfolioItemSerializer> items
        {
            get
            {
                return scrollData.items;
            }
        }

        /// <summary>
        /// These are the states that a new drag or page press may take over. The pending and
        /// held-scrolling states are excluded, so a drag while a page button is held is ignored.
        /// </summary>
        private bool interuptableState
        {
            get
            {
                return scrollControllerState == ScrollControllerState.Idle ||
                    scrollControllerState == ScrollControllerState.Throwing ||
                    scrollControllerState == ScrollControllerState.Paging;
            }
        }

        enum ScrollControllerState
        {
            Idle,
            Dragging,
            Throwing,
            PageForwardPending,
            PageBackPending,
            Paging,
            Scrolling
        }

        public PortfolioScrollController(PlayerController player, OnUpdateNetwork update) : base(player, update)
        {
            // The keys depend on the subclass's type. The call to Refresh runs the subclass's
            // RefreshItems before the subclass constructor body, although subclass field
            // initializers have already run.
            scrollParamsChannel = port.msg.GetChannel<Portfolio.ScrollRequest>(Portfolio.GetEventKey(player.Id, type, Portfolio.Events.GET_SCROLL_PARAMS));
            port.msg.Add<Portfolio.UpdateItemArgs>(Portfolio.GetEventKey(player.Id, type, Portfolio.Events.UPDATE_ITEM), OnUpdateItem);

            Refresh();
        }

        public override void OnDestroy()
        {
            port.msg.Remove<Portfolio.UpdateItemArgs>(Portfolio.GetEventKey(player.Id, type, Portfolio.Events.UPDATE_ITEM), OnUpdateItem);
        }

        // Add to dragToScroll every frame, and set it to scroll when touches are outside of boundaries
        void Drag(float f)
        {
            // dragToScroll accumulates the raw finger movement. BoundsCheck then maps it to a
            // rubber-banded position, and the network is updated only if the shown scroll actually
            // moved.
            if (scrollControllerState == ScrollControllerState.Dragging || interuptableState)
            {
                scrollControllerState = ScrollControllerState.Dragging;
                dragToScroll += f;
                if (UpdateRawScrollVal(BoundsCheck(dragToScroll)))
                {
                    UpdateNetwork();
                }
            }
        }

        void Throw(float velocity)
        {
            // A nonzero release velocity hands control to UpdateThrow on every frame. A zero
            // velocity goes straight to Idle, which Update does not process.
            scrollControllerState = velocity == 0 ? ScrollControllerState.Idle : ScrollControllerState.Throwing;
            this.velocity = velocity;
        }

        public void ScrollCmd(Portfolio.ScrollCmd cmd)
        {
            switch (cmd.type)
            {
                case Portfolio.ScrollCmdType.Drag:
                    Drag(cmd.value);
                    break;
                case Portfolio.ScrollCmdType.DragStop:
                    Throw(cmd.value);
                    break;
                case Portfolio.ScrollCmdType.PageForwardDown:
                    PageForwardDown();
                    break;
                case Portfolio.ScrollCmdType.PageForwardUp:
                    PageForwardUp();
                    break;
                case Portfolio.ScrollCmdType.PageBackwardsDown:
                    PageBackwardsDown();
                    break;
                case Portfolio.ScrollCmdType.PageBackwardsUp:
                    PageBackwardsUp();
                    break;
            }
        }

        public override bool ReadyForText()
        {
            return true;
        }

        public override void OnText(string txt)
        {
            // The spoken text is stored for sync and becomes the filter pattern. Subclasses then
            // react, and Refresh clears and rebuilds the list against the new pattern.
            scrollData.voiceTxt = txt;
            filter.pattern = txt;
            FilterPatternChanged();
            Refresh();
        }

        protected virtual void FilterPatternChanged()
        {
        }

        private bool UpdateRawScrollVal(float scroll)
        {
            // The returned flag lets callers skip UpdateNetwork when the position is unchanged.
            bool updateNetwork = scrollData.scroll != scroll;
            scrollData.scroll = scroll;
            return updateNetwork;
        }

        bool UpdateThrow()
        {
            // Each frame moves by velocity times deltaTime, then applies friction. For example,
            // velocity 2 at deltaTime 0.02 moves by 0.04 and leaves velocity at 1.8.
            float newScroll = scrollData.scroll;
            if (velocity != 0)
            {
                newScroll += velocity * Time.deltaTime;
                Friction(1);
            }

            // float.MaxValue marks that the position is still inside the padded range.
            float bounceScroll = float.MaxValue;
            if (newScroll > paddedMaxScroll)
            {
                bounceScroll = paddedMaxScroll;
            }
            else if (newScroll < paddedMinScroll)
            {
                bounceScroll = paddedMinScroll;
            }
            if (bounceScroll != float.MaxValue)
            {
                // Past an edge, a moving throw loses velocity faster (×0.6 per frame). Once
                // velocity has snapped to zero, AutoScroll eases the position back to the padded
                // edge.
                if (velocity != 0)
                {
                    // If we've thrown, let the out of bounds scroll position decay
                    Friction(4);
                }
                else
                {
                    // Catch our item up to the bounce
                    newScroll = AutoScroll(newScroll, bounceScroll);
                }
            }

            return UpdateRawScrollVal(newScroll);
        }

        bool UpdateScrolling()
        {
            // A held page button scrolls continuously but is clamped to the unpadded range 0 to
            // maxScroll, so no overscroll happens here.
            if (scrollRate == 0) return false;
            float newScroll = scrollData.scroll + scrollRate * Time.deltaTime;

            if (scrollRate > 0)
            {
                newScroll = Mathf.Min(newScroll, maxScroll);
            }
            else if (scrollRate < 0)
            {
                newScroll = Mathf.Max(newScroll, 0);
            }
            return UpdateRawScrollVal(newScroll);
        }

        // Catches up the current scroll position to the paging position
        bool UpdatePaging()
        {
            float newScroll = scrollData.scroll;

            // The move is capped so it never passes targetScroll. The frame that lands on the
            // target returns true, and the following frame falls through to the else branch and
            // goes Idle. A pageRate whose sign points away from the target also ends paging at
            // once.
            if (newScroll < targetScroll && pageRate > 0) // Scroll Right
            {
                newScroll += pageRate * Time.deltaTime;
                if (newScroll > targetScroll)
                {
                    newScroll = targetScroll;
                }
                return UpdateRawScrollVal(newScroll);
            }
            else if (newScroll > targetScroll && pageRate < 0) // Scroll left
            {
                newScroll += pageRate * Time.deltaTime;
                if (newScroll < targetScroll)
                {
                    newScroll = targetScroll;
                }
                return UpdateRawScrollVal(newScroll);
            }
            else
            {
                scrollControllerState = ScrollControllerState.Idle; // We've reached out destination
            }
            return false;
        }


        // Update is called from the subcontroller
        public override void Update()
        {
            // Constraints are refreshed first so that every branch uses the current limits.
            bool updateNetwork = false;

            RefreshConstraints();

            switch (scrollControllerState)
            {
                case ScrollControllerState.Dragging:
                    // Drag already pushed its own updates when the input arrived, so there is
                    // nothing to advance here.
                    return; // Don't update the network when we don't need to;
                case ScrollControllerState.Throwing:
                    updateNetwork = UpdateThrow();
                    break;
                case ScrollControllerState.PageForwardPending:
                    // Holding a page button longer than 0.25 seconds switches to continuous
                    // scrolling at one page per second (kPageScrollRate × page size). Releasing it
                    // sooner is handled as a single page step.
                    if (Time.time - pageButtonDownTime > kPageScrollDelay)
                    {
                        scrollControllerState = ScrollControllerState.Scrolling;
                        RefreshConstraints();
                        scrollRate = kPageScrollRate * pageScrollPageSize;
                    }
                    break;
                case ScrollControllerState.PageBackPending:
                    if (Time.time - pageButtonDownTime > kPageScrollDelay)
                    {
                        scrollControllerState = ScrollControllerState.Scrolling;
                        scrollRate = -kPageScrollRate * pageScrollPageSize;
                    }
                    break;
                case ScrollControllerState.Scrolling:
                    updateNetwork = UpdateScrolling();
                    break;
                case ScrollControllerState.Paging:
                    updateNetwork = UpdatePaging();
                    break;
            }
            if (updateNetwork)
            {
                // Resyncing the drag accumulator makes the next drag start from the position
                // reached by throwing or paging, not from the last drag value.
                dragToScroll = scrollData.scroll;
                UpdateNetwork();
            }
        }

        // Rubber-banding style scrolling when touch inputs are outside of the available list size
        float AutoScroll(float current, float destination)
        {
            // Each frame covers a share of the remaining distance equal to deltaTime × 10, for
            // example 20% at deltaTime 0.02. Within 0.01 of the destination it snaps there, so the
            // easing finishes.
            float now = Mathf.Lerp(current, destination, Time.deltaTime * 10);
            if (Mathf.Abs(destination - now) < 0.01f)
            {
                return destination;
            }
            return now;
        }

        void Friction(float scale)
        {
            // The factor is 1 - 0.1 × scale. A velocity below 0.01 snaps to 0, which ends the
            // throw's motion and lets bounce-back start.
            velocity *= 1 - kPadScroll * scale;
            if (Mathf.Abs(velocity) < 0.01f)
            {
                velocity = 0;
            }
        }

        float BoundsCheck(float scroll)
        {
            // Only the part beyond a padded edge is compressed, using ConstraintForBounds. For
            // example, dragging 0.5 past the lower edge shows as about 0.1 past it (-0.2 in
            // total), while positions inside the range pass through unchanged.
            float minDiff = paddedMinScroll - scroll;
            float maxDiff = scroll - paddedMaxScroll;
            float max = 0.05f;
            if (minDiff > 0)
            {
                scroll = paddedMinScroll - ConstraintForBounds(max, minDiff);
            }
            else if (maxDiff > 0)
            {
                scroll = paddedMaxScroll + ConstraintForBounds(max, maxDiff);
            }
            return scroll;
        }

        protected virtual void Refresh()
        {
            // A non-empty list is wiped and the scroll is reset to 0 in Idle before rebuilding. An
            // empty list skips the reset, and AddItem then marks constraints dirty for each new
            // item.
            bool clear = items.Count > 0;
            if (clear)
            {
                constraintsDirty = true;
                items.Clear();
                itemLookup.Clear();
                scrollData.scroll = dragToScroll = 0;
                scrollControllerState = ScrollControllerState.Idle;
            }
            // The network is updated if RefreshItems reports a change or if old items were
            // cleared.
            if (RefreshItems() || clear)
            {
                UpdateNetwork();
            }
        }

        protected abstract bool RefreshItems(); // Will be called when Portfolio toggles on/off, and if appropriate when data changes.

        // Logarithmic scroll feel for boundaries
        static float ConstraintForBounds(float max, float diff)
        {
            // This is zero when diff is 0, because log10(0.1) is -1. After that it grows by max
            // (0.05) for each tenfold growth of diff relative to max, so large overdrags show only
            // a small offset.
            return max * (1 + Mathf.Log10(kPadScroll + diff / max));
        }

        void PageForwardDown()
        {
            // The press time is recorded so Update can tell a tap (one page) from a hold
            // (continuous scroll). The scroll rate is zeroed until the hold is confirmed.
            if (interuptableState)
            {
                scrollControllerState = ScrollControllerState.PageForwardPending;
                scrollRate = 0;
                pageButtonDownTime = Time.time;
            }
        }

        void PageBackwardsDown()
        {
            if (interuptableState)
            {
                scrollControllerState = ScrollControllerState.PageBackPending;
                scrollRate = 0;
                pageButtonDownTime = Time.time;
            }
        }

        void PageForwardUp()
        {
            if (scrollControllerState == ScrollControllerState.PageForwardPending)
            {
                PageForward();
            }
            else if (scrollControllerState == ScrollControllerState.Scrolling && scrollRate > 0)
            {
                RefreshConstraints();
                float current = scrollData.scroll;
                // Releasing after continuous scrolling finishes on the next step boundary ahead,
                // at the same rate. For example, with step 0.3 and current 0.7, ceil(2.33) × 0.3
                // gives 0.9, capped at maxScroll.
                targetScroll = Mathf.Min(Mathf.Ceil(current / pageScrollStepSize) * pageScrollStepSize, maxScroll);
                scrollControllerState = ScrollControllerState.Paging;
                pageRate = scrollRate;
            }
        }

        void PageBackwardsUp()
        {
            if (scrollControllerState == ScrollControllerState.PageBackPending)
            {
                PageBackwards();
            }
            else if (scrollControllerState == ScrollControllerState.Scrolling && scrollRate < 0)
            {
                RefreshConstraints();
                float current = scrollData.scroll;
                // The backward version rounds down instead. With step 0.3 and current 0.7 the
                // target is 0.6, and it is never below 0.
                targetScroll = Mathf.Max(Mathf.Floor(current / pageScrollStepSize) * pageScrollStepSize, 0);
                scrollControllerState = ScrollControllerState.Paging;
                pageRate = scrollRate;
            }
        }

        void PageForward()
        {
            RefreshConstraints();
            // The current position is first snapped to the nearest step, then advanced one page at
            // four pages per second. For example, with step 0.3, page 0.9 and scroll 0.32, it
            // snaps to 0.3 and targets 1.2, capped at maxScroll.
            float current = Mathf.Round(scrollData.scroll / pageScrollStepSize) * pageScrollStepSize;
            targetScroll = Mathf.Min(current + pageScrollPageSize, maxScroll);
            scrollControllerState = ScrollControllerState.Paging;
            pageRate = kPageRate * pageScrollPageSize;
        }

        void PageBackwards()
        {
            RefreshConstraints();
            float current = Mathf.Round(scrollData.scroll / pageScrollStepSize) * pageScrollStepSize;
            // Mirrors PageForward, with the target floored at 0 and a negative rate so
            // UpdatePaging moves left.
            targetScroll = Mathf.Max(current - pageScrollPageSize, 0);
            scrollControllerState = ScrollControllerState.Paging;
            pageRate = -kPageRate * pageScrollPageSize;
        }

        // Step-ladder check stream of constraints from scroll physics server
        void RefreshConstraints()
        {
            // The answer is read straight after Send returns. If no responder set answered, the
            // flag stays dirty and the request repeats on the next Update, and the earlier limits
            // stay in use meanwhile.
            if (constraintsDirty)
            {
                Portfolio.ScrollRequest req = new Portfolio.ScrollRequest(items.Count);
                scrollParamsChannel.Send(req);
                if (req.answered)
                {
                    maxScroll = req.maxScroll;
                    paddedMaxScroll = req.maxScroll + kPadScroll;
                    pageScrollPageSize = req.pageSize;
                    pageScrollStepSize = req.pageStep;
                    constraintsDirty = false;
                }
            }
        }


        //---------
        // items and actions

        protected virtual bool AddItem(string id, string srcid, string name, string thumbId, string thumbAssetId, Portfolio.ItemType type, int typeFlags)
        {
            // Acts as an upsert keyed by id. A new id is appended at the end and marks constraints
            // dirty because the count changed. An existing id keeps its position and only has its
            // fields overwritten. In both cases layerKey and transform are cleared, and the method
            // always reports a change.
            PortfolioItemSerializer item;
            if (!itemLookup.TryGetValue(id, out item))
            {
                itemLookup[id] = item = new PortfolioItemSerializer();
                items.Add(item);
                item.id = id;
                constraintsDirty = true;
            }
            item.srcid = srcid;
            item.name = name;
            item.thumbId = thumbId;
            item.assetThumbnailId = thumbAssetId;
            item.type = (int)type;
            item.typeFlags = typeFlags;
            item.layerKey = null;
            item.transform = null;
            return true;
        }

        void OnUpdateItem(Portfolio.UpdateItemArgs args)
        {
            // An unknown id only logs and returns without a network update. Every other path,
            // including unrecognized update types, ends in UpdateNetwork.
            PortfolioItemSerializer item = null;
            if (!itemLookup.TryGetValue(args.itemId, out item))
            {
                Debug.LogError("Trying to serialize item that does not exist. Item id: " + args.itemId);
                return;
            }

            switch (args.itemUpdateType)
            {
                case Portfolio.ItemUpdateType.TRANSFORM:
                {
                    // TRANSFORM copies the fields into the item's own serializer, creating one on
                    // first use, so args.transform must be non-null for this type.
                    if (item.transform == null)
                    {
                        item.transform = new TransformSerializer();
                    }
                    item.transform.position = args.transform.position;
                    item.transform.rotation = args.transform.rotation;
                    item.transform.scale = args.transform.scale;
                    break;
                }
                case Portfolio.ItemUpdateType.RESET_TRANSFORM:
                {
                    item.transform = null;
                    item.layerKey = null;
                    break;
                }
                case Portfolio.ItemUpdateType.LAYER_JUMP:
                {
                    item.layerKey = args.layerKey;
                    break;
                }
                default:
                {
                    break;
                }
            }
            
            UpdateNetwork();
        }

        protected virtual void RemoveItem(string id)
        {
            // Unknown ids are ignored. A removal marks constraints dirty because the item count
            // changed.
            PortfolioItemSerializer item = FindItem(id);
            if (item != null)
            {
                constraintsDirty = true;
                items.Remove(item);
                itemLookup.Remove(item.id);
            }
        }

        protected PortfolioItemSerializer FindItem(string id)
        {
            PortfolioItemSerializer item;
            if (itemLookup.TryGetValue(id, out item))
            {
                return item;
            }
            return null;
        }

        public PortfolioItemSerializer GetItemData(string itemId)
        {
            // Null and empty ids return null before the lookup, which matters because a Dictionary
            // lookup throws on a null key.
            if (string.IsNullOrEmpty(itemId))
            {
                return null;
            }
            else
            {
                return FindItem(itemId);
            }
        }
    }
}
