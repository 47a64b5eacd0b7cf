/*
 * Keeps a panel's serializable state (focus, cursor position and size, and the nested contents'
 * data) in step with a bound id and the panel's UI events. Bind stores the id, binds any contents
 * to the same id, copies their data into baseData.contents and subscribes OnPanelEvent on the
 * channel id + "_uip". Unbind removes that subscription and, when contents exist, clears their
 * data, unbinds them and resets cursor size and focus. Subclasses supply baseData, which data
 * exposes to callers.
 */
using System;
using Port;

namespace Wild
{
    /// <summary>
    /// A T-less panel controller.
    /// </summary>
    internal abstract class UIPanelControllerBase : IDynamicController
	{
		#region DynamicController
		private IDynamicController contents;
		private string eventChannel;
		private Port.Api port => Wildspace.port;

		#region State
		public bool focused { get; private set; }

		protected abstract UIPanelSerializer baseData { get; }
		#endregion

		#region IDynamicController
		public DynamicVCSerializer data => baseData;

		public IDynamicController Contents
		{
			get { return contents; }
			set
			{
				if (contents != value)
				{
					// Whether this panel is already bound decides the swap: if bound, the old
					// contents are unbound and the new ones bound to the same id; if not, only the
					// reference is stored and Bind binds it later.
					bool _alreadyBinded = bound;
					if (contents != null && _alreadyBinded)
					{
						contents.Unbind();
						baseData.contents = null;
					}
					contents = value;
					if (value != null && _alreadyBinded)
					{
						value.Bind(id);
						baseData.contents = value.data;
					}
				}
			}
		}
		#endregion
		#endregion

		#region BindableController
		protected string id { get; private set; }

		protected bool bound => !string.IsNullOrEmpty(id);

		public virtual void Bind(string id)
        {
			// Rebinding first unbinds so the subscription on the previous id's channel is removed
			// before a new one is added.
			if (!string.IsNullOrEmpty(this.id))
				Unbind();
			this.id = id;
			if (contents != null)
			{
				contents.Bind(id);
				baseData.contents = contents.data;
			}
			eventChannel = id + "_uip";
			port.msg.Add<UIEvent>(eventChannel, OnPanelEvent);
		}

		public virtual void Unbind()
        {
			port.msg.Remove<UIEvent>(eventChannel, OnPanelEvent);
			if (contents != null)
			{
				baseData.contents = null;
				contents.Unbind();
				baseData.cursorSize = 0f;
				focused = false;
			}
		}

		void OnPanelEvent(UIEvent e)
		{
			switch (e.type)
			{
				case UIEvent.Type.Move:
					baseData.cursorPos = e.coords;
					var _trigAmount = 0f;
					var _trigController = e.data as TriggerController;
					if (_trigController != null)
						_trigAmount = _trigController.device.tool.squeezingTriggerAxis;
					// The cursor shrinks as the trigger is squeezed: an axis of 0.25 gives size
					// 0.75, and a sender that is not a TriggerController gives 1.
					baseData.cursorSize = 1f - _trigAmount;
					break;
				case UIEvent.Type.Unfocused:
					baseData.cursorSize = 0f;
					focused = false;
					break;
				case UIEvent.Type.Focused:
					focused = true;
					break;
			}
		}
		#endregion
	}
}
