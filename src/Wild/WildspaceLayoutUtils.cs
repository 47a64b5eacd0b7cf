/*
 * Copies position, rotation and scale between Unity Transforms and TransformSerializer or
 * Port.Transform data. Position and rotation use world or local values depending on localSpace,
 * while scale is always the local scale. Null data logs a warning and changes nothing.
 */
using UnityEngine;

namespace Wild
{
	public class WildspaceUtils {

		public static void ApplyDataToTransform(TransformSerializer data, Transform t, bool localSpace = false)
		{
			if(data == null)
			{
				Debug.LogWarning("Transform data is null");
				return;
			}
			SetPosRot(t, data.position, data.rotation, localSpace);
			t.localScale = data.scale;
		}

		public static void ApplyDataToTransform(Port.Transform? data, Transform t, bool localSpace = false)
		{
			if(!data.HasValue)
			{
				Debug.LogWarning("Transform data is null");
				return;
			}
			// Port vectors are converted with PortSdk.PortVec before they are applied.
			SetPosRot(t, PortSdk.PortVec(data.Value.position), PortSdk.PortVec(data.Value.rotation), localSpace);
			t.localScale = PortSdk.PortVec(data.Value.scale);
		}

		public static void ApplyTransformToData(TransformSerializer data, Transform t, bool localSpace = false)
		{
			if(data == null)
			{
				Debug.LogWarning("Transform data is null");
				return;
			}
			SetPosRot(data, t, localSpace);
			data.scale = t.localScale;

		}
		/// <summary>
		/// Sets all three values directly, with no null check on data.
		/// </summary>
		public static void ApplyTransformToData(TransformSerializer data, Vector3 pos, Quaternion rot, Vector3 scale)
		{		
			data.position = pos;
			data.rotation = rot;
			data.scale = scale;
		}

		/// <summary>
		/// Resets to zero position, zero scale and identity rotation, so an object given this data
		/// has zero size.
		/// </summary>
		public static void ClearTransformData(TransformSerializer data)
		{
			data.position = Vector3.zero;
			data.scale = Vector3.zero;
			data.rotation = Quaternion.identity;
		}

		public static void SetPosRot(Transform t, Vector3 pos, Quaternion rot, bool localSpace = false)
		{
			if(localSpace)
			{
				t.localPosition = pos;
				t.localRotation = rot;
			}
			else
			{
				t.position = pos;
				t.rotation = rot;
			}
		}

		public static void SetPosRot(TransformSerializer data, Transform t, bool localSpace = false)
		{
			if(localSpace)
			{
				data.position = t.localPosition;
				data.rotation = t.localRotation;
			}
			else
			{
				data.position = t.position;
				data.rotation = t.rotation;
			}
		}
	}
}
