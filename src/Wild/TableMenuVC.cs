/*
 * Table menu for a space. Init numbers each child SpaceSettingVC in hierarchy order as its button
 * index, then looks up the space content and subscribes to its updates, so the title shows the
 * space name in upper case. SetSpace swaps the subscription, and OnDestroy passes null to release
 * it.
 */
using Port;
using TMPro;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace Wild
{
    public class TableMenuVC : PseudoSpaceVC
    {
        [Header("Transforms")]
        public Transform north;
        public Transform east, south, west;
        [Header("Visuals")]
        public TextMeshPro spaceTitle;

        private Port.Space spaceData;

        public override void Init(SpaceVC space)
        {
            base.Init(space);

            // The index gives each button a distinct ability id through SpaceSettingButtonable.
            var index = 0;
            var settings = gameObject.GetComponentsInChildren<SpaceSettingVC>();
            foreach (SpaceSettingVC setting in settings)
            {
                setting.Init(space, index);
                index++;
            }

            // This local shadows the field; the field changes only through SetSpace.
            var spaceData = port.FindContent(space.id) as Port.Space;
            if (spaceData != null)
            {
                SetSpace(spaceData);
            }
            else
            {
                Debug.LogError("Couldn't find content for " + space.id);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SetSpace(null);
        }

        private void PORT_OnSpaceUpdated(Content content, ContentUpdate update)
        {
            // Only name changes matter here.
            if (update.name.isSet) SetName(update.name.value);
        }

        private void SetSpace(Port.Space space)
        {
            // Re-setting the same space is a no-op, which prevents a second subscription.
            if (space == spaceData) return;

            if (spaceData != null)
            {
                spaceData.OnUpdated -= PORT_OnSpaceUpdated;
            }

            spaceData = space;

            if (spaceData != null)
            {
                spaceData.OnUpdated += PORT_OnSpaceUpdated;
                // Applies the current state at once by passing the content's own space as the
                // update, so the title appears immediately when a name is set.
                PORT_OnSpaceUpdated(space, space.space);
            }
        }

        private void SetName(string name)
        {
            spaceTitle.SetText(name.ToUpper());
        }
    }
}
