/*
 * Moves an object's pivot to its BoxCollider center while keeping its geometry in place, shifting
 * children, colliders and optionally its local position by opposite amounts. Without
 * ContentMetadata only the root is centered, and not for ZIP imports. With metadata, spaces and
 * then props are centered, one offset is collected per mesh, and each mesh is moved once at the
 * end.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;

namespace Wild.Pipeline
{
	public class CenterOriginNode : ImporterPipelineNode
	{
		public override string friendlyName => "Center Origin";

		public CenterOriginNode()
		{
			this.AddInPin(new GameObjectPin());
			this.AddInPin(new StringPin());
			this.AddOutPin(new GameObjectPin());
		}

		public static void MoveOriginToBoundsCenter(Transform t, bool updateLocalPosition, Dictionary<Mesh, Vector3> meshList = null)
		{
			var col = t.GetComponent<BoxCollider>();
			// The offset is the negated collider center: a center of (1,0,0) gives (-1,0,0), so
			// children and the collider move by -1 in x and the collider ends at zero. A missing
			// BoxCollider throws here.
			TranslateOrigin(t, -col.center, updateLocalPosition, meshList);
		}

		public static void TranslateOrigin(Transform t, Vector3 offset, bool updateLocalPosition, Dictionary<Mesh, Vector3> meshList = null)
		{
			if (updateLocalPosition)
				t.localPosition -= t.localRotation * Vector3.Scale(t.localScale, offset);
            
			foreach (Transform child in t)
				child.localPosition += offset;

			foreach (var col in t.GetComponents<BoxCollider>())
				col.center += offset;

			if (meshList != null)
			{
				var mf = t.GetComponent<MeshFilter>();

				if (mf && mf.sharedMesh)
				{
					var mesh = mf.sharedMesh;

					// The first prop to reach a mesh decides its offset; a later prop needing a
					// different one only logs a warning, and the mesh is moved by the first
					// offset.
					if (!meshList.TryGetValue(mesh, out var previousOffset))
						meshList[mesh] = offset;
					else
					{
						var diff = (previousOffset - offset).Abs();

						if (Mathf.Max(diff.x, diff.y, diff.z) > 0.000015258789f)
							Debug.LogWarning("Mesh used by " + t.name + " cannot be centered because it is shared");
					}
				}
			}
		}

		public static void TranslateMeshOrigin(Mesh mesh, Vector3 offset)
		{
			var verts = mesh.vertices;
			for (int i = 0; i < verts.Length; i++)
				verts[i] += offset;
			mesh.vertices = verts;

			var bounds = mesh.bounds;
			bounds.center += offset;
			mesh.bounds = bounds;
		}

		public override void Run(RunArgs args)
		{
			Begin();
			Exception error = null;

			try
			{
				var type = (Importer.FileType)Enum.Parse(typeof(Importer.FileType), this.inPins[1].data.ToString());
				var obj = (GameObject)this.inPins[0].data;
				var meta = obj.GetComponent<ContentMetadata>();

				if (meta == null)
				{
					if(type != Importer.FileType.ZIP)
						MoveOriginToBoundsCenter(obj.transform, false);
				}
				else
				{
					var spaces = new List<SpaceMetadata>();
					meta.GetSpaces(spaces);

					foreach (var space in spaces)
						MoveOriginToBoundsCenter(space.transform, false);

					var meshList = new Dictionary<Mesh, Vector3>();

					var props = new List<PropMetadata>();
					obj.GetComponentsInChildren(props);

					foreach (var prop in props)
						MoveOriginToBoundsCenter(prop.transform, !prop.IsTopLevel, meshList);

					foreach (KeyValuePair<Mesh, Vector3> pair in meshList)
						TranslateMeshOrigin(pair.Key, pair.Value);
				}

				this.outPins[0].data = obj;
			}
			catch (Exception e)
			{
				error = e;
			}

			this.Finish(new NodeResult(error));
		}
	}
}
