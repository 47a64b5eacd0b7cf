/*
 * Each extension class pairs Serialize and Clone with a nested Factory that reads the same JSON
 * shape back. A Factory takes effect only after its static Register has added it to GLTFProperty's
 * extension registry, so Register has to run before any glTF using that extension is parsed.
 */
using System.Linq;
using GLTF.Schema;
using Newtonsoft.Json.Linq;

// The project's own glTF extensions: BRILATO_boundsi (pixel size of an image), BRILATO_color (average colour of an
// image) and BRILATO_limits (texture size allowed for the content), each with the factory that reads it.
namespace Wild.Assets.GltfExtensions
{
	public class Boundsi : IExtension
	{
		public const string EXTENSION_NAME = "BRILATO_boundsi";

		public int x;
		public int y;

		public JProperty Serialize()
		{
			return new JProperty(EXTENSION_NAME, new JObject { ["x"] = x, ["y"] = y });
		}

		public IExtension Clone(GLTFRoot root)
		{
			return new Boundsi { x = x, y = y };
		}

		public class Factory : ExtensionFactory
		{
			public Factory() { ExtensionName = EXTENSION_NAME; }

			public static void Register() { GLTFProperty.RegisterExtension(new Factory()); }

			public override IExtension Deserialize(GLTFRoot root, JProperty extensionToken)
			{
				// A value that is not a JSON object is read as an empty one, so the fields fall
				// back to defaults and nothing throws; a missing x or y casts to null and becomes
				// 0.
				var o = extensionToken.Value as JObject ?? new JObject();
				return new Boundsi { x = (int?)o["x"] ?? 0, y = (int?)o["y"] ?? 0 };
			}
		}
	}

	public class Color : IExtension
	{
		public const string EXTENSION_NAME = "BRILATO_color";

		public UnityEngine.Color color;

		public JProperty Serialize()
		{
			return new JProperty(EXTENSION_NAME, new JObject { ["color"] = new JArray(color.r, color.g, color.b, color.a) });
		}

		public IExtension Clone(GLTFRoot root)
		{
			return new Color { color = color };
		}

		public class Factory : ExtensionFactory
		{
			public Factory() { ExtensionName = EXTENSION_NAME; }

			public static void Register() { GLTFProperty.RegisterExtension(new Factory()); }

			public override IExtension Deserialize(GLTFRoot root, JProperty extensionToken)
			{
				var o = extensionToken.Value as JObject ?? new JObject();
				float[] c = (o["color"] as JArray)?.Select(t => (float)t).ToArray();
				// Fewer than three components gives white, and three components give alpha 1; for
				// example [0.2, 0.4, 0.6] becomes (0.2, 0.4, 0.6, 1).
				var color = c == null || c.Length < 3 ? UnityEngine.Color.white : new UnityEngine.Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);
				return new Color { color = color };
			}
		}
	}

	public class Limits : IExtension
	{
		public const string EXTENSION_NAME = "BRILATO_limits";

		public string textureSize;

		public JProperty Serialize()
		{
			var o = new JObject();
			// A null or empty size is left out, so the extension is written as an empty object and
			// reads back with textureSize null.
			if (!string.IsNullOrEmpty(textureSize)) o["textureSize"] = textureSize;
			return new JProperty(EXTENSION_NAME, o);
		}

		public IExtension Clone(GLTFRoot root)
		{
			return new Limits { textureSize = textureSize };
		}

		public class Factory : ExtensionFactory
		{
			public Factory() { ExtensionName = EXTENSION_NAME; }

			public static void Register() { GLTFProperty.RegisterExtension(new Factory()); }

			public override IExtension Deserialize(GLTFRoot root, JProperty extensionToken)
			{
				var o = extensionToken.Value as JObject ?? new JObject();
				// A missing textureSize reads as null.
				return new Limits { textureSize = (string)o["textureSize"] };
			}
		}
	}
}
