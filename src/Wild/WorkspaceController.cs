/*
 * Runs a workspace once Port reports it entered: it follows the matching Port.Space, forwards its
 * updates to the layer controller, builds the content controller on first entry and starts the
 * presentation manager. Tour changes go to OnPresentationStateChanged subscribers, to the
 * presented viewpoint and to players whose guide role changed, while viewpoint registrations keep
 * the presented view in step. CanSpawn limits where the local player may appear, and thumbnail
 * requests go to the capture manager.
 */
using System;
using UnityEngine;
using Port;
using System.Linq;

namespace Wild 
{
	public class WorkspaceController : SpaceController
	{
		[SerializeField]
		CaptureManager captureManager;
		PresentationManager presentationManager;
		internal override PresentationManager PresentationManager => presentationManager;

		Port.Space portSpace;
		PortSpaceContentController contentController;

		public override IViewpointManager ViewpointManager => contentController?.viewpointManager;
		protected override ISpaceContentController SpaceContentController => contentController;
		public override bool canEdit => portSpace != null && portSpace.editable; // not yet entered (ws_SpSwitch comes before ws_EntrSp): no edits
		public override void Init(string spaceId)
		{
			// Handlers added here are removed in OnDestroy by the same method references, so the
			// two lists must stay matched.
			base.Init(spaceId);

			port.msg.Add<Port.Content>("ws_EntrSp", OnEnterSpace);
			port.msg.Add<Port.Content>("_leavespace", OnLeaveSpace);
			presentationManager = new PresentationManager(port);
			presentationManager.OnTourChanged += OnTour;
		}

		protected override void OnDestroy()
		{
			// Clearing the space first unhooks OnSpaceContentUpdated and hands null to the
			// visibility controller.
			SetPortSpace(null);

			port.msg.Remove<Port.Content>("ws_EntrSp", OnEnterSpace);
			port.msg.Remove<Port.Content>("_leavespace", OnLeaveSpace);

			base.OnDestroy();
		}

		Action<bool> onPresentationStateChanged;
		private void OnTour(TourChanged status)
		{
			// Subscribers hear only Starting and Ending; every status is still checked for a
			// presented view and guide changes.
			if (onPresentationStateChanged != null)
			{
				switch (status.status)
				{
				case TourChanged.StatusTypes.Starting:
					onPresentationStateChanged(true);
					break;
				case TourChanged.StatusTypes.Ending:
					onPresentationStateChanged(false);
					break;
				}
			}

			if (status.presentation.isPresenting)
			{
				TryPresentViewpoint(status.presentation.viewId);
			}

			if (status.guides != null)
			{
				foreach (var guideChange in status.guides)
				{
					NotifyPlayerOfPresentationRole(guideChange.personId, guideChange.status);
				}
			}
		}

		private void OnViewpointRegistered(string viewpointId)
		{
			if (presentationManager.presentation.viewId == viewpointId)
			{
				// A viewpoint has registered that we should be presenting, so make sure to show_it
				TryPresentViewpoint(viewpointId);
			}
		}

		private void OnViewpointUnregistered(string viewpointId)
		{
			if (presentationManager.presentation.viewId == viewpointId)
			{
				// Viewpoint we were supposed to be presenting is no longer available, so stop presenting
				PresentViewpoint(null);
			}
		}

		private void OnEnterSpace(Port.Content content)
		{
			// Skips content that isn't a Port.Space or belongs to another space. The space is
			// stored before ws_SpaceP is sent, since canEdit reads it.
			if (!(content is Port.Space)) return;
			if (id != content.id) return;
			Port.Space portSpace = (Port.Space)content;
			SetPortSpace(portSpace);
			// Applies the space's current settings now rather than waiting for an update.
			OnSpaceContentUpdated(portSpace, portSpace.space);

			port.msg.Send("ws_SpaceP", canEdit);

			// Built only once, so entering again reuses it and its viewpoint handlers are not
			// added twice; ViewpointManager reads contentController, so it must exist before those
			// lines.
			if (contentController == null) {
				contentController = new PortSpaceContentController(port, portSpace);
				ViewpointManager.OnViewpointRegistered += OnViewpointRegistered;
				ViewpointManager.OnViewpointUnregistered += OnViewpointUnregistered;
			}

			presentationManager.Start();
			SignalReady();
		}

