/*
 * Holds one prefab instance, chosen by vcid from the static prefabRegistry. It remembers the
 * instance's parent, local transform and pivot, so these carry over when the instance is replaced.
 * UpdateData destroys and re-instantiates the object whenever the vcid changes, binds the new
 * IDynamicVC component, and then forwards the data to it. The setters apply directly to a live
 * instance; without one, they only store their values.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace Wild
{
	class DynamicVC
	{
		readonly string id;
		readonly IPlayerController playerController;
		readonly IFacetRegistry facetRegistry;

		TRS childTransform;
		bool pivotSet;
		Vector2 pivot;

		string vcid;
		GameObject obj;
		IDynamicVC serializedVC;

		Transform parent;

		public DynamicVC(string id, IFacetRegistry facetRegistry, IPlayerController playerController)
		{
			this.id = id;
			this.playerController = playerController;
			this.facetRegistry = facetRegistry;
			this.childTransform = TRS.identity;
		}

		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (this.parent != parent)
			{
				this.parent = parent;

				if (this.obj)
				{
					this.obj.transform.SetParent(parent, worldPositionStays);
					// Children take the new parent's layer, just as a freshly instantiated object
					// does in UpdateData.
					obj.SetLayerRecursively(parent.gameObject.layer);
				}
			}
		}

		public void SetChildTransform(
			Vector3 localPosition,
			Quaternion localRotation,
			Vector3 localScale)
		{
			this.childTransform.translation = localPosition;
			this.childTransform.rotation = localRotation;
			this.childTransform.scale = localScale;

			if (this.obj)
			{
				var objTransform = this.obj.transform;
				objTransform.localPosition = localPosition;
				objTransform.localRotation = localRotation;
				objTransform.localScale = localScale;
			}
		}

		public void SetPivot(Vector2 pivot)
		{
			this.pivotSet = true;
			this.pivot = pivot;
			serializedVC?.SetPivot(pivot);
		}

		void DestroyInternal()
		{
			if (this.obj)
			{
				serializedVC?.Unbind();
				UnityEngine.Object.Destroy(this.obj);
				this.obj = null;
				this.serializedVC = null;
			}
		}

		public void UpdateData(DynamicVCSerializer data)
		{
			// Null data counts as an empty vcid, so it destroys the current instance.
			string nextVCID = data?.vcid;
			if (nextVCID != this.vcid)
			{
				GameObject nextPrefab = null;
				if (!string.IsNullOrEmpty(nextVCID))
				{
					prefabRegistry.TryGetValue(nextVCID, out nextPrefab);
				}

				this.DestroyInternal();

				vcid = nextVCID;
				// An unknown or empty vcid leaves no object, and the data is then not forwarded
				// anywhere.
				if (nextPrefab)
				{
					obj = UnityEngine.Object.Instantiate(nextPrefab, parent, false);
					var objTransform = obj.transform;
					objTransform.localPosition = childTransform.translation;
					objTransform.localRotation = childTransform.rotation;
					objTransform.localScale = childTransform.scale;
					if (parent)
					{
						obj.SetLayerRecursively(parent.gameObject.layer);
					}
					serializedVC = obj.GetComponent<IDynamicVC>();
					if (serializedVC != null)
					{
						serializedVC.Bind(id, facetRegistry, playerController);
						// A pivot set before this instance existed is applied here.
						if (pivotSet)
						{
							serializedVC.SetPivot(pivot);
						}
					}
					else
					{
						Debug.LogError("Object for DynamicVC " + nextVCID + " has no component that implements ISerializedVC", obj);
					}
				}
			}

			if (serializedVC != null)
			{
				serializedVC.UpdateData(data);
			}
		}

		public void Destroy()
		{
			DestroyInternal();
			// Clearing vcid means the next UpdateData with the same vcid builds a new instance.
			vcid = null;
		}

		/// <summary>
		/// A registry that maps each Dynamic VC ID to the corresponding Unity component
		/// </summary>
		public static Dictionary<string, GameObject> prefabRegistry = new Dictionary<string, GameObject>();
	}
}
