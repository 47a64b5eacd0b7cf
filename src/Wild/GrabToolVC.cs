/*
 * Mirrors grab tool state onto the scene. It activates the graphic for data.state and marks each
 * focused or grabbed id on its registered GrabbableView objects. prevIds remembers which ids were
 * marked, so ids that drop out of both lists are set back to IDLE on the next update. OnDestroy
 * resets the remaining ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Port;
using static Wild.VR;

namespace Wild
{
	public class GrabToolVC : ToolVC
	{
		private List<string> prevIds = new List<string>();

		public GameObject[] graphicStates;

		void Awake()
		{
			AcivateState(0);
		}

		public override void UpdateData(ISerializer newData)
		{
			var data = newData as GrabToolSerializer;
			AcivateState(data.state);

			// Ids that are both focused and grabbed are left out here and shown as GRABBED below.
			var focusIds = data.focusIds.FindAll(x=> !data.grabbingIds.Contains(x));
			var old = new List<string>(prevIds);
			prevIds.Clear();
			foreach (var id in focusIds)
			{
                SetState(id, GrabbableView.State.FOCUSED);
				prevIds.Add(id);
				// Ids still present are taken out of old, so only the ones that vanished are reset
				// to IDLE.
				if (old.Contains(id)) old.Remove(id);
            }

			foreach (var id in data.grabbingIds)
			{
				SetState(id, GrabbableView.State.GRABBED);
				prevIds.Add(id);
				if (old.Contains(id)) old.Remove(id);
			}

			foreach (var id in old)
			{
				SetState(id, GrabbableView.State.IDLE);
			}
		}

		void AcivateState(int i)
		{
			foreach (GameObject g in graphicStates)
			{
				g.SetActive(false);
			}
			// data.state indexes graphicStates directly, so it must be within the array bounds.
			graphicStates[i].SetActive(true);
		}

		void OnDestroy()
		{
			ClearPrev();
		}

		void ClearPrev()
		{
			foreach (string id in prevIds)
			{
                SetState(id, GrabbableView.State.IDLE);

			}
			prevIds.Clear();
		}

		void SetState(string id, GrabbableView.State st)
		{
			List<GrabbableView> gs;
			// Several views can be registered under one id; ids with no registry entry are
			// skipped.
			if (GrabbableView.registry.TryGetValue(id, out gs))
			{
				foreach (GrabbableView g in gs)
				{
					g.SetState(st, this);
				}
			}
		}
	}
}
