/*
 * Shows the confirmation prompt from network data, falling back to a default question when no
 * message was sent.
 */
using UnityEngine;

namespace Wild
{
	public class PortfolioConfirmModeVC : PortfolioModeVC
	{
		public override Portfolio.Mode type { get { return Portfolio.Mode.CONFIRM; } }

		[Header("References")]
		public TMPro.TextMeshPro messageTxt;

		PortfolioConfirmSerializer data = new PortfolioConfirmSerializer();

		public override void UpdateData(Port.ISerializer newData)
		{
			data = newData as PortfolioConfirmSerializer;
			// A null or empty message shows "Are you sure?".
			messageTxt.text = string.IsNullOrEmpty(data.message) ? "Are you sure?" : data.message;
		}
	}
}
