/*
 * Wraps a model in a new folder that holds two copies: a prop directly in the folder and a space
 * containing a second prop instance.
 */
using UnityEngine;

namespace Wild
{
	/* Simple import a model as a space with a prop
	 */
	public static class SimpleSpaceImporter
	{
		public static GameObject ImportContent(GameObject importObj)
		{
			var objName = importObj.name;
			var folderObj = new GameObject(objName);
			var folderMeta = folderObj.AddComponent<FolderMetadata>();

			var propObj = GameObject.Instantiate(importObj);
			propObj.transform.SetParent(folderObj.transform, false);
			propObj.name = objName;
			var propMeta = propObj.AddComponent<PropMetadata>();
			propMeta.parent = folderMeta;
			// The folder prop is its own source, so PrepareForView skips it.
			propMeta.source = propMeta;
			propMeta.propType = Prop.PropType.MODEL.ToString();
			propMeta.modelRoot = propMeta.transform;

			var spaceObj = new GameObject(objName);
			spaceObj.transform.SetParent(folderObj.transform, false);

			var spaceMeta = spaceObj.AddComponent<SpaceMetadata>();
			spaceMeta.parent = folderMeta;

			var spacePropObj = GameObject.Instantiate(importObj);
			spacePropObj.transform.SetParent(spaceObj.transform, false);
			spacePropObj.name = objName;

			var spacePropMeta = spacePropObj.AddComponent<PropMetadata>();
			spacePropMeta.parent = spaceMeta;
			// The space prop points at the folder prop, so PrepareForView will instantiate the
			// folder prop's object beside it.
			spacePropMeta.source = propMeta;
			spacePropMeta.propType = propMeta.propType;
			spacePropMeta.modelRoot = spacePropMeta.transform;

			return folderObj;
		}
	}
}
