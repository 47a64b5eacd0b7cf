/*
 * Carries a parent id and local transform for creating 3D content, plus a thumbnail flag for
 * cameras.
 */
using Port;
using UnityEngine;

namespace Wild
{
    public class CreateContent3dOptions
    {
        public string parentId;
        public TRS localTransform;
    }

    public class CreateCameraOptions : CreateContent3dOptions
    {
        public bool requestThumbnailUpdate;
    }
}
