/*
 * Shows a person's quick access panel. Init hooks the room's viewpoint change event, initialises
 * the scrollable and the scroll view, and starts closed. UpdateData applies the received panel
 * transform and scroll items, while UpdateStateData applies the separately sent open flag.
 * Visibility is recomputed on each open, close and viewpoint change.
 */
using UnityEngine;
using Port;
using Port.Msg;

namespace Wild
{
    public class QuickAccessVC : VCComponent
    {
        private QuickAccessSerializer data;

        private QuickAccessScrollVC scroll;
        private PortfolioScrollable scrollable;
        private bool isOpen;

        public override void Init(PersonVC person)
        {
            //Initialize tool state
            base.Init(person);
            person.roomVC.OnViewpointStateChanged += UpdateVisibility;
            scrollable = GetComponentInChildren<PortfolioScrollable>();
            scrollable.Init(person.id);

            //Init child states
            scroll = GetComponentInChildren<QuickAccessScrollVC>();
            scroll.Init(null, person);
            scroll.Init(scrollable, scrollable.transform);
            scroll.gameObject.SetActive(true);
            // Items created by the scroll view use this object's layer.
            scroll.portalLayer = gameObject.layer;

            Close();
        }

        private void UpdateVisibility()
        {
            // Visible only while open, and then only if the room is not in viewpoint-participant
            // mode or this person is the local self.
            var shouldBeActive = isOpen && (!person.roomVC.IsViewpointParticipant || person.isSelf);
            gameObject.SetActive(shouldBeActive);
        }

        private void OnDestroy()
        {
            // Guards against Init never having run, in which case nothing was subscribed.
            if (person != null && person.roomVC != null)
                person.roomVC.OnViewpointStateChanged -= UpdateVisibility;
        }

        public void UpdateStateData(ISerializer newData)
        {
            var openState = newData as BoolSerializer;
            // Open or Close runs only on an actual transition.
            if (isOpen != openState.state)
            {
                if (openState.state)
                    Open();
                else
                    Close();
            }
        }

        public override void UpdateData(ISerializer newData)
        {
            base.UpdateData(newData);
            data = newData as QuickAccessSerializer;
            // The received transform is applied to this object before the scroll items are synced.
            WildspaceUtils.ApplyDataToTransform(data.transform, transform, true);
            scroll.UpdateData(data.scroll);
        }

        private void Open()
        {
            isOpen = true;
            UpdateVisibility();
        }

        private void Close()
        {
            isOpen = false;
            UpdateVisibility();
        }
    }
}
