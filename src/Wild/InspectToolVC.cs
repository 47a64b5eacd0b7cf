using Port;
using UnityEngine;

namespace Wild
{
    //VC counterpart to InspectToolController.
    public class InspectToolVC : ToolHeadVC
    {
        public ToolRaycastVC raycastVC;
        private string selectedId;
        private bool selecting;

        private IHighlightable highlightable;

        public override void UpdateData(ISerializer newData)
        {
            base.UpdateData(newData);

            // While detached, selectedId and the highlight counts are left untouched. This call
            // only refreshes the base data.
            if (!attached)
                return;

            var data = newData as InspectToolSerializer;
            raycastVC.gameObject.SetActive(data.showRaycast);

            raycastVC.RayWidth = data.rayWidth;
            raycastVC.RayDist = data.rayZEnd;

            //Because of the way hightlights are built, it allows more than one setter
            //to be modifying the highlights at the same time. The ranking currently
            //is Idle = 1 wins over Highlight = 0. In always in weird cases, we want
            //to clean up the last increment by ensuring we replace the highlight state
            //the current highlight state.
            if (data.selectedId != selectedId)
            {
                // The new highlight is incremented before the old one is decremented. Until both
                // steps finish, the counts hold both states rather than neither.
                IHighlightable newHighlightable = null;
                if (!string.IsNullOrEmpty(data.selectedId))
                {
                    newHighlightable = workspace.GetFacet(data.selectedId)
                        as IHighlightable;
                    // If GetFacet returns something that is not IHighlightable, nothing gets
                    // incremented. selectedId still moves on, so the same id is not retried until
                    // it changes.
                    newHighlightable?.Increment(data.highlight ? HighlightState.Selected : HighlightState.Focused);
                }
                if(highlightable!=null)
                {
                    // This decrements with the previous `selecting`, so it undoes exactly the
                    // state that was incremented earlier. That is why `selecting` is updated only
                    // afterwards.
                    highlightable.Decrement(selecting ? HighlightState.Selected : HighlightState.Focused);
                    highlightable = null;
                }
                highlightable = newHighlightable;
                selecting = data.highlight;
                selectedId = data.selectedId;
            }
            else
            {
                if(selecting != data.highlight)
                {
                    if(highlightable != null)
                    {
                        // Same object: increment first, so its count never drops to zero between
                        // the two calls.
                        highlightable.Increment(data.highlight ? HighlightState.Selected : HighlightState.Focused);
                        highlightable.Decrement(selecting ? HighlightState.Selected : HighlightState.Focused);
                    }
                    selecting = data.highlight;
                }
            }
        }

        public override void Attach(DeviceVC device)
        {
            base.Attach(device);
            raycastVC.reference = person.transform;
        }

        public override void Dettach(SpaceVC space)
        {
            // Release our increment so the facet does not keep the highlight after the tool
            // leaves.
            if(highlightable!=null)
            {
                highlightable.Decrement(selecting ? HighlightState.Selected : HighlightState.Focused);
                highlightable = null;
            }
            base.Dettach(space);
        }
    }
}
