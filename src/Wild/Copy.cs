/*
 * Builds a row of copies of one grabbed 3D item while the cursor drags, then registers them with
 * the tool and groups them. ArrayToolController keeps the set of copyable grabbables under the
 * cursor and owns a toggle button and two count buttons. It forwards StartCopy, UpdateCopy and
 * FinishCopy from the cursor to ArrayController; the last two depend on state that StartCopy sets.
 * ArrayController owns the copies' content ids and locks the original while copying. Each
 * UpdateTransforms call lays the copies out along a path from the original toward the cursor.
 */
using System.Collections.Generic;
using UnityEngine;
using Port;
using Transform = UnityEngine.Transform;
using Wild.VRUI;

namespace Wild
{
/// <summary>
/// Between copy sessions it stays disabled, so enabled doubles as the flag that a session is
/// running.
/// </summary>
public class ArrayController : ControllerComponent
{
	// The maximum number of copies allowed at one time
	const int MAX_COPIES = 25;

	/// <summary>
	/// Copy ids in creation order: ids[i] is placed as step i+1, and RemoveCopy always drops the
	/// last one.
	/// </summary>
	readonly List<string> ids = new List<string>();
	/// <summary>
	/// Holds the Content3d returned by CopyContent for each copy; FinishCopy reads its position,
	/// rotation and scale from here.
	/// </summary>
	readonly Dictionary<string,Content3d> lookup = new Dictionary<string,Content3d>();
	Port.Content3d original;
	/// <summary>
	/// The original's position in the cursor's local frame at start, so the drag target moves as if
	/// the cursor held the original.
	/// </summary>
	Vector3 originalPositionLocalToCursor;
	/// <summary>
	/// The original's local rotation inverted, times the cursor's space rotation at start. Dividing
	/// it out of the current cursor rotation gives back the original's rotation while the cursor
	/// has not turned.
	/// </summary>
	Quaternion originRotationOffsetInSpace;
	DeviceController hand;

	/// <summary>
	/// Scratch transform made per session. Each update resets it to the original's pose, uses it as
	/// the original's local frame, then steps it from copy to copy.
	/// </summary>
	Transform t1;
	ToolController toolController;
	/// <summary>
	/// EXTRAPOLATE repeats the full cursor offset for each copy, so copies run past the cursor;
	/// INTERPOLATE divides it so the last copy lands on the cursor target.
	/// </summary>
	public enum COPY_MODE
	{
		EXTRAPOLATE = 0,
		INTERPOLATE = 1,
	}
	public int numCopies { get { return ids.Count; } }
	public COPY_MODE copyMode { get; set; }
	public bool CanAddCopies { get { return numCopies < MAX_COPIES; } }

