using UnityEngine;

namespace WildMath
{
	public struct Matrix3x3Double3
	{
		public Matrix3x3 r;
		public Double3 t;

		public Matrix3x3Double3(Matrix3x3 r, Double3 t)
		{
			this.r = r;
			this.t = t;
		}

		/// <summary>
		/// Composes two transforms so that b is applied first and a second: p maps to a.r*(b.r*p +
		/// b.t) + a.t.
		/// </summary>
		public static Matrix3x3Double3 operator*(Matrix3x3Double3 a, Matrix3x3Double3 b)
		{
			return new Matrix3x3Double3(a.r * b.r, a.r * b.t + a.t);
		}

		public Vector3 TransformPoint(Vector3 v)
		{
			return new Vector3(
				(float)(v.x * r.m00 + v.y * r.m01 + v.z * r.m02 + t.x),
				(float)(v.x * r.m10 + v.y * r.m11 + v.z * r.m12 + t.y),
				(float)(v.x * r.m20 + v.y * r.m21 + v.z * r.m22 + t.z));
		}
	}
}
