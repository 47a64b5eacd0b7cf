/*
 * Holds a placed prop's metadata: its source prop, model and media files, layers, and shim
 * rotation and scale. It fills a PropUpdate with the prop type and app version during content
 * sync, and copies its settings to other components. A prop whose source is itself is a source,
 * and SourcesFirst orders sources ahead of duplicates.
 */
using System;
using UnityEngine;
using GLTF.Schema;
using Port;
using Transform = UnityEngine.Transform;

namespace Wild
{
    public class PropMetadata : Content3DMetadata
    {
        public PropMetadata source;
        public string propType;
        public string modelFile;
        public string videoFile;
        public string bimFile;
        public int[] inheritedLayers;
        [NonSerialized] public GLTFRoot gltfRoot;

        public Transform modelRoot;

        public int defaultLayer = -1;

        public Quaternion shimQ = Quaternion.identity;
        public Vector3 shimS = Vector3.one;
        public Quaternion shimV = Quaternion.identity;

        /// <summary>
        /// Uses the source's transform when neither prop has a shim, otherwise this transform, and
        /// returns the local position of its first child, or zero when it has no children.
        /// </summary>
        public Vector3 shimT
        {
            get
            {
                var p = isIdenticalToSource ? source.transform : transform;
                if( p.childCount > 0 ) {
                    return p.GetChild(0).transform.localPosition;
                }
                return Vector3.zero;
            }
        }

        /// <summary>
        /// The cast selects UnityEngine.Object's comparison.
        /// </summary>
        public bool isDuplicateModel => this != (UnityEngine.Object)source;
        public bool hasShim => modelRoot != transform;
        public bool isIdenticalToSource => !source.hasShim && !hasShim;

        protected override ContentUpdate CreateUpdate() => new PropUpdate();

        protected override bool _UpdateContent(Content content, ContentUpdate update, string parentId = null) {
            var change = base._UpdateContent(content,update,parentId);
            var upd = (PropUpdate)update;
            upd.proptype = this.propType;
            upd.build = Application.version;
            if(content != null) {
                // A VIDEO reference left on the content while videoFile is empty is deleted, and
                // this counts as a change.
                if(content.FindRef("VIDEO") != null && string.IsNullOrEmpty(videoFile)) {
                    update.DeleteRef("VIDEO");
                    change = true;
                }
            }
            return change;
        }

        public PropMetadata CloneTo(UnityEngine.GameObject obj) {
            var m = obj.AddComponent<PropMetadata>();
            CopyTo(m);
            return m;
        }

        public override void CopyTo( ContentMetadata dst ) {
            base.CopyTo(dst);
            var m = dst as PropMetadata;
            // Unity's bool test skips a dst that is not a PropMetadata; inheritedLayers is
            // assigned by reference, so both share one array.
            if(m) {
                m.source = source;
                m.modelFile = modelFile;
                m.gltfRoot = gltfRoot;
                m.propType = propType;
                m.shimQ = shimQ;
                m.shimS = shimS;
                m.shimV = shimV;
                m.defaultLayer = defaultLayer;
                m.inheritedLayers = inheritedLayers;
            }
        }

        /// <summary>
        /// Sorting comparison: its own source comes first, and two of the same kind compare equal.
        /// </summary>
        public static int SourcesFirst( PropMetadata x, PropMetadata y ) {
            if(x == x.source && y != y.source) return -1;
            if(x != x.source && y == y.source) return 1; 
            return 0;
        }
    }
}