	public void Init(PlayerController player, DeviceController hand, ToolController toolController)
	{
		base.Init(player);
		this.hand = hand;
		enabled = false;
		this.toolController = toolController;
		copyMode = COPY_MODE.INTERPOLATE;
	}
	/// <summary>
	/// Ignored while a session is active. Resets the grid hysteresis and creates the first copy, so
	/// a session never has fewer than one copy.
	/// </summary>
	public void StartCopy(Port.Content3d original, Vector3 originalPositionLocalToCursor, Quaternion originRotationOffsetInSpace)
	{
		if ( enabled ) return;

		port.Lock(original.id, LockLevel.Transform);

		enabled = true;
		this.original = original;
		this.originalPositionLocalToCursor = originalPositionLocalToCursor;
		this.originRotationOffsetInSpace = originRotationOffsetInSpace;
		t1 = new GameObject().transform;
		lastSnappedPosition = Vector3.zero;
		AddCopy();
	}
	/// <summary>
	/// Clones under the original's parent. At MAX_COPIES it returns without doing anything, and
	/// callers that count presses must allow for that.
	/// </summary>
	public void AddCopy()
	{
		if ( numCopies >= MAX_COPIES ) return;

		var id = original.parentid;
		Port.Content cloned = port.CopyContent(original, id, true);
		string newContentId = cloned.id;
		ids.Add(newContentId);
		lookup.Add(newContentId, (Port.Content3d)cloned);
	}
	/// <summary>
	/// A session keeps at least one copy; the newest copy is unlocked and deleted in the port
	/// before it leaves both collections.
	/// </summary>
	public void RemoveCopy()
	{
		if ( numCopies <= 1 ) return;

		int index = ids.Count - 1;
		var id = ids[index];
		port.Unlock(id);
		port.DeleteContent(id);

		ids.RemoveAt(index);
		if (lookup.ContainsKey(id)) lookup.Remove(id);
	}
	/// <summary>
	/// Registers a ContentCreateAction for each copy from its stored transform. With two or more
	/// copies it also groups them with the original under one GroupAction, then resets everything
	/// for the next StartCopy.
	/// </summary>
	public void FinishCopy()
	{
		port.Unlock(original.id);
		foreach (var id in ids)
		{
			port.Unlock(id);
			var content = new Port.Content3dUpdate(id);
			content.position = lookup[id].position;
			content.rotation = lookup[id].rotation;
			content.scale = lookup[id].scale;
			toolController.RegisterAction(new ContentCreateAction(id, content ));
		}
		if(ids.Count > 1)
		{
			// The original joins the group only here; ids is cleared just below.
			ids.Add(original.id);
			var results = Group.GroupContent(player.room.space.GetComponent<WorkspaceVC>(), ids);
			toolController.RegisterAction(new GroupAction(results.groupId, results.oldContent, results.newContent));
		}
		ids.Clear();
		lookup.Clear();

		original = null;

		Destroy(t1.gameObject);
		t1 = null;

		enabled = false;
	}
	/// <summary>
	/// Every call recomputes all copy poses from the original's pose and the cursor; only
	/// lastSnappedPosition carries over between calls.
	/// </summary>
	public void UpdateTransforms(Transform cursorT, Vector3 cursorSpacePosition, Quaternion cursorSpaceRotation)
	{
		if ( !enabled ) return;

		var space = hand.player.room.space.spaceTransform;
		GridController grid = player.GrabParams.Grid;

		var orgPos = PortSdk.PortVec(original.position);
		var orgRot = PortSdk.PortVec(original.rotation);
		t1.position = orgPos;
		t1.rotation = orgRot;

		// Where the original would be if the cursor held it rigidly, in space-local coordinates
		// for grid snapping.
		var snapPos = space.InverseTransformPoint(cursorT.TransformPoint(this.originalPositionLocalToCursor));
		Quaternion snapRot = cursorSpaceRotation * Quaternion.Inverse(originRotationOffsetInSpace);
		var snappedTransformerParameters = grid.SnapLocal(snapRot, snapPos, cursorSpacePosition, false);

		// Target in the original's local frame, so one step offset can be applied in each copy's
		// frame.
		var localTargetPos = t1.InverseTransformPoint(snappedTransformerParameters.position);
		Vector3 finalLocalOffset = localTargetPos;
		// Hysteresis: with cell size 1, last offset (0,0,0) and target (0.5,0,0), the distance 0.5
		// is below 0.9 and the last offset is kept; at (1.2,0,0) it is resnapped and stored. A
		// zero cell size skips snapping.
		if(grid.gridCellSize != 0f)
		{
			if((localTargetPos - lastSnappedPosition).magnitude < grid.gridCellSize*0.9f)
				finalLocalOffset = lastSnappedPosition;
			else
			{
				finalLocalOffset = grid.SnapLocalOffsetInv(localTargetPos, Vector3.zero);
				lastSnappedPosition = finalLocalOffset;
			}
		}

		// Turn of the target relative to the original; the loop applies it once per copy.
		var rot = Quaternion.Inverse(t1.rotation) * snappedTransformerParameters.rotation;

		if ( copyMode == COPY_MODE.INTERPOLATE )
		{
			// Per-copy share of the turn: with 4 copies and a 90 degree target, each step is 22.5
			// degrees and the fourth copy ends at 90.
			rot = Quaternion.Slerp(Quaternion.identity, rot, 1f / numCopies);

			// The last copy ends at R0 times (I + rot + ... + rot^(n-1)) times the step. tranScale
			// is built from identity and rot^1..rot^(n-1) through AddMatrix, and its inverse turns
			// the target offset into the step. With 2 copies and no rotation it is 2I, so the step
			// is half the target.
			Matrix4x4 tranScale = Matrix4x4.identity;
			Quaternion currRot = Quaternion.identity;
			for ( uint i = 1; i < numCopies; ++i )
			{
				currRot *= rot;
				tranScale = tranScale.AddMatrix( Matrix4x4.Rotate(currRot) );
			}
			finalLocalOffset = tranScale.inverse.MultiplyVector(finalLocalOffset);
		}

		// Each copy moves by the step in the previous copy's frame and then turns by rot, which
		// lets the row curve.
		for ( int i = 0; i < numCopies; ++i )
		{
			t1.position = t1.TransformPoint(finalLocalOffset);
			t1.rotation = t1.rotation * rot;

			Vector3 newPos = t1.position;
			// When Snap returns true it has replaced newPos. This copy then takes the original's
			// rotation, and later copies step on from the snapped pose held in t1.
			if (player.axis.Snap(orgPos, orgRot, ref newPos))
			{
				t1.position = newPos;
				t1.rotation = orgRot;
			}

			var content = new Port.Content3dUpdate(ids[i]);
			content.position = PortSdk.PortVec(t1.position);
			content.rotation = PortSdk.PortVec(t1.rotation);

			port.UpdateContent(content);
		}
	}
	// Last snapped local offset
	Vector3 lastSnappedPosition = Vector3.zero;
}

/// <summary>
/// Creates its ArrayController in Attach and destroys it in Detach, wiring cursor contact and
/// trackpad presses to it.
/// </summary>
public sealed class ArrayToolController : ToolController
{
	static uint kUIOverlay_CopyContext = 0;
	static uint kUIOverlay_Copying = 1;
	static ToolUI2VC.IconInfoPacked kUIIcon_CopyContext = new ToolUI2VC.IconInfoPacked((uint)ToolUI2VC.IconsPackedTexture.ToolsIcons, kUIOverlay_CopyContext);
	static ToolUI2VC.IconInfoPacked kUIIcon_Copying = new ToolUI2VC.IconInfoPacked((uint)ToolUI2VC.IconsPackedTexture.ToolsIcons, kUIOverlay_Copying);

