/*
 * A tool UI button: a text label plus optional highlight and focus objects that can be switched on
 * or off, with a warning logged when the object is unassigned.
 */
using UnityEngine;
using TMPro;

namespace Wild
{
	public class ToolUIButton : WildspaceComponent
    {
		public TextMeshPro textMesh;

		public GameObject highlight;
		public GameObject focus;

		public void SetText(string label)
        {
			textMesh.text = label;
		}

		public void SetHighlight(bool on)
        {
			if(highlight != null)
            {
				highlight.SetActive(on);
				return;
            }
			Debug.LogWarning("Tring to set highlight on " + this.name + " but no highlight is set");
        }

		public void SetFocus(bool on)
        {
			if (focus != null)
			{
				focus.SetActive(on);
				return;
			}
			Debug.LogWarning("Tring to set focus on " + this.name + " but no highlight is set");
		}
	}
}
