/*
 * Extends ToolHeadSerializer with a face index, copy and measure flags, two string ids, an integer
 * mode, and nested MeshModSerializer and ToolUISerializer objects. Each override calls the base
 * first, so base data is written before this class's data. In JSON the base also reads first; in
 * bytes the order follows the stream. This class uses byte keys 3 to 12 and passes any key it does
 * not handle to the base reader. Type returns "Ma", the tag that owning serializers store for this
 * object.
 */
using Port;
using SimpleJSON;
using System;
using UnityEngine;
using Wild;
namespace Wild
{
    public class MassitToolSerializer : ToolHeadSerializer
    {
        
        public int activeFaceIndex;
        
        public bool copyLocked;
        
        public bool copyOn;
        
        public string editingCubitId;
        
        public string focusId;
        
        public bool measureLocked;
        
        public bool measureOn;
        
        public MeshModSerializer meshMod = new MeshModSerializer();
        
        public int mode;
        
        public ToolUISerializer ui = new ToolUISerializer();
        
        public const string ClassType = "Ma";
        
        /// <summary>
        /// Owners in this code write this value as the nested object's type tag and pass it to
        /// Port.Api.CreateSerializer when reading, so stored data depends on it.
        /// </summary>
        public override string Type()
        {
            return ClassType;
        }
        
        protected override void SerializeDataToJson(JSONNode node)
        {
            // The base writes into the same node first, so if both used one key, this class's
            // value would be the one kept.
            base.SerializeDataToJson(node);
            node["activeFaceIndex"].AsInt = this.activeFaceIndex;
            // Booleans are stored as 1 or 0 and read back as true for any value above 0.
            node["copyLocked"].AsInt = this.copyLocked == true ? 1 : 0;
            node["copyOn"].AsInt = this.copyOn == true ? 1 : 0;
            // Null or empty ids add no key.
            if (!string.IsNullOrEmpty(this.editingCubitId))
            {
                node["editingCubitId"] = this.editingCubitId;
            }
            if (!string.IsNullOrEmpty(this.focusId))
            {
                node["focusId"] = this.focusId;
            }
            node["measureLocked"].AsInt = this.measureLocked == true ? 1 : 0;
            node["measureOn"].AsInt = this.measureOn == true ? 1 : 0;
            // A nested object is written with its _t type tag only when non-null; a null one
            // writes neither key.
            if (this.meshMod != null)
            {
                node["meshMod"] = this.meshMod.SerializeToJson();
                node["meshMod_t"] = this.meshMod.Type();
            }
            node["mode"].AsInt = this.mode;
            if (this.ui != null)
            {
                node["ui"] = this.ui.SerializeToJson();
                node["ui_t"] = this.ui.Type();
            }
        }
        
        public override void DeserializeFromJson(JSONNode node)
        {
            // The base reads outside this method's try block, so its exceptions are not caught
            // here. Reads in this class are caught, and a failure stops at the failing field.
            base.DeserializeFromJson(node);
            try
            {
                this.activeFaceIndex = node["activeFaceIndex"].AsInt;
                this.copyLocked = node["copyLocked"].AsInt > 0;
                this.copyOn = node["copyOn"].AsInt > 0;
                this.editingCubitId = node["editingCubitId"].Value;
                this.focusId = node["focusId"].Value;
                this.measureLocked = node["measureLocked"].AsInt > 0;
                this.measureOn = node["measureOn"].AsInt > 0;
                JSONNode _meshMod = node["meshMod"];
                // A null entry clears the field. Otherwise the _t tag picks the instance through
                // Port.Api.CreateSerializer, falling back to a plain new object when the tag is
                // null or empty.
                if ((_meshMod == null))
                {
                    this.meshMod = null;
                }
                else
                {
                    var s_meshMod = ((string)(node["meshMod_t"]));
                    MeshModSerializer v_meshMod;
                    if (!string.IsNullOrEmpty(s_meshMod))
                    {
                        v_meshMod = global::Port.Api.CreateSerializer<MeshModSerializer>(s_meshMod);
                    }
                    else
                    {
                        v_meshMod = new MeshModSerializer();
                    }
                    v_meshMod.DeserializeFromJson(_meshMod);
                    this.meshMod = v_meshMod;
                }
                this.mode = node["mode"].AsInt;
                JSONNode _ui = node["ui"];
                if ((_ui == null))
                {
                    this.ui = null;
                }
                else
                {
                    var s_ui = ((string)(node["ui_t"]));
                    ToolUISerializer v_ui;
                    if (!string.IsNullOrEmpty(s_ui))
                    {
                        v_ui = global::Port.Api.CreateSerializer<ToolUISerializer>(s_ui);
                    }
                    else
                    {
                        v_ui = new ToolUISerializer();
                    }
                    v_ui.DeserializeFromJson(_ui);
                    this.ui = v_ui;
                }
            }
            catch (System.Exception)
            {
            }
        }
        
