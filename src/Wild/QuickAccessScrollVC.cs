/*
 * Lays out quick access items in centred rows of six. Item views already in itemLookup are reused
 * by id, missing ones are created and initialised, and views whose ids no longer appear are
 * destroyed. A flag flipped on each pass marks the views touched in that pass, and any view still
 * carrying the old value is removed at the end.
 */
using System.Collections.Generic;
using UnityEngine;

using Port;

namespace Wild
{
    public class QuickAccessScrollVC : PortfolioScrollVC
    {
        protected override void SyncItems(List<PortfolioItemSerializer> items)
        {
            const int itemsPerRow = 6;
            // With both lists empty there is nothing to do; an empty item list with existing views
            // still runs, so those views get removed.
            if (items.Count == 0 && itemLookup.Count == 0) return;
            updatedFlag = !updatedFlag;
            int count = items.Count;

            // Ceiling division: 13 items gives 3 rows. The rows value is at least 1 even with no
            // items.
            int maxRow = (count + itemsPerRow - 1) / itemsPerRow;
            rows = Mathf.Max(1, maxRow);

            // j counts down from the last index, so the first item gets the highest slot. With 8
            // items, the first has j=7, which puts it in row 1, column 1.
            int j = items.Count - 1;
            foreach (PortfolioItemSerializer data in items)
            {
                PortfolioItemVC itemVC;
                if (!itemLookup.TryGetValue(data.id, out itemVC))
                {
                    itemVC = CreateItem(data);
                    itemVC.Init(person, portalLayer, type, data, scrollable);
                    itemLookup[data.id] = itemVC;
                }

                int curRow = j / itemsPerRow;
                int itemInCurrentRow = itemsPerRow;
                if (curRow + 1 == maxRow)
                {
                    // The last row may be partial. With 8 items, row 1 holds 8 - 6 = 2.
                    itemInCurrentRow = count - curRow * itemsPerRow;
                }

                // extraX is half the row's width, and x = extraX - col * colSpacing, so a row of n
                // items runs from +extraX to -extraX around zero.
                float extraX = ((itemInCurrentRow - 1) * colSpacing) / 2f;

                int curCol = j - curRow * itemsPerRow;
                float xPos = extraX - (curCol * colSpacing);
                float yPos = (curRow * rowSpacing) - 0.1f;

                itemVC.homePosition = new Vector3(xPos, yPos, 0f);
                itemVC.transform.localScale = Vector3.one * this.tileScale;

                itemVC.updateFlag = updatedFlag;
                itemVC.UpdateData(data);
                j--;
            }

            // Iterates over a copy, because entries are removed from itemLookup inside the loop.
            foreach (PortfolioItemVC itemVC in new List<PortfolioItemVC>(itemLookup.Values))
            {
                if (itemVC.updateFlag != updatedFlag)
                {
                    itemLookup.Remove(itemVC.id);
                    Destroy(itemVC.gameObject);
                }
            }
        }
    }
}
