/*
 * Base for view-side tools that show a person's tool on a device. Like the controller side, it
 * forms a tree: Attach binds a DeviceVC and recurses into subtools, and Dettach moves the tool
 * back into a space. Edit permission, axis values and controller-model changes are passed down to
 * every subtool. SpawnUIForController picks a trackpad or joystick UI prefab to match the device's
 * controller model and places it over the model's primary axis.
 */
using System.Collections.Generic;
using UnityEngine;
using Transform = UnityEngine.Transform;
using Port;
using UI = Wild.VRUI;

namespace Wild
{
	public abstract class ToolVC : VCComponent
	{
		public Tool.Type type
		{
			get
			{
				return _type;
			}
		}
		public string toolTypeKey
		{
			get
			{
				return Tool.ToKey(type);
			}
		}
		public DeviceVC device
		{
			get;
			private set;
		}
		public override PersonVC person
		{
			get
			{
				return this.device.person;
			}
		}
		public override SpaceVC space
		{
			get
			{
				// While attached, the space comes from the device's person; once device is null,
				// it falls back to _space.
				if (!(this.device == null))
				{
					return this.person.space;
				}
				return this._space;
			}
		}
		public bool attached
		{
			get
			{
				return this.device != null;
			}
		}
		public virtual bool canEdit
		{
			get
			{
				return _canEdit;
			}
			set
			{
				this._canEdit = value;
				this.SetSubToolPermissions(value);
			}
		}
		public BaseToolVC rootTool
		{
			get;
			protected set;
		}
		public CursorVC cursor
		{
			get;
			private set;
		}
		public ControllerModelVC controllerModelVC
		{
			get;
			protected set;
		}

		public Wild.VRUI.ToolUI2VC ui2
        {
			get;
			protected set;
        }

		public virtual void Attach(DeviceVC device)
		{
			// The UI is built from the controller model of device.tool, the tool currently on the
			// device, not from this tool's own field.
			base.Init(device.person);
			this.device = device;
			this.cursor = base.GetComponentInChildren<CursorVC>();
			if (this.cursor != null)
			{
				this.cursor.Init(device.person, device.deviceType);
			}
			if (device.tool.controllerModelVC)
			{
				this.SpawnUIForController(device.tool.controllerModelVC);
			}
			foreach (ToolVC tool in this.subTools)
			{
				this.AttachTool(tool);
			}
		}
		public virtual void Dettach(SpaceVC space)
		{
			if (this.device == null)
			{
				return;
			}
			// Init with the space runs before device is cleared. The UI object is kept; only the
			// joystick icon is destroyed.
			this.Init(space);
			this.device = null;
			if (this.joystickIconRenderer)
			{
				UnityEngine.Object.Destroy(this.joystickIconRenderer);
				this.joystickIconRenderer = null;
			}
			foreach (ToolVC toolVC in this.subTools)
			{
				toolVC.Dettach(space);
			}
		}
		protected T InstantiateSubtool<T>(T template) where T : ToolVC
		{
			// Because worldPositionStays is false, the instance keeps the template's local
			// transform, and only its position is reset.
			T result = UnityEngine.Object.Instantiate<T>(template, base.transform, false);
			result.transform.localPosition = Vector3.zero;
			return result;
		}
		protected T CreateSubtool<T>(T template) where T : ToolVC
		{
			T t = this.InstantiateSubtool<T>(template);
			this.AddSubTool(t);
			return t;
		}
		protected void AddSubTool(ToolVC newTool)
		{
			this.subTools.Add(newTool);
			if (this.attached)
			{
				this.AttachTool(newTool);
			}
			// rootTool is copied once, at the time of adding.
			newTool.rootTool = this.rootTool;
		}
		private void AttachTool(ToolVC newTool)
		{
			newTool.Attach(this.device);
		}
		protected void RemoveSubTool(ToolVC tool)
		{
			// Only a tool that was in the list is detached, and it goes into this tool's current
			// space.
			if (this.subTools.Remove(tool))
			{
				tool.Dettach(this.space);
			}
		}
		protected void RemoveAndDestroySubTool(ToolVC tool)
		{
			if (this.subTools.Remove(tool))
			{
				tool.Dettach(this.space);
				Object.Destroy(tool.gameObject);
			}
		}

		protected void SetSubToolPermissions(bool hasEditPermissions)
		{
			foreach (ToolVC t in this.subTools)
			{
				t.canEdit = hasEditPermissions;
			}
		}

		public void ShowToolLabel(bool show)
		{
			if (toolLabel != null)
			{
				toolLabel.SetActive(show);
				return;
			}
		}

