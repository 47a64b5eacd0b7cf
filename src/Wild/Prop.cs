/*
 * Static helpers for prop data: attribute keys and shader names, the prop type enum, and
 * conversions of bounds, transforms and layer settings between Unity values and Attributes or
 * JSON. The transform and layer writers omit default values, and the matching parsers restore
 * those defaults. A value written by one therefore reads back unchanged through the other.
 */
using Port;
using SimpleJSON;
using UnityEngine;

namespace Wild
{
    public static class Prop
    {
        public class Keys
        {          
            public const string GLTF_SecondaryFile = "GLTF"; // URL for secondary GLTF for GLTFX or normal GLTF
            public const string GLTF_MainFile = "GLTFX"; // URL for main GLTF for extras
            public const string Integration = "itga"; // Integration name and version for GLTF files
            public const string VideoFile = "VIDEO"; // URL for video
            public const string BoundingBoxDeprecated = "Bounds";
            public const string Center = "cen"; // Bounds, PortVec
            public const string Size = "size"; // Bounds, PortVec
            public const string StandardShaderName = "Standard";
            public const string MetallicShaderName = "GLTF/PbrMetallicRoughness";
            public const string SpecShaderName = "GLTF/PbrSpecularGlossiness";
            public const string UnlitShaderName = "GLTF/Unlit";

            public const string TransformT = "T"; // Transform for colliders, GLTF, etc, Vec3                  
            public const string TransformQ = "Q"; // Rotation for colliders, GLTF, etc, Vec4                   
            public const string TransformS = "S"; // Scale for colliders, GLTF, etc, Vec3                      
            public const string TransformV = "V"; // Pose for colliders, GLTF, etc, Vec4                      
                                                        
            public const string Inherited = "ihrt"; // Layer inheritances
            public const string Default = "dflt"; // Layer default                                            
        }

        public enum PropType
        {
            NONE,
            MODEL,
            IMAGE,
            MATERIAL,
            VIDEO,
            GAME,
            PLACE
        }

        /// <summary>
        /// The identity rotation in Vec4 form, used as the default when Q or V is absent.
        /// </summary>
        public static readonly Vec4 identityQuatVec = PortSdk.PortVec(Quaternion.identity);

        public static JSONNode SerializeBounds(BoxCollider collider)
        {
            if (collider == null)
            {
                return null;
            }

            // Produces {"center":{x,y,z},"size":{x,y,z}} from the collider's local center and
            // size. This JSON uses full key names, unlike the Keys.Center and Keys.Size
            // attributes.
            var json = JSONNode.Parse("{}");
            json["center"]["x"].AsFloat = collider.center.x;
            json["center"]["y"].AsFloat = collider.center.y;
            json["center"]["z"].AsFloat = collider.center.z;
            json["size"]["x"].AsFloat = collider.size.x;
            json["size"]["y"].AsFloat = collider.size.y;
            json["size"]["z"].AsFloat = collider.size.z;

            return json;
        }

        public static Bounds DeserializeBounds(JSONNode json)
        {
            // Reads the shape SerializeBounds writes back into a Bounds with that center and size.
            return new Bounds
            {
                center = new Vector3(json["center"]["x"].AsFloat,
                    json["center"]["y"].AsFloat,
                    json["center"]["z"].AsFloat),
                size = new Vector3(json["size"]["x"].AsFloat,
                    json["size"]["y"].AsFloat,
                    json["size"]["z"].AsFloat)
            };
        }

        public static Attributes GetBoundsAttributes(GameObject go)
        {
            // Uses the first BoxCollider on the object or its children, in that collider's local
            // space.
            var layoutBounds = go.GetComponentInChildren<BoxCollider>();

            var attr = new Attributes();
            attr.SetVec3(Keys.Center, PortSdk.PortVec(layoutBounds.center));
            attr.SetVec3(Keys.Size, PortSdk.PortVec(layoutBounds.size));
            return attr;
        }

        public static bool ParseTransform(Attributes attr, out Vector3 T, out Quaternion Q, out Vector3 S, out Quaternion V)
        {
            // With no attributes, every output gets its identity value and false is returned.
            // Otherwise true is returned, even when every key is missing.
            if (attr == null)
            {
                Q = V = Quaternion.identity;
                S = Vector3.one;
                T = Vector3.zero;
                return false;
            }

            // Each missing key falls back to its identity value, matching what
            // GetTransformAttributes leaves out.
            T = PortSdk.PortVec(attr.GetVec3(Keys.TransformT, Vec3.zero));
            Q = PortSdk.PortVec(attr.GetVec4(Keys.TransformQ, identityQuatVec));
            S = PortSdk.PortVec(attr.GetVec3(Keys.TransformS, Vec3.one));
            V = PortSdk.PortVec(attr.GetVec4(Keys.TransformV, identityQuatVec));

            return true;
        }

        public static Attributes GetTransformAttributes(Vector3 T, Quaternion Q, Vector3 S, Quaternion V)
        {
            var attr = new Attributes();

            // Only non-identity parts are written. T (1,0,0) with default Q, S and V produces just
            // the T key, and ParseTransform restores the rest from defaults.
            if (T != Vector3.zero)
                attr.SetVec3(Keys.TransformT, PortSdk.PortVec(T));
            if (Q != Quaternion.identity)
                attr.SetVec4(Keys.TransformQ, PortSdk.PortVec(Q));
            if (S != Vector3.one)
                attr.SetVec3(Keys.TransformS, PortSdk.PortVec(S));
            if (V != Quaternion.identity)
                attr.SetVec4(Keys.TransformV, PortSdk.PortVec(V));

            return attr;
        }

        public static bool ParseLayers(Attributes attr, out int defaultLayer, out int[] inherited)
        {
            inherited = null;
            if (attr == null)
            {
                defaultLayer = -1;
                return false;
            }

            var inheritedStr = attr.Get(Keys.Inherited);
            if (!string.IsNullOrEmpty(inheritedStr))
            {
                // A value such as "3,5" becomes [3,5]. int.Parse throws on any entry that is not
                // an integer, including the empty one in "3,,5".
                inherited = System.Array.ConvertAll(inheritedStr.Split(','), int.Parse);
            }

            // A missing default key yields -1, the same value GetLayerAttributes treats as having
            // no default.
            defaultLayer = attr.GetInt(Keys.Default, -1);

            return true;
        }

        public static Attributes GetLayerAttributes(int defaultLayer, int[] inherited)
        {
            var hasInherited = inherited != null && inherited.Length > 0;
            // Returns null when there is nothing to store, such as defaultLayer -1 with a null or
            // empty array. The comma join mirrors the split in ParseLayers.
            if (defaultLayer < 0 && !hasInherited)
            {
                return null;
            }

            var attr = new Attributes();
            if (hasInherited)
                attr.Set(Keys.Inherited, string.Join(",", inherited));
            if (defaultLayer >= 0)
                attr.SetInt(Keys.Default, defaultLayer);
            return attr;
        }
    }
}
