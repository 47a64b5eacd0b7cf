/*
 * Two transform value types. TRS scales, then rotates, then translates points; for example
 * translation (1,0,0), identity rotation and scale 2 map (1,1,1) to (3,2,2). TR does the same
 * without scale and can also rotate orientations. TransformVector ignores translation, and
 * TRS.TransformDirection ignores scale too.
 */
using UnityEngine;

namespace Wild
{
	public struct TRS
	{
		public Vector3 translation;
		public Quaternion rotation;
		public Vector3 scale;

		public TRS(Vector3 translation, Quaternion rotation, Vector3 scale)
		{
			this.translation = translation;
			this.rotation = rotation;
			this.scale = scale;
		}
		
		public Vector3 TransformPoint(Vector3 p) => translation + TransformVector(p);
		/// <summary>
		/// Vector3.Scale multiplies component by component, so non-uniform scale applies per axis
		/// before rotation.
		/// </summary>
		public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(scale, v);
		public Vector3 TransformDirection(Vector3 d) => rotation * d;
		
		public Matrix4x4 matrix => Matrix4x4.TRS(translation, rotation, scale);

		public static readonly TRS identity = new TRS(Vector3.zero, Quaternion.identity, Vector3.one);
	}

	public struct TR
	{
		public Vector3 translation;
		public Quaternion rotation;

		public TR(Vector3 translation, Quaternion rotation)
		{
			this.translation = translation;
			this.rotation = rotation;
		}
		
		public Vector3 TransformVector(Vector3 v) => rotation * v;
		public Vector3 TransformPoint(Vector3 p) => translation + TransformVector(p);
		public Quaternion TransformRotation(Quaternion q) => rotation * q;

		public static readonly TR identity = new TR(Vector3.zero, Quaternion.identity);
	}
}
