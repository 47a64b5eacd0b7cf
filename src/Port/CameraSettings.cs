/*
 * Holds camera parameters and converts them to and from JSON and a keyed binary form. JSON output
 * writes each field by name, and adds the transform and its type string only when a transform is
 * set. JSON input reads the same names and rebuilds the transform through Api.CreateSerializer
 * when a type string is present. The binary writer emits a key byte and then a value for each
 * field, followed by an end key. The reader loops over keys until that end key and hands each one
 * to DeserializeDataFromBytes. The protected virtual hooks let subclasses add fields to both
 * forms.
 */
using SimpleJSON;
using System;

namespace Port
{
    public class CameraSettings : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Implicitly numbered from 1, so Tabi=1 through Gienabled=6. These bytes are written into
        /// the binary form, so renumbering makes earlier bytes unreadable.
        /// </summary>
        enum Key : byte { Tabi = 1, Transform, Fov, Aspectratio, Lensshift, Gienabled }

        public int tabI;
        public float FOV;
        public float aspectRatio;
        public float lensShift;
        /// <summary>
        /// Null means no transform, and both serializers record that absence explicitly.
        /// </summary>
        public Transform? transform;
        public float giEnabled;
        public static CameraSettings FromJson(JSONNode n)
        {
            var result = new CameraSettings();
            result.DeserializeFromJson(n);
            return result;
        }

        public CameraSettings()
        {
        }

        /// <summary>
        /// Copies fields through Merge, so a null source leaves every field at its default.
        /// </summary>
        public CameraSettings(CameraSettings c)
        {
            Merge(c);
        }

        public CameraSettings(JSONNode n)
        {
            DeserializeFromJson(n);
        }

        ////////////////////////////////////////////////////////////////////////////////////
        // ISerializer
        public string Type() => "cr";

        public string Flatten(IKeyFilter filter = null)
        {
            return SerializeToJson(filter).ToString();
        }

        /// <summary>
        /// Any exception from JSON.Parse is swallowed, so malformed text leaves the fields as they
        /// were.
        /// </summary>
        public void Unflatten(string data)
        {
            try
            {
                DeserializeFromJson(JSON.Parse(data));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a fresh JSON object and lets SerializeDataToJson fill it, so overrides only need
        /// to add fields.
        /// </summary>
        public JSONNode SerializeToJson(IKeyFilter filter = null)
        {
            var result = new JSONClass();
            SerializeDataToJson(result);
            return result;
        }

        protected virtual void SerializeDataToJson(JSONNode node)
        {
            node["FOV"].AsFloat = FOV;
            node["aspectRatio"].AsFloat = aspectRatio;
            node["lensShift"].AsFloat = lensShift;
            node["tabI"].AsInt = tabI;
            // transform_t records the transform's type so that DeserializeFromJson can rebuild it
            // through Api.CreateSerializer.
            if (transform != null)
            {
                node["transform"] = transform.Value.SerializeToJson();
                node["transform_t"] = transform.Value.Type();
            }
            node["giEnabled"].AsFloat = giEnabled;
        }

        /// <summary>
        /// Errors are logged, not thrown. Fields read before the failing one keep their new values,
        /// and later ones keep their old values.
        /// </summary>
        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                FOV = node["FOV"].AsFloat;
                aspectRatio = node["aspectRatio"].AsFloat;
                lensShift = node["lensShift"].AsFloat;
                tabI = node["tabI"].AsInt;
                var transformNode = node["transform"];
                // A missing transform entry clears any existing transform.
                if (transformNode == null)
                {
                    transform = null;
                }
                else
                {
                    var typeString = (string)node["transform_t"];
                    if (!string.IsNullOrEmpty(typeString))
                    {
                        var parser = Api.CreateSerializer<Transform>(typeString);
                        parser.DeserializeFromJson(transformNode);
                        transform = parser;
                    }
                    else
                    {
                        // Without a type string, a default Transform parses the node itself.
                        Transform t = default;
                        t.DeserializeFromJson(transformNode);
                        transform = t;
                    }
                }
                giEnabled = node["giEnabled"].AsFloat;
            }
            catch (Exception ex)
            {
                Api.Logger.Log("Exception: " + ex.Message);
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////
        // IBinarySerializer

        public void SerializeToBytes(ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            bs.WriteEndKey();
        }

        /// <summary>
        /// The transform is written as its key, then marker 1 for null, or marker 2 followed by the
        /// type string and the transform's own bytes. DeserializeDataFromBytes expects the same
        /// markers.
        /// </summary>
        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            bs.WriteKey((byte)Key.Tabi);
            bs.Write(tabI);
            bs.WriteKey((byte)Key.Transform);
            if (transform == null)
            {
                bs.WriteKey(1);
            }
            else
            {
                bs.WriteKey(2);
                bs.Write(transform.Value.Type());
                transform.Value.SerializeToBytes(bs);
            }
            bs.WriteKey((byte)Key.Fov);
            bs.Write(FOV);
            bs.WriteKey((byte)Key.Aspectratio);
            bs.Write(aspectRatio);
            bs.WriteKey((byte)Key.Lensshift);
            bs.Write(lensShift);
            bs.WriteKey((byte)Key.Gienabled);
            bs.Write(giEnabled);
        }

        /// <summary>
        /// Reads key/value pairs until EndKey. The end key written by SerializeToBytes is what
        /// stops this loop, so the two must stay paired.
        /// </summary>
        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch ((Key)key)
            {
                case Key.Tabi:
                    tabI = bs.ReadInt();
                    break;
                case Key.Transform:
                {
                    var type = bs.ReadKey();
                    if (type == 1)
                    {
                        transform = null;
                    }
                    else if (type == 2)
                    {
                        var t = Api.CreateSerializer<Transform>(bs.ReadString());
                        t.DeserializeFromBytes(bs);
                        transform = t;
                    }
                    else
                    {
                        // Any marker other than 1 or 2 means the bytes don't follow the layout
                        // written by SerializeDataToBytes.
                        throw new System.Exception("Unknown null/not null key");
                    }

                    break;
                }
                case Key.Fov:
                    FOV = bs.ReadFloat();
                    break;
                case Key.Aspectratio:
                    aspectRatio = bs.ReadFloat();
                    break;
                case Key.Lensshift:
                    lensShift = bs.ReadFloat();
                    break;
                case Key.Gienabled:
                    giEnabled = bs.ReadFloat();
                    break;
            }
        }

        /// <summary>
        /// A null source is ignored and leaves this instance unchanged.
        /// </summary>
        public void Merge(CameraSettings c)
        {
            if (c != null)
            {
                FOV = c.FOV;
                aspectRatio = c.aspectRatio;
                lensShift = c.lensShift;
                tabI = c.tabI;
                transform = c.transform;
                giEnabled = c.giEnabled;
            }
        }
    }
}
