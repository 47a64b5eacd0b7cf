/*
 * Lets a person's cursors push, grab and pull out one portfolio entry. It never moves itself
 * directly. Push depth, drag poses and resets are sent as UpdateItemArgs on a channel keyed by
 * person and mode. The shared PortfolioScrollable state decides whether a drag is held at its
 * start, scrolls the list, or lifts the item out. A layer jump into the space marks the item
 * popped out, and releasing it then spawns the item. A prop is copied or linked into an editable
 * space, a space opens a portal, a tool is selected and a collection is opened. Pressing past
 * pushDepth, a click or a pointer-ray click selects the item instead. Init must run before any
 * channel is used, because the channel keys are built from personId and mode.
 */
using System.Collections.Generic;
using UnityEngine;
using Transform = UnityEngine.Transform;

using Port;
using Port.Msg;
using Port.Parse;

namespace Wild {
	public class PortfolioItemGrabbable : Grabbable, IPointerRayAbility {
		private enum AddMode { Copy, Link }


		/// <summary>
		/// PreloadContent only prefetches ids that start with this prefix.
		/// </summary>
		private const string GroupType = "m.";
		private const string MATERIAL = "MATERIAL";
		/// <summary>
		/// Both spawn scales are multiplied by the ratio of the room's world x scale to the space
		/// transform's world x scale.
		/// </summary>
		private static readonly float MaterialSpawnScale = 0.8f;
		private static readonly float BrowserSpawnScale = 0.3048f;
		private const float kPointerRayGrabSpeed = 10f;


		private Router.Channel<Portfolio.UpdateItemArgs> _ch;
		/// <summary>
		/// The channel is built on first use, after Init has set personId and mode, and is cached
		/// after that.
		/// </summary>
		private Router.Channel<Portfolio.UpdateItemArgs> ch {
			get {
				if (_ch == null) {
					_ch = port.msg.GetChannel<Portfolio.UpdateItemArgs>(
						Portfolio.GetEventKey(personId, mode, Portfolio.Events.UPDATE_ITEM)
					);
				}
				return _ch;
			}
		}

		private Router.Channel<Portfolio.State> _closeCh;
		private Router.Channel<Portfolio.State> closeCh {
			get {
				if(_closeCh == null) {
					_closeCh = port.msg.GetChannel<Portfolio.State>(
						Portfolio.GetEventKey(personId, Portfolio.Events.UPDATE_STATE)
					);
				}
				return _closeCh;
			}
		}

		private Router.Channel<string, bool> _focusCh;
		private Router.Channel<string, bool> focusCh {
			get {
				if(_focusCh == null) {
					_focusCh = port.msg.GetChannel<string, bool>(
						Portfolio.GetEventKey(personId, Portfolio.Events.FOCUS)
					);
				}
				return _focusCh;
			}
		}


		private PortfolioScrollable scrollable;

		public Portfolio.ItemType type { get; private set; }

		public bool ShowCursor { get { return true; } }

		public override string abilityId { get { return facetId; } }

		public string facetId { get; private set; }


		protected string itemId;
		protected string personId;
		private string spaceId;
		private Portfolio.Mode mode;
		private string updateKey;
		private bool poppedOut;
		protected bool readyToPush;
		private TriggerController grabByPointerTarget;
		private float grabByPointerTime;
		private Quaternion grabByPointerStartLocalRot;
		private Vector3 grabByPointerStartLocalPos;


		/// <summary>
		/// A drag must move more than this along local +z from its start before the item locks to
		/// ITEM state.
		/// </summary>
		private float kDragLockDist = 0.04f;
		public bool canPush = true;
		public float pushDepth = 0.06f;


		public void Init(string itemId, string personId, Portfolio.ItemType type, Portfolio.Mode mode, string spaceId, PortfolioScrollable scrollable) {
			facetId = Portfolio.GetItemKey(personId, itemId);

			this.itemId = itemId;
			this.personId = personId;
			this.spaceId = spaceId;
			this.type = type;
			this.mode = mode;
			this.scrollable = scrollable;

			poppedOut = false;
		}

		public override void Setup(CursorController cursor, AxisConstraints axis) {
		}


