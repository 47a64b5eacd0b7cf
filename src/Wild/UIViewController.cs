using System;
using System.Collections.Generic;

namespace Wild
{
	/// <summary>
	/// The controller of a UIView: its data names the view (uiViewId, the prefab's DynamicVC id) and holds the
	/// values of the view's serializable elements, which the bound view sets through id + "_uiv".
	/// Update (each frame) tells the owners of the views whose values changed.
	/// </summary>
	internal class UIViewController : IDynamicController
	{
		/// <summary>
		/// Lets the static Update reach every bound controller; Unbind removes the controller from
		/// this list.
		/// </summary>
		private static readonly List<UIViewController> bound = new List<UIViewController>();

		private readonly UIViewSerializer uiViewData = new UIViewSerializer();
		private string id;
		private string valueChannel;
		private bool dataChanged;
		private Port.Api port => Wildspace.port;

		public event Action onDataUpdated;

		public string uiViewId
		{
			get { return uiViewData.vcid; }
			set { uiViewData.vcid = value; }
		}

		#region IDynamicController
		public DynamicVCSerializer data => uiViewData;

		public void Bind(string id)
		{
			// Rebinding first drops the old channel handler and list entry.
			if (!string.IsNullOrEmpty(this.id))
				Unbind();
			this.id = id;
			valueChannel = id + "_uiv";
			port.msg.Add<int, int>(valueChannel, OnSetValue);
			bound.Add(this);
		}

		public void Unbind()
		{
			if (string.IsNullOrEmpty(id))
				return;
			port.msg.Remove<int, int>(valueChannel, OnSetValue);
			bound.Remove(this);
			id = null;
		}
		#endregion

		void OnSetValue(int index, int value)
		{
			var values = uiViewData.data;
			// An index past the end fills the gap with zeros, e.g. index 3 on an empty list gives
			// [0,0,0,value].
			while (values.Count <= index)
				values.Add(0);
			// Only a real change marks the data for the next Update.
			if (values[index] != value)
			{
				values[index] = value;
				dataChanged = true;
			}
		}

		public static void Update()
		{
			// Copied, since a handler may bind or unbind controllers during the loop.
			foreach (var controller in bound.ToArray())
			{
				if (controller.dataChanged)
				{
					controller.dataChanged = false;
					controller.onDataUpdated?.Invoke();
				}
			}
		}
	}
}
