/*
 * Mock component that, once instantiated, adds a Wild.AssetMetadata component to the engine object
 * and copies its fields across. The array and runtime data are assigned by reference, so the
 * engine component shares them with this mock.
 */
using System.Collections.Generic;
using Port;

namespace Wild.Mock.Unity
{
	#region GameObjectData
	public class AssetMetadata : Component
	{
		public string[] layerNames;
		public Trail? metadataTrail;
		public AssetSharedRuntimeData runtimeData;

		public string importGUID; // UID of the asset within the splat
		public string importFilename;

		/// <summary>
		/// Everything is copied in Create, so no registry or reference lookups are needed here.
		/// </summary>
		public override void Construct(UnityEngine.Component unityComponent, IMockRegistry mockRegistry, Dictionary<Object, UnityEngine.Object> refMap)
		{
		}

		public override UnityEngine.Component Create(UnityEngine.GameObject unityObj, Dictionary<Object, UnityEngine.Object> refMap)
		{
			var unityComponent = Create<Wild.AssetMetadata>(unityObj, refMap);
			unityComponent.layerNames = layerNames;
			unityComponent.metadataTrail = metadataTrail;
			unityComponent.runtimeData = runtimeData;
			unityComponent.importGUID = importGUID;
			unityComponent.importFilename = importFilename;
			return unityComponent;
		}
	}
	#endregion
}
