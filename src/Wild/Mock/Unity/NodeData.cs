/*
 * Mock component that adds a Wild.NodeData engine component in Create and copies its layer index,
 * which stays -1 unless it is assigned.
 */
using System.Collections.Generic;

namespace Wild.Mock.Unity
{
	public class NodeData : Component
	{

		public int layerIndex = -1;

		public override void Construct(UnityEngine.Component unityComponent, IMockRegistry mockRegistry, Dictionary<Object, UnityEngine.Object> refMap)
		{
		}

		public override UnityEngine.Component Create(UnityEngine.GameObject unityObj, Dictionary<Object, UnityEngine.Object> refMap)
		{
			var unityComponent = Create<Wild.NodeData>(unityObj, refMap);
			unityComponent.layerIndex = layerIndex;
			return unityComponent;
		}
	}
}
