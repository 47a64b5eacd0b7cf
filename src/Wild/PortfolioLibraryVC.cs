/*
 * Shows the library's status message: each update goes to the base scroll view first, then a
 * library serializer's message is copied into the text field. Data of any other type leaves the
 * text unchanged.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Wild {

	public class PortfolioLibraryVC : PortfolioScrollVC {

		public TextMeshPro messageTxt;
		PortfolioLibrarySerializer data = new PortfolioLibrarySerializer();

		public override void UpdateData(Port.ISerializer newData) {
			base.UpdateData(newData);
			data = newData as PortfolioLibrarySerializer;
			if (data != null) {
				messageTxt.text = data.message;
			}
		}
	}
}
