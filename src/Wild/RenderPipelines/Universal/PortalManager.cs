using System.Collections.Generic;
using UnityEngine;

namespace Wild.RenderPipelines.Universal {
	// Keeps the portal views that the render pipeline draws into: each shows, on its mesh, what lies behind
	// its destination transform (the partner portal) through the viewer's eyes.
	public class PortalManager
	{
		/// <summary>
		/// Single shared registry of portal views.
		/// </summary>
		public static PortalManager Instance { get; } = new PortalManager();

		public class PortalViewRecord
		{
			public readonly MeshRenderer meshRenderer;
			public Transform srcTransform;
			public Transform dstTransform;
			public int viewLayerMask;
			public bool overrideClearFlags;
			public CameraClearFlags clearFlags;
			public Color backgroundColor;
			public Material dstSky;
			public bool singleSided;
			public Plane viewPlane;

			public PortalViewRecord(MeshRenderer meshRenderer) {
				this.meshRenderer = meshRenderer;
			}
		}

		readonly List<PortalViewRecord> portalViews = new List<PortalViewRecord>();

		/// <summary>
		/// Registering the same record twice keeps one entry; records are matched by reference.
		/// </summary>
		public void RegisterPortalView(PortalViewRecord record) {
			if (!portalViews.Contains(record)) {
				portalViews.Add(record);
			}
		}

		/// <summary>
		/// Removing a record that was never registered does nothing.
		/// </summary>
		public void UnregisterPortalView(PortalViewRecord record) {
			portalViews.Remove(record);
		}
	}
}
