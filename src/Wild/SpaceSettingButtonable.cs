/*
 * A push or toggle switch for one workspace setting button. Init stores the workspace, button
 * index, setting and value, then initialises the base switch. The ability id appends the workspace
 * id, "_ss_" and the index to the base id, so each button in each workspace differs. On activation
 * only SPACESIZE acts: it sends a SpaceUpdate that resizes the sun and workshop transforms under
 * the workspace's size lock key.
 */
using Port;
using UnityEngine;

namespace Wild
{
    public class SpaceSettingButtonable : Switchable
    {
        private const string UnitKey = "Wild_Import_Units";
        private const string gridId = "grid";
        private int buttonI;
        protected float value;
        protected WorkspaceVC space;

        protected string lockId = "";

        public override string abilityId
        {
            get
            {
                return base.abilityId + space.id + "_ss_" + buttonI;
            }
        }

        protected Space.Setting setting { get; private set; }

        protected override string facetId
        {
            get
            {
                return null;
            }
        }

        public virtual void Init(WorkspaceVC space, int buttonI, Space.Setting setting, float value, SwitchVC.SwitchType switchType = SwitchVC.SwitchType.PUSH)
        {
            this.space = space;
            this.buttonI = buttonI;
            this.setting = setting;
            this.value = value;
            Init(switchType);
        }

        /// <summary>
        /// A new value takes effect on the next activation.
        /// </summary>
        public void SetValue(float value)
        {
            this.value = value;
        }

        protected override void CallToAction()
        {
            base.CallToAction();

            switch (setting)
            {
                case Space.Setting.SPACESIZE:
                    // CallToAction uses the default temporary = true, so the workshop scale is
                    // sent as the (-1,-1,-1) form.
                    UpdateTableSize(value);
                    break;
            }
        }

        protected void UpdateTableSize(float size, bool temporary = true)
        {
            SpaceUpdate update = new SpaceUpdate(space.id);

            // The sun scale uses the size as given, because it is built before the size is snapped
            // below.
            update.sunTransform = new Port.Transform()
            {
                position = space.spaceData.sunTransform.position,
                rotation = space.spaceData.sunTransform.rotation,
                scale = PortSdk.PortVec(new Vector3(size, size, size))
            };

            // Snaps size to the reciprocal of an integer. For example, 0.3 gives 1 / round(3.33) =
            // 1/3, about 0.333.
            size = 1.0f / Mathf.Round(1.0f / size);

            update.workshopTransform = new Port.Transform()
            {
                position = space.spaceData.workshopTransform.position,
                rotation = space.spaceData.workshopTransform.rotation,
                scale = temporary ? new Vec3(-1, -1, -1) : PortSdk.PortVec(new Vector3(size, size, size))
            };

            // The update is sent with the space-size lock key for this workspace.
            port.UpdateContent(update, Space.GetSpaceSizeLockKey(space.id));
        }
    }
}
