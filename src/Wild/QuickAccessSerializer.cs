/*
 * Records a quick access panel: a list of chosen tool names, an open flag, a nested scroll record
 * and a transform record. It reads and writes them in SimpleJSON and in the keyed binary stream.
 * In JSON, each nested record goes under its name with a _t type code beside it, and reading
 * passes that code to Port.Api.CreateSerializer. In bytes, key 1 holds the tool count and names,
 * key 2 the flag, and keys 3 and 4 a null marker followed, when present, by the type code and the
 * record's own bytes.
 */
using System.Collections.Generic;
using System;
using SimpleJSON;
namespace Wild
{
	public class QuickAccessSerializer : Port.ISerializer, Port.IBinarySerializer
	{
		/// <summary>
		/// All three reference fields start non-null; both serializers walk ChosenTools without a
		/// null check.
		/// </summary>
		public QuickAccessSerializer()
		{
			this.ChosenTools = new List<string>();
			this.scroll = new QuickAccessScrollSerializer();
			this.transform = new TransformSerializer();
		}

		public const string ClassType = "Qa";
		public virtual string Type()
		{
			return ClassType;
		}

		public List<string> ChosenTools;
		public bool open;
		public QuickAccessScrollSerializer scroll;
		public TransformSerializer transform;

		public string Flatten(Port.IKeyFilter filter = null)
		{
			return SerializeToJson(filter).ToString();
		}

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

		public JSONNode SerializeToJson(Port.IKeyFilter filter = null)
		{
			var node = JSONNode.Parse("{}");
			SerializeDataToJson(node);
			return node;
		}

		protected virtual void SerializeDataToJson(JSONNode node)
		{
			// Tool names become an array of plain JSON strings in list order.
			var ChosenToolsJson = new JSONArray();
			foreach (var subValue in this.ChosenTools)
			{
				ChosenToolsJson.Add("", new JSONData(subValue));
			}

			node["ChosenTools"] = ChosenToolsJson;
			node["open"].AsInt = this.open ? 1 : 0;
			if (this.scroll != null)
			{
				node["scroll"] = this.scroll.SerializeToJson();
				node["scroll_t"] = this.scroll.Type();
			}

			if (this.transform != null)
			{
				node["transform"] = this.transform.SerializeToJson();
				node["transform_t"] = this.transform.Type();
			}
		}

		public virtual void DeserializeFromJson(JSONNode node)
		{
			try
			{
				// Tools read from JSON are appended after any names already in the list.
				if (this.ChosenTools == null)
				{
					this.ChosenTools = new System.Collections.Generic.List<string>();
				}

				var ChosenToolsJson = node["ChosenTools"];
				for (var i = 0; i < ChosenToolsJson.Count; i++)
				{
					var subValue = (string) ChosenToolsJson[i].Value;
					this.ChosenTools.Add(subValue);
				}

				this.open = node["open"].AsInt > 0;
				var scrollJson = node["scroll"];
				// A missing scroll key sets scroll to null; an empty scroll_t falls back to a
				// plain QuickAccessScrollSerializer.
				if (scrollJson != null)
				{
					var scrollTypeJson = (string) node["scroll_t"];
					if (!string.IsNullOrEmpty(scrollTypeJson))
					{
						this.scroll = Port.Api.CreateSerializer<QuickAccessScrollSerializer>(scrollTypeJson);
					}
					else
					{
						this.scroll = new QuickAccessScrollSerializer();
					}

					this.scroll.DeserializeFromJson(scrollJson);
				}
				else
				{
					this.scroll = null;
				}

				var transformJson = node["transform"];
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
			// For example, tools "A" and "B" give key 1, the int 2, then the two strings.
			bs.Write(this.ChosenTools.Count);
			foreach (var subValue in this.ChosenTools)
			{
				bs.Write(subValue);
			}

			bs.WriteKey(2);
			bs.Write(this.open);
			bs.WriteKey(3);
			// Marker 1 means null; marker 2 is followed by the Type() code and the scroll's bytes,
			// which end with their own end key.
			if (this.scroll == null)
			{
				bs.WriteKey(1);
			}
			else
			{
				bs.WriteKey(2);
				bs.Write(this.scroll.Type());
				this.scroll.SerializeToBytes(bs);
			}

			bs.WriteKey(4);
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
		}

		public void DeserializeFromBytes(Port.ByteSerializer bs)
		{
			byte key;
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
					var ChosenToolsCount = bs.ReadInt();
					for (var i = 0; i < ChosenToolsCount; i++)
					{
						// Counted names are appended to the existing list in stream order.
						ChosenTools.Add(bs.ReadString());
					}

					break;
				case 2:
					this.open = bs.ReadBool();
					break;
				case 3:
					// Marker 1 clears the field, and marker 2 reads a type code and the nested
					// bytes up to their end key; any other value throws out of this method.
					classKey = bs.ReadKey();
					if (classKey == 1)
					{
						this.scroll = null;
					}
					else if (classKey == 2)
					{
						this.scroll =
							Port.Api.CreateSerializer<QuickAccessScrollSerializer>(bs.ReadString());
						this.scroll.DeserializeFromBytes(bs);
					}
					else
					{
						throw new Exception("Unknown null/not null key");
					}

					break;
				case 4:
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
			}
		}
	}
}
