/*
 * Pointer-ray button that reports press and release to listeners through OnButtonDown and
 * OnButtonUp. Init must run first: it adds a touch-raycastable box collider sized from the given
 * bounds and stores the style whose haptics supply the sounds. One cursor claims a press with
 * button 0, and only that cursor's button-0 release ends it. Hovering adds and removes player
 * focus for the facet. Press and hover play a sound and rumble the device; release only plays a
 * sound.
 */
using System;

using UnityEngine;

using Port.Msg;
using Jalvofen;

using Object = UnityEngine.Object;

namespace Wild
{

    public class PortfolioButtonAbility : MonoBehaviour, IPointerRayAbility
    {
        string facetId;
        BoxCollider collider;
        ColliderData colliderData;
        UIPanelStyle style;
        TriggerController buttonDownCursor;

        public event Action OnButtonDown;
        public event Action OnButtonUp;

        public bool ShowCursor => true;

        public void Init(string facetId, UIPanelStyle style, Bounds colliderBounds)
        {
            this.facetId = facetId;
            this.style = style;

            this.collider = gameObject.AddComponent<BoxCollider>();
            collider.center = colliderBounds.center;
            collider.size = colliderBounds.size;

            this.colliderData = gameObject.AddComponent<ColliderData>();
            colliderData.raycastMask = Wildspace.RaycastMask.Touch;
        }

        /// <summary>
        /// While a press is held, no other cursor or button can press.
        /// </summary>
        void IPointerRayAbility.OnPointerDown(TriggerController cursor, int button)
        {
            if (buttonDownCursor != null || button != 0)
            {
                return;
            }

            buttonDownCursor = cursor;

            OnButtonDown?.Invoke();

            AudioLibrary.PlaySound(
                Singleton<WildspaceController>.Instance.globalAssets.audioLibrary,
                style.buttonHaptics.audioPress,
                transform.position
            );

            cursor.device.Rumble();
        }

        void IPointerRayAbility.OnPointerUp(TriggerController cursor, int button)
        {
            // Releases from other cursors or buttons are ignored, so the press stays claimed until
            // the pressing cursor lets go of button 0.
            if (buttonDownCursor != cursor || button != 0)
            {
                return;
            }

            buttonDownCursor = null;

            OnButtonUp?.Invoke();

            AudioLibrary.PlaySound(
                Singleton<WildspaceController>.Instance.globalAssets.audioLibrary,
                style.buttonHaptics.audioRelease,
                transform.position
            );
        }

        void IPointerRayAbility.OnPointerRayEnter(TriggerController cursor)
        {
            cursor.player.AddFocus(facetId);

            AudioLibrary.PlaySound(
                Singleton<WildspaceController>.Instance.globalAssets.audioLibrary,
                style.buttonHaptics.audioHover,
                transform.position
            );
            cursor.device.Rumble();
        }

        void IPointerRayAbility.OnPointerRayExit(TriggerController cursor)
        {
            cursor.player.RemoveFocus(facetId);
        }

        /// <summary>
        /// Stay, click and held events are not used by this button.
        /// </summary>
        void IPointerRayAbility.OnPointerRayStay(TriggerController cursor)
        {
        }

        void IPointerRayAbility.OnPointerClick(TriggerController cursor, int button)
        {
        }

        void IPointerRayAbility.OnPointerHeld(TriggerController cursor, int button)
        {
        }
    }

}
