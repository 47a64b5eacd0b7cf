using UnityEngine;

namespace WildMath
{
	public static class WildMathExtensions
	{
		/// <summary>
		/// Right-multiplies a by a quaternion with only w and z set, skipping the terms that would
		/// be zero.
		/// </summary>
		public static Quaternion MultiplyZ(this Quaternion a, float bw, float bz)
		{
			return new Quaternion
			{
				w = a.w * bw - a.z * bz,
				x = a.x * bw + a.y * bz,
				y = -a.x * bz + a.y * bw,
				z = a.w * bz + a.z * bw
			};
		}

		public static Quaternion MultiplyY(this Quaternion a, float bw, float by)
		{
			return new Quaternion
			{
				w = a.w * bw - a.y * by,
				x = a.x * bw - a.z * by,
				y = a.w * by + a.y * bw,
				z = a.x * by + a.z * bw
			};
		}

		public static Quaternion MultiplyX(this Quaternion a, float bw, float bx)
		{
			return new Quaternion
			{
				w = a.w * bw - a.x * bx,
				x = a.w * bx + a.x * bw,
				y = a.y * bw + a.z * bx,
				z = -a.y * bx + a.z * bw
			};
		}

		public static void RotateVectors(this Quaternion r, Vector3[] v)
		{
			for (var i = 0; i < v.Length; ++i)
			{
				v[i] = r * v[i];
			}
		}

		public static Matrix3x3 RotationMatrix(this Quaternion a)
		{
			var aa = a.w * a.w;
			var bb = a.x * a.x;
			var cc = a.y * a.y;
			var dd = a.z * a.z;

			var ab = a.x * a.y;
			var cd = a.z * a.w;
			var ac = a.x * a.z;
			var bd = a.y * a.w;
			var bc = a.y * a.z;
			var ad = a.x * a.w;

			// Dividing by the squared length means a non-unit quaternion still yields a pure
			// rotation. A zero quaternion gives infinities or NaN.
			var length = aa + bb + cc + dd;
			var lengthInv2 = 2 / length;

			return new Matrix3x3
			{
				m00 = 1 - lengthInv2 * (cc + dd),
				m01 = lengthInv2 * (ab - cd),
				m02 = lengthInv2 * (ac + bd),

				m10 = lengthInv2 * (ab + cd),
				m11 = 1 - lengthInv2 * (bb + dd),
				m12 = lengthInv2 * (bc - ad),

				m20 = lengthInv2 * (ac - bd),
				m21 = lengthInv2 * (bc + ad),
				m22 = 1 - lengthInv2 * (bb + cc)
			};
		}

		public static Matrix3x3 ScaleMatrix(this Vector3 v)
		{
			return new Matrix3x3
			{
				m00 = v.x,
				m11 = v.y,
				m22 = v.z,

				m01 = 0,
				m02 = 0,
				m10 = 0,
				m12 = 0,
				m20 = 0,
				m21 = 0
			};
		}

		public static Matrix3x3 RotationComponent(this Matrix4x4 m)
		{
			return new Matrix3x3
			{
				m00 = m.m00,
				m01 = m.m01,
				m02 = m.m02,
				m10 = m.m10,
				m11 = m.m11,
				m12 = m.m12,
				m20 = m.m20,
				m21 = m.m21,
				m22 = m.m22
			};
		}

		/// <summary>
		/// Scaling by m33 keeps the translation equal to t after the homogeneous divide by w.
		/// </summary>
		public static Matrix4x4 SetTranslation(this Matrix4x4 m, Vector3 t)
		{
			var wInv = m.m33;
			m.SetColumn(3, new Vector4(t.x * wInv, t.y * wInv, t.z * wInv, wInv));
			return m;
		}

		public static Vector2Int RountToInt(this Vector2 v)
		{
			return new Vector2Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y));
		}

		public static Vector2 XY(this Vector3 v)
		{
			return new Vector2(v.x, v.y);
		}

		public static Vector2 XZ(this Vector3 v)
		{
			return new Vector2(v.x, v.z);
		}

		public static Bounds TransformBounds(this Matrix4x4 m, Bounds bounds)
		{
			var center = m.MultiplyPoint3x4(bounds.center);
			var extent = bounds.extents;
			var axisX = extent.x * (Vector3) m.GetColumn(0);
			var axisY = extent.y * (Vector3) m.GetColumn(1);
			var axisZ = extent.z * (Vector3) m.GetColumn(2);

			// These four sums and their negations are the eight box corners relative to the
			// centre, so the min and max below give the tight axis-aligned size.
			var a = axisX + axisY + axisZ;
			var b = axisX + axisY - axisZ;
			var c = axisX - axisY + axisZ;
			var d = axisX - axisY - axisZ;

			var min = Vector3.Min(Vector3.Min(a, b), Vector3.Min(c, d));
			var max = Vector3.Max(Vector3.Max(a, b), Vector3.Max(c, d));

			min = Vector3.Min(min, Vector3.Min(Vector3.Min(-a, -b), Vector3.Min(-c, -d)));
			max = Vector3.Max(max, Vector3.Max(Vector3.Max(-a, -b), Vector3.Max(-c, -d)));

			// Bounds takes a full size, not extents, so max - min is passed directly.
			return new Bounds(center, max - min);
		}

		public static Ray TransformRay(this Matrix4x4 m, Ray r)
		{
			return new Ray(m.MultiplyPoint(r.origin), m.MultiplyVector(r.direction));
		}

		/// <summary>
		/// Only indices 0 to 2 are valid. Any other index throws.
		/// </summary>
		public static Vector3 GetColumn(this Matrix3x3 m, int index)
		{
			switch (index)
			{
				case 0: return new Vector3(m.m00, m.m10, m.m20);
				case 1: return new Vector3(m.m01, m.m11, m.m21);
				case 2: return new Vector3(m.m02, m.m12, m.m22);
				default:
					throw new System.IndexOutOfRangeException("GetColumn index out of range: " + index);
			}
		}
	}
}