		public override void OnLayerJump(string layerKey) {
			// While an item drag holds ITEM state, a collection is not carried across layers. The
			// drag is cancelled and the collection is opened instead.
			if (type == Portfolio.ItemType.COLLECTION && scrollable.state == PortfolioScrollable.ScrollState.ITEM) {
				CancelDrag(); // prevent silly animation of collection as it pops back out
				SelectCollection();
				return;
			}

			if (dragging) {
				// Only the person's own portfolio layer and the space layer count. Only the space
				// layer sets poppedOut.
				if (layerKey == Portfolio.GetChannelKey(personId)
					|| layerKey == spaceId) {

					poppedOut = layerKey == spaceId;
					var args = new Portfolio.UpdateItemArgs();
					args.itemUpdateType = Portfolio.ItemUpdateType.LAYER_JUMP;
					args.itemId = itemId;
					args.layerKey = layerKey;
					ch.Send(args);

					if (poppedOut) {
						PreloadContent(itemId);
						// A space is acted on as soon as it leaves the portfolio, and its grab is
						// dropped.
						if(type == Portfolio.ItemType.SPACE) {
							Select();
							CancelGrab();
						}
					}
				}
			}
		}

		public override bool OnCursorEnter(CursorController cursor) {
			if(!base.OnCursorEnter(cursor)) {
				return false;
			}
			focusCh.Send(itemId, true);
			return true;
		}

		public override bool OnCursorExit(CursorController cursor) {
			if (!base.OnCursorExit(cursor)) {
				return false;
			}

			ResetPushPosition();
			focusCh.Send(itemId, false);
			return true;
		}

		protected virtual void Update() {
			UpdatePushPosition();
		}

		protected virtual void OnDestroy() {
			port.msg.GetChannel<IAbility>("ws_abl_dstr").Send(this);
		}

		/// <summary>
		/// Check if we're pressing this towards the deck
		/// </summary>
		protected virtual void UpdatePushPosition() {
			// Pushing is re-armed whenever it cannot happen, so the next press can select.
			if (!canPush || dragging || currentCursor == null) {
				readyToPush = true;
				return;
			}

			// The cursor's depth in the parent's space is clamped to [-pushDepth, 0]. With
			// pushDepth 0.06, a cursor at z -0.08 clamps to -0.06 and selects once. readyToPush
			// then stays false until the clamped z returns to exactly 0, so holding the press does
			// not select again.
			float z = grabTransform.parent.InverseTransformPoint(currentCursor.transform.position).z;
			Vector3 pos = grabTransform.localPosition;
			pos.z = Mathf.Clamp(z, -pushDepth, 0);
			
			if (readyToPush && pos.z <= -pushDepth) {
				readyToPush = false;
				Select();
				return;
			}
			
			if (pos.z == 0.0f) {
				readyToPush = true;
			}

			UpdatePosition(pos);
		}

		protected virtual void ResetPushPosition() {
			// Resets only while hovered and not dragging, so a drag pose is never overwritten.
			if (dragging || currentCursor == null) {
				return;
			}

			var pos = grabTransform.localPosition;
			pos.z = 0;

			UpdatePosition(pos);
		}

		protected void UpdatePosition(Vector3 newPos) {
			UpdatePosition(newPos, grabTransform.localRotation);
		}

		protected void UpdatePosition(Vector3 newPos, Quaternion newRot) {
			ch.Send(GetTransformArgs(newPos, newRot, grabTransform.localScale));
		}

		protected override void SendTransform(Vector3 newPos, Quaternion newRot, Vector3 newLocalScale) {
			if (scrollable == null) {
				return;
			}

			// In NONE state, a move of more than kDragLockDist toward +z switches to ITEM.
			// Example: start z 0 and new z 0.05 gives a difference of -0.05, which is below -0.04.
			// Below that distance x and y stay pinned, z cannot fall behind the start, and the
			// rotation is held. SCROLLING hands the drag to the list by cancelling this grab.
			switch (scrollable.state) {
				case PortfolioScrollable.ScrollState.NONE:
					// Determine whether to lock the item or scroll
					if ((startPos - newPos).z < -kDragLockDist) { // Locked both to the side and depth of initial grab
						scrollable.state = PortfolioScrollable.ScrollState.ITEM;
					} else {
						newPos.x = startPos.x;
						newPos.y = startPos.y;
						newPos.z = Mathf.Max(startPos.z, newPos.z);
						newRot = startRot;
					}
					break;
				case PortfolioScrollable.ScrollState.SCROLLING:
					poppedOut = false;
					CancelGrab();
					break;
			}

			if (dragging) {
				ch.Send(GetTransformArgs(newPos, newRot, newLocalScale));
			}
		}