	/// <summary>
	/// Arms copy mode. The on state lives here and is mirrored to the single bound button.
	/// </summary>
	private class CopyToggleAction : VRToolController.IVRToolTrackpadButtonAction, VRToolController.ITrackpadButtonHandler
	{
		public ToolUI2VC.IconInfoPacked Icon
		{ get { return kUIIcon_CopyContext; } }

		VRToolController.IVRToolTrackpadButton button;
		bool copyOn, copyLocked;

		public bool CopyOn
		{
			get { return copyOn; }
			set
			{
				if(copyOn != value)
				{
					copyOn = value;
					if(button != null)
						button.Toggled = value;
				}
			}
		}

		public bool ShouldStartCopy
		{
			get { return copyOn && button != null; }
		}

		public void OnBound(VRToolController.IVRToolTrackpadButton button)
		{
			// Only one button may be bound at a time.
			if(this.button != null)
				throw new System.InvalidOperationException("CopyContextAction already bound to button");
			this.button = button;
			this.button.Toggled = copyOn;
		}

		public void OnButtonDown()
		{
			button.Toggled = copyOn = !copyOn;
		}

		public void OnUnbound(VRToolController.IVRToolTrackpadButton button)
		{
			// Only the button that was bound may unbind it.
			if(button != this.button)
				throw new System.InvalidOperationException("OnUnbound called with unexpected button");
			this.button = null;
		}

		public VRToolController.IVRToolTrackpadButtonAxisAction AxisHandler { get { return null; } }

		public void OnButtonExit()
		{ }

		public void OnButtonHeld()
		{ }

		public void OnButtonUp()
		{ }
	}

