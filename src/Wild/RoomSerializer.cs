/*
 * Keeps a room's parentId, a nested transform record and a vpId string, and converts them to and
 * from SimpleJSON and the keyed binary stream. In JSON, empty strings are left out and the
 * transform carries a transform_t type code. In bytes, keys 1 to 3 hold the fields in order, with
 * a null marker before the transform and an end key after the last field.
 */
using System;
using SimpleJSON;
namespace Wild
{
	public class RoomSerializer : Port.ISerializer, Port.IBinarySerializer
	{
		public RoomSerializer()
		{
			// The transform starts non-null, so a new room serializes with a transform record
			// unless the field is cleared.
			this.transform = new TransformSerializer();
		}

		public const string ClassType = "Ro";
		public virtual string Type()
		{
			return ClassType;
		}

		public string parentId;
		public TransformSerializer transform;
		public string vpId;

		public string Flatten(Port.IKeyFilter filter = null)
		{
			return SerializeToJson(filter).ToString();
		}

		public void Unflatten(string data)
		{
			// Exceptions from parsing or reading are swallowed, leaving any fields that were set
			// before the failure.
			try
			{
				DeserializeFromJson(JSON.Parse(data));
			}
			catch (Exception)
			{
			}
		}

		public JSONNode SerializeToJson(Port.IKeyFilter filter = null)
		{
			var node = JSONNode.Parse("{}");
			SerializeDataToJson(node);
			return node;
		}

		protected virtual void SerializeDataToJson(JSONNode node)
		{
			if (!string.IsNullOrEmpty(this.parentId))
			{
				node["parentId"] = this.parentId;
			}

			if (this.transform != null)
			{
				node["transform"] = this.transform.SerializeToJson();
				node["transform_t"] = this.transform.Type();
			}

			if (!string.IsNullOrEmpty(this.vpId))
			{
				node["vpId"] = this.vpId;
			}
		}

		public virtual void DeserializeFromJson(JSONNode node)
		{
			try
			{
				this.parentId = node["parentId"].Value;
				var transformJson = node["transform"];
				// When transform is missing from the JSON the field becomes null, which replaces
				// the instance the constructor made.
				if (transformJson != null)
				{
					var transformTypeJson = (string) node["transform_t"];
					if (!string.IsNullOrEmpty(transformTypeJson))
					{
						this.transform = Port.Api.CreateSerializer<TransformSerializer>(transformTypeJson);
					}
					else
					{
						this.transform = new TransformSerializer();
					}

					this.transform.DeserializeFromJson(transformJson);
				}
				else
				{
					this.transform = null;
				}

				this.vpId = node["vpId"].Value;
			}
			catch (Exception)
			{
			}
		}

		public void SerializeToBytes(Port.ByteSerializer bs)
		{
			SerializeDataToBytes(bs);
			bs.WriteEndKey();
		}

		protected virtual void SerializeDataToBytes(Port.ByteSerializer bs)
		{
			bs.WriteKey(1);
			// parentId and vpId are written even when null or empty, unlike in the JSON path.
			bs.Write(this.parentId);
			bs.WriteKey(2);
			if (this.transform == null)
			{
				bs.WriteKey(1);
			}
			else
			{
				bs.WriteKey(2);
				bs.Write(this.transform.Type());
				this.transform.SerializeToBytes(bs);
			}

			bs.WriteKey(3);
			bs.Write(this.vpId);
		}

		public void DeserializeFromBytes(Port.ByteSerializer bs)
		{
			byte key;
			// Reads keys until EndKey; keys other than 1 to 3 are passed over without reading any
			// bytes.
			while ((key = bs.ReadKey()) != bs.EndKey)
			{
				DeserializeDataFromBytes(key, bs);
			}
		}

		protected virtual void DeserializeDataFromBytes(byte key, Port.ByteSerializer bs)
		{
			byte classKey = 0;
			switch (key)
			{
				case 1:
					this.parentId = bs.ReadString();
					break;
				case 2:
					// Marker 1 means no transform; marker 2 is followed by the type code, which
					// goes to Port.Api.CreateSerializer, and then the transform's own bytes. Any
					// other value throws.
					classKey = bs.ReadKey();
					if (classKey == 1)
					{
						this.transform = null;
					}
					else if (classKey == 2)
					{
						this.transform = Port.Api.CreateSerializer<TransformSerializer>(bs.ReadString());
						this.transform.DeserializeFromBytes(bs);
					}
					else
					{
						throw new Exception("Unknown null/not null key");
					}

					break;
				case 3:
					this.vpId = bs.ReadString();
					break;
			}
		}
	}
}