		private Portfolio.UpdateItemArgs GetTransformArgs(Vector3 pos, Quaternion rot, Vector3 scale) {
			return new Portfolio.UpdateItemArgs() {
				itemUpdateType = Portfolio.ItemUpdateType.TRANSFORM,
				itemId = itemId,
				transform = new TransformSerializer() {
					position = pos,
					rotation = rot,
					scale = scale
				},
			};
		}


		protected override void StopDrag(bool cancel = false) {
			// A spawn happens only for a completed drag that left the portfolio. RESET_TRANSFORM
			// is always sent so the entry snaps back to its slot.
			if (!cancel && poppedOut) {
				SpawnItem(false);
			}
			poppedOut = false;

			Portfolio.UpdateItemArgs args = new Portfolio.UpdateItemArgs();
			args.itemUpdateType = Portfolio.ItemUpdateType.RESET_TRANSFORM;
			args.itemId = itemId;
			ch.Send(args);

			base.StopDrag(cancel);
		}

		private void SpawnItem(bool closePortfolio) {
			if (lastActiveCursor == null) {
				Debug.LogError("Trying to spawn an item without a cursor");
				return;
			}

			// Only the portfolio's owner can spawn from it.
			if (lastActiveCursor.player.Id != personId) {
				return;
			}

			var di = currentRoom.space.spaceTransform;
			// The pose is converted into the space transform's local coordinates, which is the
			// form the content update expects.
			Vec3 pos = PortSdk.PortVec(di.InverseTransformPoint(transform.position));
			Vec4 rot = PortSdk.PortVec(di.InverseTransformRotation(transform.rotation));

			if (closePortfolio) {
				closeCh.Send(Portfolio.State.CLOSED);
			}

			ReportSelectedItemMetric();

			switch (type) {
				case Portfolio.ItemType.PROP: {
						// Props are added only when the current space is editable.
						if (port.FindContent(spaceId).editable) {
							AddFromLibrary(port.FindContent(itemId) as Content3d, pos, rot);
						}
					}
					break;
				case Portfolio.ItemType.SPACE: {
						// No portal is opened to the space the person is already in.
						if (itemId != spaceId) {
							lastActiveCursor.player.portal.Show(
								currentRoom.spaceId,
								itemId,
								lastActiveCursor.transform.position
							);
							port.msg.Send("ws_PoO_" + currentRoom.spaceId, lastActiveCursor);
						}
					}
					break;
				case Portfolio.ItemType.COLLECTION:
					SelectCollection();
					break;
				case Portfolio.ItemType.TOOL:
					lastActiveCursor.player.toolManager.SelectToolHead(
						Tool.FromKey(itemId),
						lastActiveCursor.device.deviceType
					);
					break;
			}
		}

		private void ReportSelectedItemMetric() {
			switch (type) {
				case Portfolio.ItemType.PROP:
				case Portfolio.ItemType.SPACE:
				case Portfolio.ItemType.MATERIAL: {
						port.Increment("spawn_item", 1, new Dictionary<string, string>() {
							{ "type", type.ToString() }
						});
						break;
					}
				case Portfolio.ItemType.TOOL: {
						port.Increment("select_tool", 1, new Dictionary<string, string>() {
							{ "type", Tool.FromKey(itemId).ToString() }
						});
						break;
					}
			}
		}

		private void CreateContent(Content3dUpdate content) {
			// create the content in the scene
			port.CreateContent(content);
			Wildspace.Events.SendUndoRedoAction(port.msg, new ContentCreateAction(content.id, content));
		}

		/// <summary>
		/// Get the contents immediately so the duplication doesn't need to make a trip to the api
		/// </summary>
		/// <param name="contentid"></param>
		private void PreloadContent(string contentid) {
			if(string.IsNullOrEmpty(spaceId)
				|| string.IsNullOrEmpty(port.spaceid)
				|| string.IsNullOrEmpty(contentid)) {
					return;
				}

			var space = port.FindContent(spaceId);

			if(space == null || !space.editable) {
				return;
			}

			// Only ids with the group prefix are queried ahead of time; other ids return here.
			if (!contentid.StartsWith(GroupType)) {
				return;
			}

			port.QueryContentTree(contentid, null);
		}

		private void AddFromLibrary(Content3d src, Vec3 pos, Vec4 rot) {
			if (src == null || string.IsNullOrEmpty(port.spaceid)) {
				return;
			}

			// Content with an integration id is copied directly. The callback records undo once
			// the remote content is created. Other content first has its tree queried, then is
			// added in QueryFinished.
			if (!string.IsNullOrEmpty(Port.Exp.Id.ExtractIntegration(src.id))) {
				Port.RemoteContentCreated cb = upd => {
					Content3dUpdate cud = upd as Content3dUpdate;
					if(cud != null) {
						Wildspace.Events.SendUndoRedoAction(port.msg, new ContentCreateAction(cud.id, cud));
					}
				};
				CopyFromLibrary(src, pos, rot, cb);
				return;
			}

			port.QueryContentTree(src.id, finished => QueryFinished(finished, pos, rot));
		}

