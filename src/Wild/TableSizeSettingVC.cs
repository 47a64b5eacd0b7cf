/*
 * Shows the table size as a ratio label whenever a space update carries a workshop transform,
 * using the sun transform's scale when the workshop x scale is negative.
 */
using UnityEngine;
using TMPro;

namespace Wild
{
    public class TableSizeSettingVC : SpaceSettingVC
    {
        protected override void UpdateView(Port.Space spaceContent, Port.SpaceUpdate spaceSettings)
        {
            base.UpdateView(spaceContent, spaceSettings);
            if (spaceSettings.workshopTransform.isSet)
            {
                Vector3 workshopScale = spaceSettings.workshopTransform.value.scale.PortVec();

				if (workshopScale.x < 0) {
					workshopScale = spaceSettings.sunTransform.value.scale.PortVec();
				}

				UpdateText(workshopScale.x);
			}
        }

        void UpdateText(float amountInMeters)
        {
            value = amountInMeters;
            ability.SetValue(amountInMeters);

            WorkspaceVC wvc = (WorkspaceVC)space;
            if (amountInMeters <= 0)
			{
                amountInMeters = wvc.artboard.defaultSpaceSize;
            }

            // The label is one over the size, rounded: 0.02 reads 1:50; a size of zero or less
            // shows the ratio for the artboard default instead.
            text.text = "1:" + Mathf.Round(1 / amountInMeters);
        }
    }
}
