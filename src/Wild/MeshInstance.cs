/*
 * Import marker holding an instance id and an asset flag, neither serialized.
 */
using UnityEngine;

namespace Wild
{
	public class MeshInstance : MonoBehaviour
	{
		[System.NonSerialized]
		public uint instanceId = 0;

		[System.NonSerialized]
		public bool importAsset = false;
	}
}
