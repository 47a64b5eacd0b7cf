/*
 * Ties a switch view to a piece of space content and keeps it in sync through space messages keyed
 * "camBtn_<switchId>". Init sets up the SpaceObjectSwitchable child with the same switch id, so
 * the messages that child sends are the ones OnSyncButton receives.
 */
using Port;
using UnityEngine;

namespace Wild
{
    public class SpaceObjectSwitchVC : SwitchVC
    {
        protected Port.Content content;
        public bool activeStateFromContent = false;

        protected virtual string switchId
        {
            get { return "switch"; }
        }

        public virtual void Init(Port.Content content, SpaceVC space)
        {
            base.Init(space);
            this.content = content;
            // A SpaceObjectSwitchable must exist below this object.
            var switchable = gameObject.GetComponentInChildren<SpaceObjectSwitchable>();
            switchable.Init(space.id, content, type, switchId);
            this.switchTransform = switchable.graphicsHolder;

            ListenToSpaceMessage($"camBtn_{switchId}", content.id, OnSyncButton);
        }

        /// <summary>
        /// Init must have run, since content supplies the id the listener was registered with.
        /// </summary>
        private void OnDestroy()
        {
            RemoveListenToSpaceMessage($"camBtn_{switchId}", content.id, OnSyncButton);
        }

        private void OnSyncButton(string eventKey, string focusId, SimpleJSON.JSONNode jsonNode)
        {
            SwitchSerializer newData = new SwitchSerializer();
            newData.DeserializeFromJson(jsonNode);
            // When set, the incoming active flag is replaced by the current one, so only the other
            // fields come from the message.
            if (activeStateFromContent)
            {
                newData.active = switchData.active;
            }
            this.UpdateData(newData);
        }
    }
}
