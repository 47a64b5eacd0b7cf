/*
 * Converts SketchUp interop values into Unity types and provides array fill helpers.
 * LocalFromMatrix splits a converted matrix into position, rotation and scale on a
 * Wild.Assets.Transform.
 */
using System;
//using Cross.Le;
using Sketchup.Interop;
using UnityEngine;

namespace Sketchup.Unity
{
	public static class UnityConverterExtensions
	{
		public static Matrix4x4 ToMatrix4x4SkpToWild(this Interop.SUTransformation transformation)
		{
			// Axes 1 and 2 are swapped in both rows and columns, and some entries are negated. The
			// identity maps to the identity, and m03, m23 and m13 land in column 3 as -m03, m23
			// and -m13.
			Vector4 column0 = new Vector4(
					(float) transformation.m00, -(float)transformation.m20, (float)transformation.m10, -(float)transformation.m30);
			Vector4 column1 = new Vector4(
					-(float) transformation.m02,  (float)transformation.m22, -(float)transformation.m12, -(float)transformation.m32);
			Vector4 column2 = new Vector4(
					 (float) transformation.m01, -(float)transformation.m21, (float)transformation.m11, -(float)transformation.m31);
			Vector4 column3 = new Vector4(
					-(float) transformation.m03,  (float)transformation.m23, -(float)transformation.m13,  (float)transformation.m33);

			return new Matrix4x4(column0, column1, column2, column3);
		}

		public static Color ToUnityColor(this Interop.SUColor color)
		{
			return new Color(
				color.r / 255.0f,
				color.g / 255.0f,
				color.b / 255.0f,
				color.a / 255.0f
			);
		}

		public static void Fill<T>(this T[] array, T value)
		{
			for (long i = 0; i < array.Length; i++)
			{
				array[i] = value;
			}
		}

		public static void Fill<T>(this T[] array, T value, long offset, long count)
		{
			// Length 10 with offset 8 and count 5 gives count 2, so indices 8 and 9 are written.
			count = Math.Min(array.Length - offset, count);
			for (long i = offset; i < offset + count; i++)
			{
				array[i] = value;
			}
		}

		/// <summary>
		/// Extracts local TRS data manually from the matrix.
		/// </summary>
		public static void LocalFromMatrix(this Wild.Assets.Transform transform, Matrix4x4 matrix)
		{
			transform.localPosition = (Vector3)matrix.GetColumn(3);
			transform.localRotation = Quaternion.LookRotation(matrix.GetColumn(2), matrix.GetColumn(1));
			Vector3 x = matrix.GetColumn(0);
			var z = Vector3.Cross(matrix.GetColumn(1), matrix.GetColumn(2));
			// The sign of the x scale depends on whether column 0 points the same way as
			// cross(column1, column2), so a mirrored matrix gets a negative x. For example, column
			// 0 of (-2,0,0) gives x = -2.
			var newx = Mathf.Sign(Vector3.Dot(z, x))*x.magnitude;
			Vector3 scale = new Vector3(newx, matrix.GetColumn(1).magnitude, matrix.GetColumn(2).magnitude);
			transform.localScale = scale;
		}
	}
}
