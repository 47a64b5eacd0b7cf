/*
 * Holds per-object collider metadata: unserialized references to a space object, its asset
 * metadata and its mesh subdata, and a serialized raycast mask that starts at Default.
 * QueryInterface returns GetComponent on the same GameObject.
 */
using System;
using Port;
using UnityEngine;

namespace Wild
{
    public class ColliderData : MonoBehaviour
    {
        [NonSerialized]
        public SpaceObjectVC spaceObjectVC;
        [NonSerialized]
        public AssetMetadata assetMetadata;
        [NonSerialized]
        public MeshSubdata meshSubdata;

        [Wild.Unity.EnumFlags]
        public Wildspace.RaycastMask raycastMask = Wildspace.RaycastMask.Default;

        public virtual T QueryInterface<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

}