	/// <summary>
	/// Base for the plus and minus count buttons; a press does nothing while enabled is false.
	/// </summary>
	private abstract class CopyCountAction : VRToolController.IVRToolTrackpadButtonAction, VRToolController.ITrackpadButtonHandler
	{
		public ToolUI2VC.IconInfoPacked Icon
		{ get { return kUIIcon_Copying; } }

		VRToolController.IVRToolTrackpadButton button;
		protected ArrayToolController arrayTool;
		protected bool enabled;

		public bool Enabled
		{
			set
			{
				if(enabled != value)
				{
					enabled = value;
					if(button != null)
						button.Enabled = value;
				}
			}
		}

		public CopyCountAction(ArrayToolController arrayTool)
		{
			this.arrayTool = arrayTool;
		}

		public void OnBound(VRToolController.IVRToolTrackpadButton button)
		{
			button.Enabled = enabled;
		}

		public abstract void OnButtonDown();

		public void OnUnbound(VRToolController.IVRToolTrackpadButton button)
		{ }

		public VRToolController.IVRToolTrackpadButtonAxisAction AxisHandler { get { return null; } }

		public void OnButtonExit()
		{ }

		public void OnButtonHeld()
		{ }

		public void OnButtonUp()
		{ }
	}

	private class IncrementCopyCountAction : CopyCountAction
	{
		public IncrementCopyCountAction(ArrayToolController arrayTool)
			: base(arrayTool)
		{ }

		public override void OnButtonDown()
		{
			if(enabled)
				arrayTool.OnCopyIncrement();
		}
	}

	private class DecrementCopyCountAction : CopyCountAction
	{
		public DecrementCopyCountAction(ArrayToolController arrayTool)
			: base(arrayTool)
		{ }

		public override void OnButtonDown()
		{
			if(enabled)
				arrayTool.OnCopyDecrement();
		}
	}

	CopyToggleAction copyToggleAction = null;
	IncrementCopyCountAction copyIncrementAction = null;
	DecrementCopyCountAction copyDecrementAction = null;
	/// <summary>
	/// Net presses since StartCopy, increments minus decrements. ArrayController should hold 1 +
	/// |copyDelta| copies, and the sign chooses the mode.
	/// </summary>
	int copyDelta;

	ArrayController arrayController = null;
	/// <summary>
	/// Grabbables in cursor contact that are not transform locked and are interactable; StartCopy
	/// copies one of them.
	/// </summary>
	HashSet<SpaceObjectGrabbable> copyableFocus = null;

	public override Port.ISerializer serializer { get { return null; } }

	public VRToolController.VRToolTrackpadButtonsMode CopyingMode { get; private set; }
	public VRToolController.IVRToolTrackpadButtonAction CopyToggleContextAction { get { return copyToggleAction; } }

	/// <summary>
	/// Needs the toggle on and bound, plus at least one copyable item under the cursor.
	/// </summary>
	public bool CanStart
	{
		get { return copyToggleAction.ShouldStartCopy && copyableFocus.Count > 0; }
	}

	public bool IsCopying
	{
		get { return arrayController.enabled; }
	}

	public bool CopyToggleOn
	{
		get { return copyToggleAction.CopyOn; }
	}

	void AddCopyableFocus(CursorController cursor, IAbility ability)
	{
		var spaceObjectGrabbable = ability as SpaceObjectGrabbable;
		if(spaceObjectGrabbable != null)
			AddCopyableFocus(cursor, spaceObjectGrabbable);
	}

	void RemoveCopyableFocus(IAbility ability)
	{
		var spaceObjectGrabbable = ability as SpaceObjectGrabbable;
		if(spaceObjectGrabbable != null)
			RemoveCopyableFocus(spaceObjectGrabbable);
	}

	/// <summary>
	/// Seeds the set from the root cursor's focus, checking copyability against the given cursor.
	/// </summary>
	void UpdateCopyableFocus(CursorController cursor)
	{
		var focus = rootCursor.focus;
		for(int i = 0 ; i < focus.Count ; ++i)
		{
			var spaceObjectGrabbable = focus[i] as SpaceObjectGrabbable;
			if(spaceObjectGrabbable != null)
				AddCopyableFocus(cursor, spaceObjectGrabbable);
		}
	}

