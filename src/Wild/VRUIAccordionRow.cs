using System.Collections;
using TMPro;
using UnityEngine;

namespace Wild
{
    //Expandable object for each property of an overall asset's metadata
    public class VRUIAccordionRow : VRUIInteractable
    {
        //Text on left of accordion
        [SerializeField] private TextMeshProUGUI attributeText;
        //Text on right of accordion, this is truncated
        [SerializeField] private TextMeshProUGUI valueText;
        //Collider is set on each contained button, so size corresponds to btn size
        [SerializeField] private BoxCollider bc;
        private RectTransform rect;

        public void Init(string pid, int index)
        {
            groupLayoutIndex = index;
            Init(pid);
        }

        public void SetRowData(string name, string value)
        {
            attributeText.text = name;
            valueText.text = value;
            // The collider is sized in a coroutine because the new text changes layout only after
            // rendering. StartCoroutine needs this GameObject to be active.
            StartCoroutine(ResetBoxCollider());
        }

        private IEnumerator ResetBoxCollider()
        {
            // Cached on first use, so SetRowData may run before anything else sets it.
            if(rect == null)
            {
                rect = GetComponent<RectTransform>();
            }
            yield return new WaitForEndOfFrame(); //Waits initial render
            yield return new WaitForEndOfFrame(); //Waits for group container to shift
            // Rows without a collider keep their text and skip resizing.
            if (bc != null)
            {
                Vector3 center = bc.center;
                // Half the height puts the box from 0 up to the full height on y: a 40-unit row
                // gives center.y 20. Center x and z are left as set.
                center.y = rect.rect.size.y * 0.5f;
                bc.center = center;
                // Width and height follow the rect; depth keeps its serialized value.
                bc.size = new Vector3(rect.rect.size.x, rect.rect.size.y, bc.size.z);
            }
        }

        //Mirrors cursor inputs to parent group container, whether we click by face or pin button
        protected override void CursorButtonUp(TriggerController cursor)
        {
            VRUIInteractableEvent payload = new VRUIInteractableEvent();
            payload.groupIndex = groupLayoutIndex;
            payload.personId = personId;
            payload.uiType = uiType;
            payload.uiPanelType = uiPanelType;
            payload.cursor = cursor;
            // Same Press/Grab rule as the panel: only an ungrabbed release counts as a press.
            if (!grabbed)
            {
                payload.uiEventType = VRUIEventType.Press;
                payload.selected = true;
            }
            else
            {
                payload.uiEventType = VRUIEventType.Grab;
                payload.selected = false;
            }
            port.msg.Send("ws_vruievent", payload);
        }

        //Mirrors cursor inputs to parent group container, whether we click by face or pin button
        protected override void CursorButtonHeld(TriggerController cursor)
        {
            VRUIInteractableEvent payload = new VRUIInteractableEvent();
            payload.groupIndex = groupLayoutIndex;
            payload.personId = personId;
            payload.uiType = uiType;
            payload.uiPanelType = uiPanelType;
            payload.uiEventType = VRUIEventType.Grab;
            payload.selected = true;
            payload.cursor = cursor;
            port.msg.Send("ws_vruievent", payload);
        }
    }
}
