/*
 * Camera frame content: it sends a camera update whose settings come from the stored camera data,
 * and keeps the model root and shim values set by the importer.
 */
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;
using Wild.Loading;

namespace Wild
{
	public class FrameMetadata : Content3DMetadata
	{
		public CameraData cameraData;
		public Transform modelRoot;

		public Quaternion shimQ = Quaternion.identity;
		public Vector3 shimS = Vector3.one;
		public Quaternion shimV = Quaternion.identity;

		protected override ContentUpdate CreateUpdate()
		{
			return new CameraUpdate();
		}

		protected override bool _UpdateContent(Content content, ContentUpdate update, string parentId = null)
		{
			base._UpdateContent(content, update, parentId);

			var cameraUpdate = update as CameraUpdate;
			cameraUpdate.settings = CreateCamera(cameraData);

			return true;
		}

		static CameraSettings CreateCamera(CameraData data)
		{
			// Without perspective data, only a fixed FOV is set and the aspect ratio keeps its
			// default.
			if (data != null && data.perspective != null)
			{
				return new CameraSettings
				{
					FOV = (float)data.perspective.fov,
					aspectRatio = (float)data.perspective.aspect
				};
			}
			else
			{
				return new CameraSettings
				{
					FOV = 53.1301f
				};
			}
		}

		public FrameMetadata CloneTo(GameObject obj)
		{
			var meta = obj.AddComponent<FrameMetadata>();
			CopyTo(meta);
			return meta;
		}

		public override void CopyTo(ContentMetadata dst)
		{
			base.CopyTo(dst);
			var framemeta = dst as FrameMetadata;
			// A new CameraData is built from this one's, so the clone holds its own instance; with
			// no camera data, the target's is left as it was.
			if (framemeta && cameraData != null)
			{
				framemeta.cameraData = new CameraData(cameraData);
			}
		}
	}
}
