/*
 * Defines the tool type catalogue, with its short network keys and display names, and the abstract
 * controller base that local tools build on. A ToolController forms a tree: Attach binds it to a
 * device and cursor and then recurses into subTools, and Detach unwinds the tree the same way.
 * Edit permission, enable and disable, partner messages and input events are also passed down to
 * subtools. Tool state reaches the network through UpdateNetwork, which posts the subclass's
 * serializer under a key chosen by the device type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
	public static class Tool
	{
		/// <summary>
		/// Inverse of ToKey for the fifteen listed keys, and the match is case-sensitive. Any other
		/// key, null included, logs an error and falls back to IDLE.
		/// </summary>
		public static Tool.Type FromKey(string key)
		{
			switch (key)
			{
				case "Th":
					return Tool.Type.HAND;
				case "Tb":
					return Tool.Type.BODY;
				case "Id":
					return Tool.Type.IDLE;
				case "Ma":
					return Tool.Type.MASSIT;
				case "Pa":
					return Tool.Type.PAINT;
				case "Go":
					return Tool.Type.GROUP;
				case "Cm":
					return Tool.Type.CAMERA;
				case "Ds":
					return Tool.Type.DESKTOP;
				case "Ar":
					return Tool.Type.AR;
				case "Tt":
					return Tool.Type.TEXT;
				case "St":
					return Tool.Type.SKETCH;
				case "Ins":
					return Tool.Type.INSPECT;
				case "Mts":
					return Tool.Type.MEASURE;
				case "Vts":
					return Tool.Type.VISIBILITY;					
				case "Gt":
					return Tool.Type.GRABIT;
				default:
					Debug.LogError("No known type from key: " + key);
					return Tool.Type.IDLE;
			}
		}

		/// <summary>
		/// NONE and the obsolete PEOPLE have no key of their own. They fall to the default, which
		/// logs an error and returns the IDLE key, so they do not round-trip through FromKey.
		/// </summary>
		public static string ToKey(Tool.Type t)
		{
			switch (t)
			{
				case Tool.Type.BODY:
					return "Tb";
				case Tool.Type.HAND:
					return "Th";
				case Tool.Type.IDLE:
					return "Id";
				case Tool.Type.MASSIT:
					return "Ma";
				case Tool.Type.PAINT:
					return "Pa";
				case Tool.Type.GROUP:
					return "Go";
				case Tool.Type.CAMERA:
					return "Cm";
				case Tool.Type.DESKTOP:
					return "Ds";
				case Tool.Type.AR:
					return "Ar";
				case Tool.Type.TEXT:
					return "Tt";
				case Tool.Type.SKETCH:
					return "St";
				case Tool.Type.INSPECT:
					return "Ins";
				case Tool.Type.MEASURE: 
					return "Mts";
				case Tool.Type.VISIBILITY:
					return "Vts";
				case Tool.Type.GRABIT:
					return "Gt";
				default:
					Debug.LogError("No known key from type: " + t);
					return "Id";
			}
		}

		/// <summary>
		/// Unlisted values such as NONE get a placeholder name, and no log is written for them.
		/// </summary>
		public static string Name(Tool.Type t)
		{
			switch (t)
			{
				case Tool.Type.BODY:
					return "Main-Hand";
				case Tool.Type.HAND:
					return "Off-Hand";
				case Tool.Type.IDLE:
					return "Idle";
				case Tool.Type.MASSIT:
					return "Massit";
				case Tool.Type.PAINT:
					return "Paint";
				case Tool.Type.GROUP:
					return "Group";
				case Tool.Type.CAMERA:
					return "Camera";
				case Tool.Type.DESKTOP:
					return "Desktop";
				case Tool.Type.AR:
					return "AR";
				case Tool.Type.TEXT:
					return "Text";
				case Tool.Type.SKETCH:
					return "Sketch";
				case Tool.Type.INSPECT:
					return "Inspect";
				case Tool.Type.MEASURE: 
					return "Measure";
				case Tool.Type.VISIBILITY:
					return "Visibility";
				case Tool.Type.GRABIT:
					return "Grab";

				default:

					return "NoTypeNameSpecified";
			}
		}

		/// <summary>
		/// Members are numbered by position, from NONE = 0 through GRABIT = 16. Unity stores
		/// serialized _type fields by that number, so inserting or removing a member would shift
		/// every later value in existing assets.
		/// </summary>
		public enum Type
		{
			NONE,
			HAND,
			BODY,
			IDLE,
			MASSIT,
			PAINT,
			GROUP,
			CAMERA,
			DESKTOP,
			AR,
			TEXT,
			SKETCH,
			[System.Obsolete("The People tool has been deprecated. Rename this value if adding a new tool type.")]
			PEOPLE,
			INSPECT,
			MEASURE,
			VISIBILITY,
			GRABIT
		}

		public enum Mode
		{
			HomeSpace,
			WorkSpace
		}

		// trackpad buttons of a VR tool's base mode, as laid out by VRToolController (0: top, teleport)
		public enum ButtonBinding { ROTATE_LEFT = 1, CONTEXT = 2, ROTATE_RIGHT = 3 }
	}

	public abstract class ToolController : ControllerComponent
	{
		public string friendlyName
		{
			get
			{
				return Tool.Name(type);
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
				// Each subtool's own setter pushes the value further down, so the whole subtree is
				// updated.
				foreach (ToolController toolController in this.subTools)
				{
					toolController.canEdit = value;
				}
			}
		}

		public Tool.Type type
		{
			get
			{
				return _type;
			}
		}

		protected string OutputKey
		{
			get
			{
				// Head maps to T3 and Hand1 maps to T1; every other device type, Hand2 included,
				// uses T2. The tool must be attached, because this reads device.
				VR.DeviceType deviceType = this.device.deviceType;

				if (deviceType == VR.DeviceType.Head)
				{
					return "T3";
				}
				else if (deviceType == VR.DeviceType.Hand1)
				{
					return "T1";
				}
				return "T2";
			}
		}

		public bool attached
		{
			get
			{
				return this.device != null;
			}
		}

		/// <summary>
		/// The tool must be attached, because the undo manager is reached through the device's
		/// room.
		/// </summary>
		public void RegisterAction(UndoRedoAction action)
		{
			this.device.room.undoRedoMgr.AddAction(action);
		}

		public List<ToolController> subTools
		{
			get
			{
				return this._subTools;
			}
		}

		public abstract Port.ISerializer serializer { get; }

		public DeviceController device
		{
			get;
			private set;
		}

		public BaseToolController rootTool
		{
			get;
			protected set;
		}

		public CursorController rootCursor
		{
			get;
			protected set;
		}

		protected CursorController cursor
		{
			get;
			private set;
		}

		private bool _canEdit;

        /// <summary>
        /// A rootTool is derived only when a root cursor is passed in, and the cast requires that
        /// cursor's tool to be a BaseToolController. A cursor found in this tool's children
        /// replaces the inherited one for this tool and everything below it. For example, a tool
        /// given cursor A but owning child cursor B passes B to its subtools.
        /// </summary>
        public virtual void Attach(DeviceController device, CursorController rootCursor)
		{
			base.Init(device.player);
			this.device = device;

			if (rootCursor != null)
            {
				rootTool = (BaseToolController)rootCursor.tool;
			}

			cursor = base.gameObject.GetComponentInChildren<CursorController>();
			this.rootCursor = cursor != null ? cursor : rootCursor;
			if (this.cursor != null)
			{
				this.cursor.Init(this);
			}
			foreach (ToolController toolController in this.subTools)
			{
				toolController.Attach(device, this.rootCursor);
			}
		}
		public virtual void Detach()
		{
			// This must run before rootCursor is cleared below, because EnablePointerRay needs the
			// root cursor to restore a ray that this tool disabled.
			this.EnablePointerRay();
			foreach (ToolController toolController in this.subTools)
			{
				toolController.Detach();
			}
			this.device = null;
			this.rootCursor = null;
			this.cursor = null;
		}
		protected virtual void EnableTool()
		{
			this.EnableSubTools();
		}

		protected virtual void DisableTool()
		{
			this.DisablSubTools();
		}
		protected void DisablSubTools()
		{
			foreach (ToolController toolController in this.subTools)
			{
				toolController.DisableTool();
			}
		}

		protected void EnableSubTools()
		{
			foreach (ToolController toolController in this.subTools)
			{
				toolController.EnableTool();
			}
		}

		/// <summary>
		/// If this tool is already attached, the new subtool is attached at once with this tool's
		/// device and root cursor. Otherwise it is attached later, when Attach recurses.
		/// </summary>
		protected T AddSubTool<T>(T newTool) where T : ToolController
		{
			this.subTools.Add(newTool);
			if (this.attached)
			{
				newTool.Attach(this.device, this.rootCursor);
			}
			return newTool;
		}

		protected T RemoveSubTool<T>(T oldTool) where T : ToolController
		{
			this.subTools.Remove(oldTool);
			if (this.attached)
			{
				oldTool.Detach();
			}
			return oldTool;
		}

		public virtual void OnPartnerMessage(string message, object msgObj = null)
		{
			foreach (ToolController toolController in this.subTools)
			{
				toolController.OnPartnerMessage(message, msgObj);
			}
		}
		protected void SendPartnerMessage(string message, object msgObj = null)
		{
			// The message is dropped without any log when there is no device, no partner device,
			// or no tool on the partner.
			if (this.device == null || this.device.Partner == null || this.device.Partner.tool == null)
			{
				return;
			}
			this.device.Partner.tool.OnPartnerMessage(message, msgObj);
		}

		/// <summary>
		/// Subtools are asked in list order, and the first non-null result is returned at once, so
		/// later subtools do not see that event.
		/// </summary>
		public virtual ToolController OnInputEvent(InputArgs args)
		{
			foreach (ToolController toolController in this.subTools)
			{
				ToolController toolController2 = toolController.OnInputEvent(args);
				if (toolController2 != null)
				{
					return toolController2;
				}
			}
			return null;
		}
		protected void UpdateNetwork()
		{
			playerOutput.UpdateData(OutputKey, serializer);
		}

		protected void EnablePointerRay()
		{
			if (!rootCursor)
			{
				Debug.LogError("Enabling pointer ray on tool with no root cursor.  Was the tool attached?", this);
				return;
			}

			// The flag is kept per tool, so repeated enable or disable calls forward only the
			// first change to the cursor.
			if (pointerRayDisabled)
			{
				rootCursor.EnablePointerRay();
				pointerRayDisabled = false;
			}
		}

		protected void DisablePointerRay()
		{
			if (!rootCursor)
			{
				Debug.LogError("Disabling pointer ray on tool with no root cursor.  Was the tool attached?", this);
				return;
			}

			if (!pointerRayDisabled)
			{
				rootCursor.DisablePointerRay();
				pointerRayDisabled = true;
			}
		}

		protected void ShowPointerRay()
		{
			// The show and hide helpers go through rootTool, which must already have been set by
			// Attach or by a subclass.
			if (!raycastVisible)
			{
				raycastVisible = true;
				rootTool.ShowRay();
			}
		}

		protected void HidePointerRay()
		{
			if (raycastVisible)
			{
				raycastVisible = false;
				rootTool.HideRay();
			}
		}

		protected void ShowPointerRayCursor()
		{
			if (!raycastCursorVisible)
			{
				raycastCursorVisible = true;
				rootTool.ShowRayCursor();
			}
		}

		protected void HidePointerRayCursor()
		{
			if (raycastCursorVisible)
			{
				raycastCursorVisible = false;
				rootTool.HideRayCursor();
			}
		}

		[SerializeField] private Tool.Type _type;
		
		public VRUI.ToolUIDesc uiDesc;
		
		protected VRUI.ToolUI2PackedState uiState;
		
		private readonly List<ToolController> _subTools = new List<ToolController>();
		
		private bool pointerRayDisabled;
		
		private bool raycastVisible;
		
		private bool raycastCursorVisible;
	}
}