	void ClearCopyableFocus()
	{
		copyableFocus.Clear();
	}

	void AddCopyableFocus(SpaceObjectGrabbable spaceObjectGrabbable)
	{
		copyableFocus.Add(spaceObjectGrabbable);
	}

	bool IsCopyable(CursorController cursor, SpaceObjectGrabbable spaceObjectGrabbable)
	{
		return !spaceObjectGrabbable.transformLocked && spaceObjectGrabbable.IsInteractable(cursor);
	}

	void AddCopyableFocus(CursorController cursor, SpaceObjectGrabbable spaceObjectGrabbable)
	{
		if(IsCopyable(cursor, spaceObjectGrabbable))
			AddCopyableFocus(spaceObjectGrabbable);
	}

	/// <summary>
	/// Re-checks one item and adds or removes it so its membership matches its current copyability.
	/// </summary>
	void UpdateCopyableFocus(CursorController cursor, SpaceObjectGrabbable spaceObjectGrabbable)
	{
		bool isCopyable = IsCopyable(cursor, spaceObjectGrabbable);
		if(!copyableFocus.Contains(spaceObjectGrabbable))
		{
			if(isCopyable)
				AddCopyableFocus(spaceObjectGrabbable);
		}
		else if(!isCopyable)
		{
			RemoveCopyableFocus(spaceObjectGrabbable);
		}
	}

	void UpdateCopyableFocus(CursorController cursor, IAbility ability)
	{
		var spaceObjectGrabbable = ability as SpaceObjectGrabbable;
		if(spaceObjectGrabbable != null)
			UpdateCopyableFocus(cursor, spaceObjectGrabbable);
	}

	void RemoveCopyableFocus(SpaceObjectGrabbable spaceObjectGrabbable)
	{
		copyableFocus.Remove(spaceObjectGrabbable);
	}

	public override void Attach(DeviceController device, CursorController rootCursor)
	{
		base.Attach(device, rootCursor);

		arrayController = gameObject.AddComponent<ArrayController>();
		arrayController.Init(player, device, this);

		// Two-button mode: index 0 adds steps and index 1 subtracts them.
		CopyingMode = new VRToolController.VRToolTrackpadButtonsMode(2);
		CopyingMode[0] = copyIncrementAction = new IncrementCopyCountAction(this);
		CopyingMode[1] = copyDecrementAction = new DecrementCopyCountAction(this);

		copyToggleAction = new CopyToggleAction();

		copyableFocus = new HashSet<SpaceObjectGrabbable>();
		UpdateCopyableFocus(rootCursor);

		// If an ability we're interested in is destroyed then remove it
		port.msg.Add<IAbility>(Room.AbilityDestroySelName, RemoveCopyableFocus);
	}

	public override void Detach()
	{
		port.msg.Remove<IAbility>(Room.AbilityDestroySelName, RemoveCopyableFocus);

		// Commits a copy in progress before the controller is destroyed.
		if(IsCopying)
			FinishCopy();

		Object.Destroy(arrayController);

		base.Detach();
	}

	public override ToolController OnInputEvent(InputArgs args)
	{
		var inputEvent = args.e;
		var action = inputEvent.action;
		switch (inputEvent.GetKey())
		{
			// Collision Down adds the touched ability if it can be copied and Up removes it; every
			// event then goes on to the base tool.
			case InputKey.COLLISION:
				var collisonEvent = (CollisionInputEvent)inputEvent;
				switch (action)
				{
					case InputEvent.Action.Down:
						AddCopyableFocus(args.cursor, collisonEvent.ability);
						break;
					case InputEvent.Action.Up:
						RemoveCopyableFocus(collisonEvent.ability);
						break;
				}
				break;
		}

		return base.OnInputEvent(args);
	}

	/// <summary>
	/// A button is enabled when its press would remove a copy, or when there is room to add one.
	/// Increment removes in INTERPOLATE and decrement removes in EXTRAPOLATE.
	/// </summary>
	void UpdateCountActions()
	{
		var mode = arrayController.copyMode;
		var canAdd = arrayController.CanAddCopies;

		copyIncrementAction.Enabled = (mode == ArrayController.COPY_MODE.INTERPOLATE) | canAdd;
		copyDecrementAction.Enabled = (mode == ArrayController.COPY_MODE.EXTRAPOLATE) | canAdd;
	}

