/*
 * Reports cursor focus on a switch to the space: holding the cursor on it sends focused true and
 * leaving sends focused false, along with its current value and active state, as a
 * "camBtn_<switchId>" message addressed by space and content id. Init must run first to set those
 * ids.
 */
using Port;
using UnityEngine;

namespace Wild
{
    public class SpaceObjectSwitchable : Switchable
    {
        protected Port.Content content;

        /// <summary>
        /// Empty when no content has been set.
        /// </summary>
        protected string spaceObjectId { get { return (this.content != null) ? this.content.id : ""; } }
        public string switchId { get; private set; }
        protected string spaceId = "";

        protected override string facetId {
            get {
                return null;
            }
        }

        public virtual void Init(string spaceId, Port.Content content, SwitchVC.SwitchType type, string switchId)
        {
            Init(type);
            this.spaceId = spaceId;
            this.content = content;
            this.switchId = switchId;
        }

        /// <summary>
        /// Both cursor handlers return true after the base call and the message.
        /// </summary>
        public override bool OnCursorHold(CursorController cursor)
        {
            base.OnCursorHold(cursor);
            UpdateView(cursor.player.Id, true);
            return true;
        }

        public override bool OnCursorExit(CursorController cursor)
        {
            base.OnCursorExit(cursor);
            UpdateView(cursor.player.Id, false);
            return true;
        }

        private void UpdateView(string personId, bool focused)
        {
            SwitchSerializer data = new SwitchSerializer();
            data.value = this.switchValue;
            data.active = this.isActive;
            data.focused = focused;

            SendSpaceMessage(spaceId, spaceObjectId, $"camBtn_{switchId}", data);
        }
    }
}