        protected override void SerializeDataToBytes(global::Port.ByteSerializer bs)
        {
            // Base fields go first in the stream, and SerializeToBytes adds one end key after
            // everything.
            base.SerializeDataToBytes(bs);
            // Each key from here on must match a case below. A number shared with the base would
            // be caught by this class's switch before reaching the base.
            bs.WriteKey(3);
            bs.Write(this.activeFaceIndex);
            bs.WriteKey(4);
            bs.Write(this.copyLocked);
            bs.WriteKey(5);
            bs.Write(this.copyOn);
            bs.WriteKey(6);
            bs.Write(this.editingCubitId);
            bs.WriteKey(7);
            bs.Write(this.focusId);
            bs.WriteKey(8);
            bs.Write(this.measureLocked);
            bs.WriteKey(9);
            bs.Write(this.measureOn);
            bs.WriteKey(10);
            // Written as marker 1 for null, or marker 2 followed by the type tag and the object's
            // own record ending in its end key.
            if (this.meshMod == null)
            {
                bs.WriteKey(1);
            }
            else
            {
                bs.WriteKey(2);
                bs.Write(this.meshMod.Type());
                this.meshMod.SerializeToBytes(bs);
            }
            bs.WriteKey(11);
            bs.Write(this.mode);
            bs.WriteKey(12);
            if (this.ui == null)
            {
                bs.WriteKey(1);
            }
            else
            {
                bs.WriteKey(2);
                bs.Write(this.ui.Type());
                this.ui.SerializeToBytes(bs);
            }
        }
        
        protected override void DeserializeDataFromBytes(byte key, global::Port.ByteSerializer bs)
        {
            byte _null;
            switch (key)
            {
                case 3:
                    this.activeFaceIndex = bs.ReadInt();
                    break;
                case 4:
                    this.copyLocked = bs.ReadBool();
                    break;
                case 5:
                    this.copyOn = bs.ReadBool();
                    break;
                case 6:
                    this.editingCubitId = bs.ReadString();
                    break;
                case 7:
                    this.focusId = bs.ReadString();
                    break;
                case 8:
                    this.measureLocked = bs.ReadBool();
                    break;
                case 9:
                    this.measureOn = bs.ReadBool();
                    break;
                case 10:
                    // Any marker other than 1 or 2 throws, and the byte path does not catch it.
                    _null = bs.ReadKey();
                    if ((_null == 1))
                    {
                        this.meshMod = null;
                    }
                    else
                    {
                        if ((_null == 2))
                        {
                            // The tag read from the stream selects the instance, which then reads
                            // up to its own end key.
                            this.meshMod = global::Port.Api.CreateSerializer<MeshModSerializer>(bs.ReadString());
                            this.meshMod.DeserializeFromBytes(bs);
                        }
                        else
                        {
                            throw new System.Exception("Unknown null/not null key");
                        }
                    }
                    break;
                case 11:
                    this.mode = bs.ReadInt();
                    break;
                case 12:
                    _null = bs.ReadKey();
                    if ((_null == 1))
                    {
                        this.ui = null;
                    }
                    else
                    {
                        if ((_null == 2))
                        {
                            this.ui = global::Port.Api.CreateSerializer<ToolUISerializer>(bs.ReadString());
                            this.ui.DeserializeFromBytes(bs);
                        }
                        else
                        {
                            throw new System.Exception("Unknown null/not null key");
                        }
                    }
                    break;
                // Keys not listed above go to the base reader, so fields the base wrote can be
                // read back there.
                default:
                    base.DeserializeDataFromBytes(key, bs);
                    break;
            }
        }
    }
}
