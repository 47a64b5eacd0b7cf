/*
 * Extends the tool head serializer with an annotation's color, its text and an optional voice
 * object, adding these fields to both the JSON and the keyed binary forms after the base class's
 * own fields.
 */
using System;
using UnityEngine;
using Port;

namespace Wild
{
	public class AnnotationToolSerializer : ToolHeadSerializer
	{
		public override string Type ()
		{
            // Returns the ClassType declared below with new, which hides the base class's
            // constant, so saved data names this subclass.
            return ClassType;
		}

        protected override void SerializeDataToJson (SimpleJSON.JSONNode node)
        {
            base.SerializeDataToJson (node);
            // The Quaternion field is converted by the Serializer helper, not by SimpleJSON
            // directly.
            node ["color"] = Serializer.JsonFrom(color);
            if (!string.IsNullOrEmpty (textAnnotation))
            {
                node ["textAnnotation"] = textAnnotation;
            }
            if (voice != null)
            {
                node ["voice"] = voice.SerializeToJson();
                // The voice's type tag is saved beside it so that reading can recreate the same
                // serializer class.
                node ["voice_t"] = voice.Type();
            }

        }

        public override void DeserializeFromJson (SimpleJSON.JSONNode node)
        {
            // The base fields are read outside the try block, so only errors in this class's own
            // fields are swallowed here.
            base.DeserializeFromJson (node);
            try 
            {
                color = Serializer.QuaternionFromJson(node["color"]);
                textAnnotation = node ["textAnnotation"].Value;
                SimpleJSON.JSONNode onode = node ["voice"];
                if (onode == null)
                {
                    voice = null;
                }
                else
                {
                    string otype = (string)node ["voice_t"];
                    VoiceBoxSerializer n;
                    // Without a stored type tag, a plain VoiceBoxSerializer is used.
                    if (!string.IsNullOrEmpty (otype))
                    {
                        n = Api.CreateSerializer<VoiceBoxSerializer> (otype);
                    }
                    else
                    {
                        n = new VoiceBoxSerializer ();
                    }
                    n.DeserializeFromJson (onode);
                    voice = n;
                }
            }
            catch (Exception) 
            {
            }
        }

		protected override void SerializeDataToBytes (ByteSerializer bs)
		{
			base.SerializeDataToBytes (bs);
			// Keys 0x3 to 0x5 are written after the base fields. The reader passes any other key
			// to the base, so these numbers must not be ones the base class writes.
			bs.WriteKey (0x3);
			Serializer.QuaternionToBytes (color, bs);
			bs.WriteKey (0x4);
			bs.Write (textAnnotation);
			bs.WriteKey (0x5);
            // The voice is written as a marker key: 0x1 for null, or 0x2 followed by its type
            // string and its own terminated record.
            if (voice == null)
            {
                bs.WriteKey(0x1);
            }
            else
            {
                bs.WriteKey(0x2);
                bs.Write(voice.Type());
                voice.SerializeToBytes(bs);
            }
		}

		protected override void DeserializeDataFromBytes (byte key, ByteSerializer bs)
		{
			// The cases here catch only this class's keys, and the default passes every other key
			// to the base reader.
			byte nullKey = 0x0;
			switch (key)
			{
			case 0x3:
				color = Serializer.QuaternionFromBytes (bs);
				break;
			case 0x4:
				textAnnotation = bs.ReadString ();
				break;
			case 0x5:
				nullKey = bs.ReadKey ();
				if (nullKey == 0x1)
				{
					voice = null;
				}
				else if (nullKey == 0x2)
				{
					// Unlike the JSON path there is no fallback class here; the type string read
					// from the stream always goes to Api.CreateSerializer.
					voice = Api.CreateSerializer<VoiceBoxSerializer> (bs.ReadString ());
					voice.DeserializeFromBytes (bs);
				}
				else
				{
					// Any marker other than 0x1 or 0x2 means the stream is out of step, so reading
					// stops with an exception.
					throw new Exception ("Unknown null/not null key");
				}
				break;
			default :
				base.DeserializeDataFromBytes (key, bs);
				break;
			}
		}
		public Quaternion color;
		public string textAnnotation;
		/// <summary>
		/// Starts non-null, so a default instance writes a voice record.
		/// </summary>
		public VoiceBoxSerializer voice = new VoiceBoxSerializer();
        public new const string ClassType = "Tt";
	}
}