		private void QueryFinished(QueryContentResponse resp, Vec3 pos, Vec4 rot) {
			if (resp.content == null) {
				return;
			}

			var cont = resp.content as Content3d;

			if (cont == null) {
				return;
			}

			AddMode mode = LinkMode(cont.id);

			if (mode == AddMode.Link) {
				LinkFromLibrary(cont, pos, rot);
			} else {
				CopyFromLibrary(cont, pos, rot);
			}
		}

		private static AddMode LinkMode(string contentid) {
			// Returns Link only when linking is enabled, the id has no integration, and the id
			// starts with "p.". Every other case returns Copy.
			if(!Wildspace.configEnableLinking.Value) {
				return AddMode.Copy;
			}
			if (!string.IsNullOrEmpty(Port.Exp.Id.ExtractIntegration(contentid))) {
				return AddMode.Copy;
			}
			if (!string.IsNullOrEmpty(contentid) && contentid.StartsWithFast("p.")) {
				return AddMode.Link;
			}
			return AddMode.Copy;
		}

		private void CopyFromLibrary(Content3d src, Vec3 pos, Vec4 rot, RemoteContentCreated rcc = null) {
			if (src == null || string.IsNullOrEmpty(port.spaceid)) {
				return;
			}

			// Pose and scale are applied only to the root update. Example for a material, with
			// room x scale 2 and space x scale 1: 0.8 * 2 / 1 = 1.6.
			System.Action<int, Content, ContentUpdate> cu = (depth, c, u) => {
				if (c.id != src.id) {
					return;
				}

				Content3dUpdate cud = u as Content3dUpdate;

				if (cud != null) {
					cud.position = pos;
					cud.rotation = rot;
					float s;

					var p = src as Port.Prop;
					if (p != null && p.proptype == MATERIAL) {
						s = MaterialSpawnScale * currentRoom.transform.lossyScale.x / currentRoom.space.spaceTransform.lossyScale.x;
					} else if (src is Browser) {
						s = BrowserSpawnScale * currentRoom.transform.lossyScale.x / currentRoom.space.spaceTransform.lossyScale.x;
					} else {
						s = 1;
					}

					cud.scale = PortSdk.PortVec(Vector3.one * s);
				}
			};


			// create the content in the scene
			Content3d val = port.CopyContent(
				src,
				port.spaceid,
				false,
				cu,
				rcc
			) as Content3d;
			// Undo is recorded only when CopyContent returns a Content3d.
			if (val != null) {
				Wildspace.Events.SendUndoRedoAction(port.msg, new ContentCreateAction(val.id, val.content3d));
			}
		}

		private void LinkFromLibrary(Content3d src, Vec3 pos, Vec4 rot) {
			if (src == null || string.IsNullOrEmpty(port.spaceid)) {
				Debug.LogError("LinkFromLibrary() error missing src or space");
				return;
			}

			var cmds = new CommandBuilder();
			var update = new Link3dUpdate();
			update.parentid = port.spaceid;
			update.srcid = src.id;
			update.position = pos;
			update.rotation = rot;

			Port.Prop p = src as Port.Prop;
			// Here only materials get the room-relative scale; every other link gets unit scale.
			if (p != null && p.proptype == MATERIAL) {
				var s = MaterialSpawnScale * currentRoom.transform.lossyScale.x / currentRoom.space.spaceTransform.lossyScale.x;
				update.scale = PortSdk.PortVec(Vector3.one * s);
			} else {
				update.scale = new Vec3(1, 1, 1);
			}

			cmds.AddCreateContent(update);
			port.RunCommands(cmds);
		}

		protected override void OnSingleClick(CursorController cursor) {
			base.OnSingleClick(cursor);
			// A release that spawned a popped-out item is not also treated as a selection.
			if (!poppedOut) {
				Select();
			}
		}

