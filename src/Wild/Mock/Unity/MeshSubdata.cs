/*
 * Mock component that adds a Wild.MeshSubdata engine component and copies its metadata ids and
 * runtime data across in Create. The sorted list and runtime data are shared by reference, not
 * copied.
 */
using UnityEngine;
using System.Collections.Generic;
using Wild.Utils;

namespace Wild.Mock.Unity
{
	public class MeshSubdata : Component
	{
		/// <summary>
		/// -1 is the value kept when no metadata id is assigned.
		/// </summary>
		public int metadataId = -1;
		public SortedList<DisjointIntRange, int> metadataIds;
		public MeshSharedRuntimeData runtimeData;
	
		/// <summary>
		/// Nothing is left to resolve after Create.
		/// </summary>
		public override void Construct(UnityEngine.Component unityComponent, IMockRegistry mockRegistry, Dictionary<Object, UnityEngine.Object> refMap)
		{
		}

		public override UnityEngine.Component Create(UnityEngine.GameObject unityObj, Dictionary<Object, UnityEngine.Object> refMap)
		{
			var unityComponent = Create<Wild.MeshSubdata>(unityObj, refMap);
			unityComponent.metadataId = metadataId;
			unityComponent.metadataIds = metadataIds;
			unityComponent.runtimeData = runtimeData;
			return unityComponent;
		}
	}
}