		private void SpawnUIForController(ControllerModelVC model)
		{
			if (!model)
			{
				if (this.uiObj)
				{
					Object.Destroy(this.uiObj);
					uiObj = null;
					ui2 = null;
				}
				if (this.joystickIconRenderer)
				{
					Object.Destroy(this.joystickIconRenderer);
					this.joystickIconRenderer = null;
				}
				this.controllerModelVC = null;
				return;
			}
			VR.TrackpadMode primaryAxisUIMode = model.primaryAxisUIMode;
			// The UI is rebuilt when none exists yet or when the model's axis mode differs from
			// the mode it was built for. Modes other than trackpad and joystick leave no UI
			// object.
			if (!this.ui2 || this.uiMode != primaryAxisUIMode)
			{
				if (this.uiObj)
				{
					Object.Destroy(this.uiObj);
					uiObj = null;
					ui2 = null;
				}
				if (this.joystickIconRenderer)
				{
					Object.Destroy(this.joystickIconRenderer);
					this.joystickIconRenderer = null;
				}
				GameObject gameObject = null;
				switch (primaryAxisUIMode)
				{
					case VR.TrackpadMode.Trackpad:
						gameObject = this.trackpadUITemplate;
						break;
					case VR.TrackpadMode.Joystick:
						gameObject = this.joystickUITemplate;
						break;
				}
				if (gameObject)
				{
					this.uiObj = UnityEngine.Object.Instantiate<GameObject>(gameObject, base.transform, false);
					this.uiObj.SetLayerRecursively(base.gameObject.layer);
					Transform primaryAxisUI = model.primaryAxisUI;
					if (primaryAxisUI)
					{
						this.uiObj.transform.localPosition = base.transform.parent.InverseTransformPoint(primaryAxisUI.transform.position);
						// The scale is the axis UI's size relative to the model, so 0.02 over 0.01
						// gives 2.
						this.uiObj.transform.localScale = Vector3.one * (primaryAxisUI.lossyScale.x / model.transform.lossyScale.x);
					}
					ui2 = this.uiObj.GetComponent<UI.ToolUI2VC>();
				}
				Transform joystickIconTransform = model.joystickIconTransform;
				if (joystickIconTransform && this.joystickIcon)
				{
					this.joystickIconRenderer = joystickIconTransform.gameObject.AddComponent<SpriteRenderer>();
					this.joystickIconRenderer.sprite = this.joystickIcon;
				}
				this.uiMode = primaryAxisUIMode;
				this.controllerModelVC = model;
			}
			// Reached without a rebuild when the same axis mode arrives on a different model. The
			// existing UI moves to the new model's axis and takes that axis's lossy scale.
			if (this.uiObj && model != this.controllerModelVC)
			{
				this.uiObj.SetLayerRecursively(base.gameObject.layer);
				Transform primaryAxisUI2 = model.primaryAxisUI;
				if (primaryAxisUI2)
				{
					this.uiObj.transform.localPosition = base.transform.parent.InverseTransformPoint(primaryAxisUI2.transform.position);
					this.uiObj.transform.localScale = primaryAxisUI2.lossyScale;
				}
			}
		}
		protected void UpdateUIAxis(Vector2 axis)
		{
			Axis2VC axis2VC = ui2?.axisVC;
			if (axis2VC)
			{
				axis2VC.axis = axis;
			}
			foreach (ToolVC t in this.subTools)
			{
				t.UpdateUIAxis(axis);
			}
		}
		protected virtual void UpdateControllerModel(ControllerModelVC model)
		{
			this.SpawnUIForController(model);
			foreach (ToolVC tool in this.subTools)
			{
				tool.UpdateControllerModel(model);
			}
		}
		/// <summary>
		/// Returns whether the cursor is now active, or false when there is no cursor.
		/// </summary>
		public bool SetCursorActive(bool on)
		{
			if (this.cursor != null)
			{
				this.cursor.gameObject.SetActive(on);
				return on;
			}
			return false;
		}
		[Header("Templates")]
		[SerializeField] private GameObject trackpadUITemplate;
		[SerializeField] private GameObject joystickUITemplate;
		[SerializeField] private Sprite joystickIcon;
		private SpriteRenderer joystickIconRenderer;
		[Header("References")]
		[SerializeField] private Tool.Type _type;
		[SerializeField] protected GameObject toolLabel;
		private bool _canEdit;
		private readonly List<ToolVC> subTools = new List<ToolVC>();
		protected VR.TrackpadMode uiMode;
		protected GameObject uiObj;
	}
}
