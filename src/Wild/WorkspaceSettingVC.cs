using Port;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    /// <summary>
    /// visual component for space settings with value or value range, such as Units, Sun quality, Table Size, Grid size
    /// </summary>
    public abstract class WorkspaceSettingVC : VCComponent
    {
        Port.Space spaceData;

        /// <summary>
        /// Pushes the current space state through UpdateView once, passing spaceData.space as the
        /// update. It is skipped when Init found no matching content.
        /// </summary>
        private void Start()
        {
            if (spaceData != null)
                OnSpaceUpdated(spaceData, spaceData.space);
        }

        public override void Init(SpaceVC space)
        {
            base.Init(space);

            // This is null when the content is missing or is not a Port.Space. In that case
            // nothing subscribes, and the view is never updated.
            spaceData = port.FindContent(space.id) as Port.Space;
            if (spaceData != null)
            {
                spaceData.OnUpdated += OnSpaceUpdated;
            }
            else
                UnityEngine.Debug.LogWarning("Couldn't find content for " + space.id);
        }

        void OnDestroy()
        {
            // Unsubscribing stops the event from holding this component and calling it after
            // destruction.
            if (spaceData != null)
                spaceData.OnUpdated -= OnSpaceUpdated;
        }

        private void OnSpaceUpdated(Content content, ContentUpdate update)
        {
            // Direct casts throw InvalidCastException if any other content or update type arrives.
            UpdateView((Port.Space)content, (SpaceUpdate)update);
        }

        /// <summary>
        /// when the underlying space settings are updated
        /// </summary>
        protected abstract void UpdateView(Port.Space space, Port.SpaceUpdate spaceSettings);
    }
}