		public virtual void Select() {
			// A non-owner cursor, a missing cursor, or pushing turned off can only spawn spaces,
			// and never closes the portfolio.
			if (!canPush || currentCursor == null || currentCursor.player.Id != personId) {
				if (type == Portfolio.ItemType.SPACE) {
					ResetPushPosition();
					SpawnItem(false);
				}
				return;
			}

			ResetPushPosition();

			switch (type) {
				case Portfolio.ItemType.PROP: {
						// Spawning a prop also closes the portfolio; tools keep it open.
						SpawnItem(true);
						break;
					}
				case Portfolio.ItemType.COLLECTION: {
						SelectCollection();
						break;
					}
				case Portfolio.ItemType.TOOL:
					SpawnItem(false);
					break;
				default: {
					// Item types not handled above are sent for editing together with their type.
					port.msg.Send(
						Portfolio.GetEventKey(personId, Portfolio.Events.EDIT_ITEM),
						itemId,
						type
					);
					break;
				}

			}
		}

		private void SelectCollection() {
			port.msg.Send(
				Portfolio.GetEventKey(personId, Portfolio.Mode.LIBRARY, Portfolio.Events.SELECT_COLLECTION),
				itemId
			);
		}



		public void OnPointerRayEnter(TriggerController cursor) {
			cursor.player.AddFocus(facetId);
			if (rumbleOnFocus) {
				cursor.device.Rumble(150);
			}
		}


		public void OnPointerRayStay(TriggerController cursor) {
			// Nothing to do
		}


		public void OnPointerRayExit(TriggerController cursor) {
			cursor.player.RemoveFocus(facetId);
		}


		public void OnPointerDown(TriggerController cursor, int button = 0) {
			if(button != 0) {
				return;
			}
			// Only props can be grabbed through the pointer ray, and only by one pointer at a
			// time. The target is cleared again if the grab tool refuses.
			switch (type) {
				case Portfolio.ItemType.PROP:
					if (!grabByPointerTarget) {
						grabByPointerTarget = cursor;
						grabByPointerTime = 0;
						grabByPointerStartLocalPos = transform.localPosition;
						grabByPointerStartLocalRot = transform.localRotation;

						var device = cursor.device;
						if (device.tool.grab.Grab(this)) {
							// The device's layer is applied at once, so the grabbed prop can pop
							// out on the first press.
							OnLayerJump(device.layerKey);
						} else {
							grabByPointerTarget = null;
						}
					}
					break;
			}
		}


		public void OnPointerHeld(TriggerController cursor, int button = 0) {
			if (grabByPointerTarget) {
				cursor.device.tool.grab.Hold();
			}
		}


		public void OnPointerUp(TriggerController cursor, int button = 0) {
			switch (type) {
				case Portfolio.ItemType.PROP:
					// Only the pointer that started the grab can release it.
					if (cursor == grabByPointerTarget) {
						grabByPointerTarget = null;
						cursor.device.tool.grab.Release(this);
					}
					break;
			}
		}


		public void OnPointerClick(TriggerController cursor, int button = 0) {
			if(button != 0) {
				return;
			}
			switch (type) {
				case Portfolio.ItemType.SPACE:
					Wildspace.Events.SendSpaceRequestSwitch(itemId);
					break;
				case Portfolio.ItemType.COLLECTION:
					SelectCollection();
					break;
			}
		}


		public override void OnTriggerCtrlEnter(TriggerController trigger) {
			base.OnTriggerCtrlEnter(trigger);
			// While a trigger is in contact, its pointer ray is off, so direct grabbing and the
			// ray do not act together.
			trigger.DisablePointerRay();
		}


		public override void OnTriggerCtrlExit(TriggerController trigger) {
			base.OnTriggerCtrlExit(trigger);
			trigger.EnablePointerRay();
		}


		public override void OnGrabHold(CursorController cursor) {
			if (grabByPointerTarget) {
				// Advances 10 units per second, so the item travels from its start pose to the
				// pointer in about 0.1 s. At 0.05 s it is halfway. The pose is still routed
				// through SendTransform, so the scroll rules apply.
				grabByPointerTime += Time.deltaTime * kPointerRayGrabSpeed;

				Transform ct = grabByPointerTarget.transform;
				Vector3 newLocalPos = transform.parent.InverseTransformPoint(ct.position);
				Quaternion newLocalRot = transform.parent.InverseTransformRotation(ct.TransformRotation(Quaternion.AngleAxis(180f, Vector3.up)));
				SendTransform(
					Vector3.Lerp(grabByPointerStartLocalPos, newLocalPos, grabByPointerTime),
					Quaternion.Lerp(grabByPointerStartLocalRot, newLocalRot, grabByPointerTime),
					transform.localScale
				);
			} else {
				base.OnGrabHold(cursor);
			}
		}
	}
}
