/*
 * Portfolio item that shows a tool. When the item id changes it replaces the tool made by the
 * person's tool manager, sets it to the portal layer, and places it a little in front of the item.
 * Resetting puts the item at its home position with a fixed rotation.
 */
using UnityEngine;

namespace Wild
{
    public class PortfolioToolVC : PortfolioItemVC
    {
        public override Portfolio.ItemType type { get { return Portfolio.ItemType.TOOL; } }
        string curTool = null;
        ToolVC tool;

        public override void UpdateData(Port.ISerializer newData)
        {
            base.UpdateData(newData);

            // replace tool
            if (data.id != curTool) {
                LoadTool(data.id);
                curTool = data.id;
            }
        }
        void LoadTool(string id)
        {
            if(tool != null)
            {
                Destroy(tool.gameObject);
            }
            tool = person.toolManager.CreateTool(id);
            SetLayerRecursive(tool.gameObject, portalLayer);

            float size = .048f;
            // The local offset is set before SetParent with worldPositionStays false, so it stays
            // 0.048 along the item's local z.
            tool.transform.localPosition = new Vector3(0, 0, size);
            tool.transform.SetParent(this.transform, false);
        }

        protected override void ResetTransform()
        {
            transformVC.localPosition = homePosition;
            // Fixed rotation used in place of the base class's identity rotation.
            transformVC.localEulerAngles = new Vector3(-90, 180, 0);
        }
    }
}
