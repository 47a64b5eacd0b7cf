/*
 * The tools mode controller. It fills the scroll list with a fixed set of tool ids that depends on
 * whether the current space is editable and whether a registered config switch is on. Showing the
 * mode triggers Refresh, which clears the list and runs RefreshItems again.
 */
using Port;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public class PortfolioToolsController : PortfolioScrollController
    {
        /// <summary>
        /// Registered once for the type. Its Value is read on every refresh, so a change takes
        /// effect the next time the mode is shown.
        /// </summary>
        private static ConfigBool configEnableSketchTool = Config.RegisterBool("Feature.SketchTool", true, "Enable/Disable the Sketch Tool");

        public override Portfolio.Mode type
        {
            get
            {
                return Portfolio.Mode.TOOLS;
            }
        }

        public PortfolioToolsController(PlayerController player, OnUpdateNetwork update) : base(player, update) { }

        public override void Show()
        {
            // Refresh clears and rebuilds the list, so each Show starts from scroll 0 with a fresh
            // tool set.
            Refresh();
        }


        protected override bool RefreshItems()
        {
            List<string> toolIds = new List<string>();
            // Editable spaces get the local tools plus the service tools. Other spaces get only
            // two service tools.
            if (port.space.editable)
            {
                // Local tools
                toolIds.Add("Cm");
                toolIds.Add("Pa");
                toolIds.Add("Ma");
                toolIds.Add("Go");
                toolIds.Add("Vts");
                if (configEnableSketchTool.Value) toolIds.Add("St");

                // Service tools
                toolIds.Add("Ins");
                toolIds.Add("Mts");
                toolIds.Add("Tt");
                toolIds.Add("Id");
                toolIds.Add("Gt");
            }
            else
            {
                // Service tools
                toolIds.Add("Tt");
                toolIds.Add("Id");
            }

            foreach (string toolId in toolIds)
            {
                AddTool(toolId);
            }
            // Always true, so Refresh always pushes a network update after rebuilding.
            return true;
        }

        protected void AddTool(string id)
        {
            // The tool id serves as both the item id and the name lookup key. There is no source,
            // thumbnail or flags, and because AddItem upserts, a repeated id updates rather than
            // duplicates.
            AddItem(id, null, Tool.Name(Tool.FromKey(id)), null, null, Portfolio.ItemType.TOOL, 0);
        }
    }
}
