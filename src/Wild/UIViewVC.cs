/*
 * Acts as the root context of a UIView tree. It overrides every context member of UIViewPrefab, so
 * nothing reads parentContext; each answer comes from the id, facet registry and player controller
 * it receives in Bind. Bind also numbers every UIViewSerializable beneath it and opens the value
 * channel. UpdateData pushes the data's values to those serializables by number.
 * ControllerSetValue sends a user's change back on the channel.
 */
using System.Collections.Generic;
using Port;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// The view of a UIView (DynamicVC "UIV" data, from a UIViewController): the root context its binders and
    /// elements bind to. The serializable elements beneath it show the values of the data, in their order in the
    /// hierarchy, and send the values the user sets to the controller (id + "_uiv").
    /// </summary>
    internal class UIViewVC : UIViewPrefab, IDynamicVC
    {
        private string viewId;
        private IFacetRegistry viewFacetRegistry;
        private IPlayerController playerController;
        private Port.Msg.Router.Channel<int, int> valueChannel;
        private UIViewSerializable[] serializables = new UIViewSerializable[0];

        #region IUIViewContext
        public override string id => viewId;
        /// <summary>
        /// Only a local player's view accepts input, and this also gates ControllerSetValue.
        /// </summary>
        public override bool interactable => playerController.IsLocal;
        public override IFacetRegistry facetRegistry => viewFacetRegistry;
        public override void AddFocus(string focusId) => playerController.AddFocus(focusId);
        public override void RemoveFocus(string focusId) => playerController.RemoveFocus(focusId);

        public override bool TryGetView<T>(string id, out T view)
        {
            // Views and controllers can be reached only through an _IPlayerController; any other
            // player controller finds none.
            if (playerController is _IPlayerController player)
            {
                return player.TryGetView(id, out view);
            }
            view = default;
            return false;
        }

        public override bool TryGetController<T>(string id, out T controller)
        {
            if (playerController is _IPlayerController player)
            {
                return player.TryGetController(id, out controller);
            }
            controller = default;
            return false;
        }
        #endregion

        #region IDynamicVC
        public void Bind(string id, IFacetRegistry facetRegistry, IPlayerController playerController)
        {
            viewId = id;
            viewFacetRegistry = facetRegistry;
            this.playerController = playerController;
            valueChannel = Wildspace.port.msg.GetChannel<int, int>(id + "_uiv");
            // Includes inactive objects and those inside nested prefabs, and the order here fixes
            // each serializable's index into the data list.
            serializables = GetComponentsInChildren<UIViewSerializable>(true);
            for (int i = 0; i < serializables.Length; i++)
            {
                serializables[i].Bind(this, i);
            }
            BindInternal(this);
        }

        public void UpdateData(ISerializer data)
        {
            var uiViewData = data as UIViewSerializer;
            if (uiViewData == null)
                return;

            var values = uiViewData.data;
            for (int i = 0; i < serializables.Length; i++)
            {
                // Missing values read as 0: with data [2] and three serializables they show 2, 0,
                // 0. ViewSetValue ignores repeats, so calling this every frame reacts only to
                // changes.
                serializables[i].ViewSetValue(i < values.Count ? values[i] : 0);
            }
        }

        public override void Unbind()
        {
            // The base Unbind tolerates a root that has no parent prefab.
            base.Unbind();
            foreach (var serializable in serializables)
            {
                serializable.Unbind();
            }
            serializables = new UIViewSerializable[0];
            valueChannel = null;
        }

        public void SetPivot(Vector2 pivot)
        {
            ((RectTransform)transform).pivot = pivot;
        }
        #endregion

        public void ControllerSetValue(int index, int value)
        {
            // Nothing is sent once Unbind has cleared the channel, or while the player isn't
            // local.
            if (valueChannel != null && interactable)
            {
                valueChannel.Send(index, value);
            }
        }
    }
}
