/*
 * Converts audio manager state to and from JSON and a keyed binary stream: a float level, an open
 * flag, and two optional dropdown switches for inputs and outputs. Each switch may be null or a
 * subclass of DropdownSwitchSerializer, so both forms store a type tag beside it and rebuild it
 * through Api.CreateSerializer. The public entry points only call protected virtual hooks that
 * handle the fields, which lets subclasses extend either form.
 */
using System;
using Port;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Serializer class for the AudioManager.
    /// </summary>
    public class AudioManagerSerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Tag returned by Type() for the audio manager.
        /// </summary>
        public const string ClassType = "Au";

        // ISerializer interface ///////////////////////////////////////////////////////////////////////////////////////
        public virtual string Type()
        {
            return ClassType;
        }

        /// <summary>
        /// Generate the string representation of the serializer.
        /// </summary>
        /// <returns>The serializer's string representation.</returns>
        public string Flatten(IKeyFilter filter = null)
        {
            return SerializeToJson(filter).ToString();
        }

        /// <summary>
        /// Reconstruct the serializer from its string form.
        /// </summary>
        /// <param name="data">This serializer's string form.</param>
        public void Unflatten(string data)
        {
            // A parse failure or field error is dropped without notice.
            try
            {
                DeserializeFromJson(SimpleJSON.JSON.Parse(data));
            }
            catch (Exception)
            {
            }
        }

        public SimpleJSON.JSONNode SerializeToJson(IKeyFilter filter = null)
        {
            SimpleJSON.JSONNode node = SimpleJSON.JSONNode.Parse("{}");
            SerializeDataToJson(node);
            return node;
        }

        protected virtual void SerializeDataToJson(SimpleJSON.JSONNode node)
        {
            // The level is written as a JSON number through AsFloat.
            node["audioLevel"].AsFloat = audioLevel;
            // A null switch is left out entirely. A present one is written along with its type tag
            // under the same key plus the "_t" suffix.
            if (inputs != null)
            {
                node["inputs"] = inputs.SerializeToJson();
                node["inputs_t"] = inputs.Type();
            }
            node["open"].AsInt = (open ? 1 : 0);
            if (outputs != null)
            {
                node["outputs"] = outputs.SerializeToJson();
                node["outputs_t"] = outputs.Type();
            }
        }

        public virtual void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
            try
            {
                audioLevel = node["audioLevel"].AsFloat;
                SimpleJSON.JSONNode inputsNode = node["inputs"];
                // When the node for "inputs" compares equal to null, inputs becomes null. This
                // matches a null field that was left out on writing.
                if (inputsNode == null)
                {
                    inputs = null;
                }
                else
                {
                    string inputsType = node["inputs_t"];
                    DropdownSwitchSerializer inputsNewObj;
                    // If the tag is missing or empty, a plain DropdownSwitchSerializer is created
                    // instead.
                    if (!string.IsNullOrEmpty(inputsType))
                    {
                        inputsNewObj = Api.CreateSerializer<DropdownSwitchSerializer>(inputsType);
                    }
                    else
                    {
                        inputsNewObj = new DropdownSwitchSerializer();
                    }
                    inputsNewObj.DeserializeFromJson(inputsNode);
                    inputs = inputsNewObj;
                }
                open = node["open"].AsInt > 0;
                // Outputs go through the same steps as inputs.
                SimpleJSON.JSONNode outputsNode = node["outputs"];
                if (outputsNode == null)
                {
                    outputs = null;
                }
                else
                {
                    string outputsType = node["outputs_t"];
                    DropdownSwitchSerializer outputsNewObj;
                    if (!string.IsNullOrEmpty(outputsType))
                    {
                        outputsNewObj = Api.CreateSerializer<DropdownSwitchSerializer>(outputsType);
                    }
                    else
                    {
                        outputsNewObj = new DropdownSwitchSerializer();
                    }
                    outputsNewObj.DeserializeFromJson(outputsNode);
                    outputs = outputsNewObj;
                }
            }
            catch (Exception)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            // The end key marks where this record closes, both for DeserializeFromBytes and for
            // any reader that nests it.
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            bs.WriteKey(0x1);
            bs.Write(audioLevel);
            // Each switch writes a marker key after its field key: 0x1 means null, and 0x2 means a
            // type string and the switch's own terminated record follow.
            bs.WriteKey(0x2);
            if (inputs == null)
            {
                bs.WriteKey(0x1);
            }
            else
            {
                bs.WriteKey(0x2);
                bs.Write(inputs.Type());
                inputs.SerializeToBytes(bs);
            }
            bs.WriteKey(0x3);
            bs.Write(open);
            bs.WriteKey(0x4);
            if (outputs == null)
            {
                bs.WriteKey(0x1);
            }
            else
            {
                bs.WriteKey(0x2);
                bs.Write(outputs.Type());
                outputs.SerializeToBytes(bs);
            }
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            // Reads key and value pairs until the end key, passing each key to the virtual hook.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            // Holds the marker read after key 0x2 or key 0x4.
            byte nullKey = 0x0;
            switch (key)
            {
                case 0x1:
                    audioLevel = bs.ReadFloat();
                    break;
                case 0x2:
                    nullKey = bs.ReadKey();
                    if (nullKey == 0x1)
                    {
                        inputs = null;
                    }
                    else if (nullKey == 0x2)
                    {
                        // The type string picks the class. The switch then reads up to its own end
                        // key, which leaves the stream at this record's next key.
                        inputs = Api.CreateSerializer<DropdownSwitchSerializer>(bs.ReadString());
                        inputs.DeserializeFromBytes(bs);
                    }
                    else
                    {
                        // An unknown marker means the stream is misaligned, so reading stops with
                        // an exception instead of continuing.
                        throw new System.Exception("Unknown null/not null key");
                    }
                    break;
                case 0x3:
                    open = bs.ReadBool();
                    break;
                case 0x4:
                    nullKey = bs.ReadKey();
                    if (nullKey == 0x1)
                    {
                        outputs = null;
                    }
                    else if (nullKey == 0x2)
                    {
                        outputs = Api.CreateSerializer<DropdownSwitchSerializer>(bs.ReadString());
                        outputs.DeserializeFromBytes(bs);
                    }
                    else
                    {
                        throw new System.Exception("Unknown null/not null key");
                    }
                    break;
            }
        }
        public float audioLevel;
        /// <summary>
        /// Both switches start as new instances, so a default object writes marker 0x2 for each.
        /// </summary>
        public DropdownSwitchSerializer inputs = new DropdownSwitchSerializer();
        public bool open;
        public DropdownSwitchSerializer outputs = new DropdownSwitchSerializer();
    }
}