		private void OnLeaveSpace(Port.Content content)
		{
			// Only stops the presentation; the space, handlers and content controller stay.
			if (id != content.id) return;
			presentationManager.Stop();
		}

		void OnSpaceContentUpdated(Port.Content content, ContentUpdate update)
		{
			var spaceUpdate = update as Port.SpaceUpdate;
			if (spaceUpdate == null) return;
			this.layerController.UpdateSpaceLayers(spaceUpdate);
		}

		void SetPortSpace(Port.Space space)
		{
			// Moves the OnUpdated subscription from the old space to the new one; the same space
			// does nothing.
			if (space == portSpace) return;

			if (portSpace != null)
			{
				portSpace.OnUpdated -= OnSpaceContentUpdated;
			}

			portSpace = space;
			visibilityController.SetSpace(space);

			if (portSpace != null) {
				portSpace.OnUpdated += OnSpaceContentUpdated;
			}
		}

		bool IsStandingInTable(Vector3 standingPosition)
		{
			// Moves the center of the table bounds to the standing height so only the footprint
			// counts; when spaceRect tests false nobody is in the table.
			if (this.spaceRect) {
				Bounds b = this.spaceRect.bounds;
				Vector3 tablePosition = b.center;
				tablePosition.y = standingPosition.y;
				b.center = tablePosition;
				if (b.Contains(standingPosition)) return true;
			}
			return false;
		}

		bool IsInSpace(Vector3 standingPosition)
		{
			// A zero size means no limit.
			if (this.spaceSize.size.magnitude == 0) return true;
			if (this.spaceSize.Contains(standingPosition)) return true;
			return false;
		}

		protected override bool CanSpawn(Vector3 standingPosition)
		{
			// Refuses spots within 0.7 horizontally of another player's head, taken as room
			// position plus head position; players without room data under the space id plus R are
			// skipped.
			float playerNearDist = 0.7f;

			if (IsStandingInTable(standingPosition)) return false;
			if (!IsInSpace(standingPosition)) return false;

			foreach (Port.Person person in port.people)
			{
				if (person.Id == port.GetMyPerson().Id) continue; //skip myself

				Port.ISerializer roomSerializer = person.GetData(id + "R");

				if (roomSerializer != null)
				{
					Vector3 playerRoom = (roomSerializer as RoomSerializer).transform.position;
					Vector3 playerHead = (person.GetData("H") as DeviceSerializer).position;
					Vector3 playerHeadPos = playerRoom + playerHead;
					playerHeadPos.y = standingPosition.y;

					// dont spawn player close to another player
					if (Vector3.Distance(standingPosition, playerHeadPos) < playerNearDist) {
						return false;
					}

				}
			}

			return base.CanSpawn(standingPosition);
		}

		public override void SetPresentationView(string viewId)
		{
			presentationManager.SetPresentationView(viewId);
		}

		public override void StopPresentation()
		{
			presentationManager.StopPresentation();
		}

		public override bool HasPresenter(string userId)
		{
			return presentationManager.IsPresenter(userId);
		}

		public override event Action<bool> OnPresentationStateChanged
		{
			add { onPresentationStateChanged += value; }
			remove { onPresentationStateChanged -= value; }
		}
		public override bool PresentationActive => presentationManager.presentation.isPresenting;
		public override string PresentationViewId => presentationManager.presentation.viewId;

		bool TryPresentViewpoint(string viewId)
		{
			IViewpoint viewpoint;
			// Returns false when the viewpoint isn't registered yet; OnViewpointRegistered tries
			// again once it is.
			if (ViewpointManager.TryGetViewpoint(viewId, out viewpoint))
			{
				PresentViewpoint(viewpoint);
				return true;
			}
			return false;
		}

		public override AsyncJob<string> RequestViewpointThumbnailUpdate(string viewpointId)
		{
			return captureManager.RequestViewpointThumbnailUpdate(viewpointId);
		}

		public override void CancelViewpointThumbnailUpdate(string viewpointId)
		{
			captureManager.CancelViewpointThumbnailUpdate(viewpointId);
		}

		void FlushThumbnailJobs()
		{
			captureManager.Flush();
		}
	}
}
