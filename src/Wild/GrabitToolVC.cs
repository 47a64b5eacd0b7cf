/*
 * Grab tool head on the view side. On attach it clones the array tool template, if one is set, as
 * a sub tool and registers its UI on the tool body's array layer. On detach it undoes both steps
 * before the base class detaches.
 */
using UnityEngine;

namespace Wild
{
    public class GrabitToolVC : ToolHeadVC
    {
        public enum UIMode
        {
            None = -1,
            Lock = 0,
            Unlock = 1
        }

        [Header("GrabitToolVC Templates")]
        [SerializeField] ArrayToolVC arrayToolTemplate = null;
        ArrayToolVC arrayTool = null;

        public override void Attach(DeviceVC device)
        {
            base.Attach(device);
            if (arrayToolTemplate)
            {
                arrayTool = CreateSubtool<ArrayToolVC>(arrayToolTemplate);
                toolBody.RegisterUIVC(ToolBodyVC.kUILayer_Array, arrayTool.ui2);
            }
        }

        public override void Dettach(SpaceVC space)
        {
            if (arrayTool)
            {
                toolBody.UnregisterUIVC(ToolBodyVC.kUILayer_Array, arrayTool.ui2);
                RemoveAndDestroySubTool(arrayTool);
                arrayTool = null;
            }

            base.Dettach(space);
        }
    }
}