	void ValidateCountDelta()
	{
		// After two decrements copyDelta is -2, so 3 copies are expected. A mismatch, as when an
		// add is refused at the limit, is only logged.
		var test = 1 + System.Math.Abs(copyDelta);
		var count = arrayController.numCopies;
		if(test != count)
			Debug.LogError(string.Format("ArrayController.numCopies != expectedCount: {0} != {1}", count, test));
	}

	/// <summary>
	/// Below zero a press takes back an interpolated copy. At zero it switches to EXTRAPOLATE
	/// first, and above zero it adds another copy. Trace: from 0, one press gives 2 copies
	/// extrapolating, and a decrement then returns to 1.
	/// </summary>
	void OnCopyIncrement()
	{
		if(copyDelta < 0)
		{
			arrayController.RemoveCopy();
		}
		else
		{
			if(copyDelta == 0)
				arrayController.copyMode = ArrayController.COPY_MODE.EXTRAPOLATE;
			arrayController.AddCopy();
		}
		copyDelta += 1;

		UpdateCountActions();
		ValidateCountDelta();
	}

	/// <summary>
	/// Mirrors OnCopyIncrement: at zero it switches to INTERPOLATE and adds, so copyDelta -1 means
	/// 2 copies splitting the span to the cursor.
	/// </summary>
	void OnCopyDecrement()
	{
		if(copyDelta > 0)
		{
			arrayController.RemoveCopy();
		}
		else
		{
			if(copyDelta == 0)
				arrayController.copyMode = ArrayController.COPY_MODE.INTERPOLATE;
			arrayController.AddCopy();
		}
		copyDelta -= 1;

		UpdateCountActions();
		ValidateCountDelta();
	}

	/// <summary>
	/// Only the first item the set enumerates is copied. Its position and rotation are taken
	/// relative to the cursor at this moment.
	/// </summary>
	public void StartCopy(CursorController cursor)
	{
		var cursorT = cursor.transform;
		var spaceT = cursor.device.room.space.spaceTransform;
		foreach(var f in copyableFocus)
		{
			var t = f.transform;
			var cursorSpaceOrigin = cursorT.InverseTransformPoint(t.position);
			var cursorSpaceRotation = Quaternion.Inverse(t.localRotation) * spaceT.InverseTransformRotation(cursorT.rotation);
			StartCopy(f.hierarchyContent, cursorSpaceOrigin, cursorSpaceRotation);
			break;
		}
	}

	/// <summary>
	/// Meant to run repeatedly while copying; it gives the controller the cursor pose in
	/// space-local terms.
	/// </summary>
	public void UpdateCopy(CursorController cursor)
	{
		var cursorT = cursor.transform;
		var spaceT = cursor.device.room.space.spaceTransform;
		var cursorSpacePosition = spaceT.InverseTransformPoint(cursorT.position);
		var cursorSpaceRotation = spaceT.InverseTransformRotation(cursorT.rotation);

		this.arrayController.UpdateTransforms(cursorT, cursorSpacePosition, cursorSpaceRotation);
	}

	/// <summary>
	/// Also turns the toggle off, so the next copy needs another toggle press.
	/// </summary>
	public void FinishCopy()
	{
		this.arrayController.FinishCopy();
		this.copyToggleAction.CopyOn = false;
	}

	/// <summary>
	/// Resets copyDelta to match the single copy that StartCopy creates, and enables both count
	/// buttons.
	/// </summary>
	void StartCopy(Port.Content3d original, Vector3 originalPositionLocalToCursor, Quaternion originRotationOffsetInSpace)
	{
		copyDelta = 0;
		copyIncrementAction.Enabled = true;
		copyDecrementAction.Enabled = true;
		arrayController.StartCopy(original, originalPositionLocalToCursor, originRotationOffsetInSpace);
	}
}

public sealed class ArrayToolVC : ToolVC
{ }
} // end namespace Wild
