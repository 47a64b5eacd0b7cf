/*
 * CameraData holds a camera name and optional perspective settings. Its copy constructor
 * deep-copies the perspective, so the copy can be changed without affecting the source.
 * PerspectiveCameraData maps JSON names such as aspectRatio and yfov onto its properties.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace Wild.Loading
{
	public class CameraData
	{
		public string name { get; set; }
		public PerspectiveCameraData perspective { get; set; }

		public CameraData()	{}
		public CameraData(CameraData d)
		{
			name = d.name;
			// A null perspective stays null in the copy instead of being cloned.
			if (d.perspective != null)
			{
				perspective = d.perspective.Clone();
			}
		}
	}

	/// <summary>
	/// OptIn serializes only properties marked JsonProperty.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class PerspectiveCameraData
	{
		[JsonProperty("aspectRatio")]
		public double aspect { get; set; }

		[JsonProperty("yfov")]
		public double fov { get; set; }

		[JsonProperty]
		public double zfar { get; set; }

		[JsonProperty]
		public double znear { get; set; }
		public PerspectiveCameraData Clone()
		{

			return new PerspectiveCameraData()
			{
				aspect = aspect,
				fov = fov,
				zfar = zfar,
				znear = znear
			};
		}
	}
}
