using UnityEngine;

namespace WildMath
{
	internal struct Pair<T>
	{
		public T x;
		public T y;
	}

	public static class WMath
	{
		public static float LInftyDeltaNorm3x3(Matrix3x3 m0, Matrix3x3 m1)
		{
			return Mathf.Max(
				Mathf.Abs(m0.m00 - m1.m00),
				Mathf.Abs(m0.m01 - m1.m01),
				Mathf.Abs(m0.m02 - m1.m02),
				Mathf.Abs(m0.m10 - m1.m10),
				Mathf.Abs(m0.m11 - m1.m11),
				Mathf.Abs(m0.m12 - m1.m12),
				Mathf.Abs(m0.m20 - m1.m20),
				Mathf.Abs(m0.m21 - m1.m21),
				Mathf.Abs(m0.m22 - m1.m22));
		}

		/// <summary>
		/// Only the upper-left 3x3 block is compared. Translation and the bottom row are ignored.
		/// </summary>
		public static float LInftyDeltaNorm3x3(Matrix4x4 m0, Matrix4x4 m1)
		{
			return Mathf.Max(
				Mathf.Abs(m0.m00 - m1.m00),
				Mathf.Abs(m0.m01 - m1.m01),
				Mathf.Abs(m0.m02 - m1.m02),
				Mathf.Abs(m0.m10 - m1.m10),
				Mathf.Abs(m0.m11 - m1.m11),
				Mathf.Abs(m0.m12 - m1.m12),
				Mathf.Abs(m0.m20 - m1.m20),
				Mathf.Abs(m0.m21 - m1.m21),
				Mathf.Abs(m0.m22 - m1.m22));
		}

		public static float LInftyDeltaNorm(Vector3 v0, Vector3 v1)
		{
			return Mathf.Max(Mathf.Abs(v0.x - v1.x), Mathf.Abs(v0.y - v1.y), Mathf.Abs(v0.z - v1.z));
		}

		public static float LInftyDeltaNorm(Vector4 v0, Vector4 v1)
		{
			return Mathf.Max(Mathf.Abs(v0.x - v1.x), Mathf.Abs(v0.y - v1.y), Mathf.Abs(v0.z - v1.z), Mathf.Abs(v0.w - v1.w));
		}

		/// <summary>
		/// Returns x itself when x is already a power of two, e.g. 8 gives 8 and 5 gives 8. An
		/// input of 0 wraps to 0, and any input above 2^31 also overflows to 0.
		/// </summary>
		public static uint NextPowerOf2(uint x)
		{
			x--;
			x |= x >> 1;
			x |= x >> 2;
			x |= x >> 4;
			x |= x >> 8;
			x |= x >> 16;
			return x + 1;
		}
	}
}
