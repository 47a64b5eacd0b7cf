/*
 * Adds a transform lock flag to content metadata. Building a 3D content update fills it with the
 * object's local position, rotation and scale plus that flag, and copying to another 3D metadata
 * carries the flag across.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild {
    public abstract class Content3DMetadata : ContentMetadata {
        public bool transformLocked;

        protected override bool _UpdateContent(Port.Content content, Port.ContentUpdate update, string parentId = null) {
            base._UpdateContent(content, update, parentId);
            // The cast result is discarded; the cast only makes a content of any other type throw
            // InvalidCastException here.
            _ = (Port.Content3d)content;
            var update3d = (Port.Content3dUpdate)update;
            update3d.position = PortSdk.PortVec(transform.localPosition);
            update3d.rotation = PortSdk.PortVec(transform.localRotation);
            update3d.scale = PortSdk.PortVec(transform.localScale);
            update3d.transformLocked = transformLocked;
            return true;
        }

        public override void CopyTo(ContentMetadata dst) {
            base.CopyTo(dst);
            var dst3d = dst as Content3DMetadata;
            if (dst3d) {
                dst3d.transformLocked = transformLocked;
            }
        }
    }
}
