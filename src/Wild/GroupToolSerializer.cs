/*
 * Extends ToolHeadSerializer with a list of selected ids, an additive flag, a command mode and a
 * cursor size. Each hook lets the base class handle its own data first and then adds these fields:
 * in JSON under their names, and in binary under keys 3 to 6. When reading bytes, keys this class
 * knows are handled here and any other key is passed to the base hook.
 */
using System;
using System.Collections.Generic;
using Port;
using SimpleJSON;

namespace Wild
{
    public class GroupToolSerializer : ToolHeadSerializer
    {
        public List<string> selected = new List<string>();
        public bool additiveMode;
        public int commandMode;
        public float cursorSize;
        public const string ClassType = "Go";

        public override string Type()
        {
            return ClassType;
        }

        protected override void SerializeDataToJson(JSONNode node)
        {
            // Calling the base first keeps the ToolHeadSerializer entries in the same node as the
            // fields added here.
            base.SerializeDataToJson(node);

            node["additiveMode"].AsInt = additiveMode ? 1 : 0;
            node["commandMode"].AsInt = commandMode;
            node["cursorSize"].AsFloat = cursorSize;
            JSONNode jsonarray = new JSONArray();
            foreach (string item in selected) jsonarray.Add("", new JSONData(item));
            node["selected"] = jsonarray;
        }

        public override void DeserializeFromJson(JSONNode node)
        {
            base.DeserializeFromJson(node);

            try
            {
                additiveMode = node["additiveMode"].AsInt > 0;
                commandMode = node["commandMode"].AsInt;
                cursorSize = node["cursorSize"].AsFloat;

                if (selected == null) selected = new List<string>();
                JSONNode jsonarray = node["selected"];
                for (int i = 0; i < jsonarray.Count; i++) selected.Add(jsonarray[i].Value);
            }
            catch (Exception)
            {
            }
        }

        protected override void SerializeDataToBytes(ByteSerializer bs)
        {
            base.SerializeDataToBytes(bs);

            bs.WriteKey((byte) 3);
            bs.Write(additiveMode);
            bs.WriteKey((byte) 4);
            bs.Write(commandMode);
            bs.WriteKey((byte) 5);
            bs.Write(cursorSize);
            bs.WriteKey((byte) 6);
            // The list goes out as its count and then each id, so three selected ids produce key
            // 6, then 3, then three strings.
            bs.Write(selected.Count);
            foreach (string item in selected) bs.Write(item);
        }

        protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch (key)
            {
                case 3:
                    additiveMode = bs.ReadBool();
                    break;
                case 4:
                    commandMode = bs.ReadInt();
                    break;
                case 5:
                    cursorSize = bs.ReadFloat();
                    break;
                case 6:
                    int num = bs.ReadInt();
                    for (int i = 0; i < num; i++) selected.Add(bs.ReadString());

                    break;
                // Any key outside 3 to 6 goes to ToolHeadSerializer, which has to read the data
                // written by its own SerializeDataToBytes.
                default:
                    base.DeserializeDataFromBytes(key, bs);
                    break;
            }
        }
    }
}
