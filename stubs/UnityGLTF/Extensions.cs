// Stand-in for the glTF extensions of UnityGLTF (GLTF.Schema): EXT/KHR_texture_transform,
// KHR_materials_unlit, KHR_materials_pbrSpecularGlossiness, and the fork's BRILATO_layers (layer names on
// the root, a layer index on nodes), each with the factory that reads it from the JSON.
using System.Linq;
using Newtonsoft.Json.Linq;
using GLTF.Math;

namespace GLTF.Schema
{
    public class ExtTextureTransformExtension : IExtension
    {
        public const int TEXCOORD_DEFAULT = 0;
        public Vector2 Offset = Vector2.Zero, Scale = Vector2.One;
        public int TexCoord = TEXCOORD_DEFAULT;
        protected virtual string Name => ExtTextureTransformExtensionFactory.EXTENSION_NAME;

        internal void ReadTransform(JObject o)
        {
            Offset = GLTFProperty.Vec2(o, "offset", Vector2.Zero);
            Scale = GLTFProperty.Vec2(o, "scale", Vector2.One);
            TexCoord = GLTFProperty.Int(o, "texCoord", TEXCOORD_DEFAULT);
        }
        protected virtual JObject Write()
        {
            var o = new JObject();
            if (Offset.X != 0 || Offset.Y != 0) o["offset"] = GLTFProperty.Arr(Offset.X, Offset.Y);
            if (Scale.X != 1 || Scale.Y != 1) o["scale"] = GLTFProperty.Arr(Scale.X, Scale.Y);
            if (TexCoord != TEXCOORD_DEFAULT) o["texCoord"] = TexCoord;
            return o;
        }
        public JProperty Serialize() => new JProperty(Name, Write());
        public virtual IExtension Clone(GLTFRoot root) => new ExtTextureTransformExtension { Offset = Offset, Scale = Scale, TexCoord = TexCoord };
    }

    public class ExtTextureTransformExtensionFactory : ExtensionFactory
    {
        public const string EXTENSION_NAME = "EXT_texture_transform";
        public ExtTextureTransformExtensionFactory() { ExtensionName = EXTENSION_NAME; }
        public override IExtension Deserialize(GLTFRoot root, JProperty extensionToken)
        {
            var e = new ExtTextureTransformExtension();
            if (extensionToken.Value is JObject o) e.ReadTransform(o);
            return e;
        }
    }

    public class KHR_texture_transformExtension : ExtTextureTransformExtension
    {
        public double Rotation;
        protected override string Name => KHR_texture_transformExtensionFactory.EXTENSION_NAME;
        protected override JObject Write()
        {
            var o = base.Write();
            if (Rotation != 0) o["rotation"] = Rotation;
            return o;
        }
        public override IExtension Clone(GLTFRoot root) => new KHR_texture_transformExtension { Offset = Offset, Scale = Scale, TexCoord = TexCoord, Rotation = Rotation };
    }

    public class KHR_texture_transformExtensionFactory : ExtensionFactory
    {
        public const string EXTENSION_NAME = "KHR_texture_transform";
        public KHR_texture_transformExtensionFactory() { ExtensionName = EXTENSION_NAME; }
        public static void Register() => GLTFProperty.RegisterExtension(new KHR_texture_transformExtensionFactory());
        public override IExtension Deserialize(GLTFRoot root, JProperty extensionToken)
        {
            var e = new KHR_texture_transformExtension();
            if (extensionToken.Value is JObject o)
            {
                e.ReadTransform(o);
                e.Rotation = GLTFProperty.Num(o, "rotation", 0);
            }
            return e;
        }
    }

    public class KHR_materials_unlitExtension : IExtension
    {
        public JProperty Serialize() => new JProperty(KHR_materials_unlitExtensionFactory.EXTENSION_NAME, new JObject());
        public IExtension Clone(GLTFRoot root) => new KHR_materials_unlitExtension();
    }

    public class KHR_materials_unlitExtensionFactory : ExtensionFactory
    {
        public const string EXTENSION_NAME = "KHR_materials_unlit";
        public KHR_materials_unlitExtensionFactory() { ExtensionName = EXTENSION_NAME; }
        public static void Register() => GLTFProperty.RegisterExtension(new KHR_materials_unlitExtensionFactory());
        public override IExtension Deserialize(GLTFRoot root, JProperty extensionToken) => new KHR_materials_unlitExtension();
    }

    public class KHR_materials_pbrSpecularGlossinessExtension : IExtension
    {
        public Color DiffuseFactor = Color.White;
        public TextureInfo DiffuseTexture, SpecularGlossinessTexture;
        public Vector3 SpecularFactor = Vector3.One;
        public float GlossinessFactor = 1f;

        public JProperty Serialize()
        {
            var o = new JObject();
            var d = DiffuseFactor;
            if (d.R != 1 || d.G != 1 || d.B != 1 || d.A != 1) o["diffuseFactor"] = GLTFProperty.Arr(d.R, d.G, d.B, d.A);
            if (DiffuseTexture != null) o["diffuseTexture"] = DiffuseTexture.Write();
            if (SpecularFactor.X != 1 || SpecularFactor.Y != 1 || SpecularFactor.Z != 1) o["specularFactor"] = GLTFProperty.Arr(SpecularFactor.X, SpecularFactor.Y, SpecularFactor.Z);
            if (GlossinessFactor != 1f) o["glossinessFactor"] = GlossinessFactor;
            if (SpecularGlossinessTexture != null) o["specularGlossinessTexture"] = SpecularGlossinessTexture.Write();
            return new JProperty(KHR_materials_pbrSpecularGlossinessExtensionFactory.EXTENSION_NAME, o);
        }
        public IExtension Clone(GLTFRoot root) => new KHR_materials_pbrSpecularGlossinessExtension
        {
            DiffuseFactor = DiffuseFactor, DiffuseTexture = DiffuseTexture, SpecularFactor = SpecularFactor, GlossinessFactor = GlossinessFactor, SpecularGlossinessTexture = SpecularGlossinessTexture,
        };
    }

    public class KHR_materials_pbrSpecularGlossinessExtensionFactory : ExtensionFactory
    {
        public const string EXTENSION_NAME = "KHR_materials_pbrSpecularGlossiness";
        public KHR_materials_pbrSpecularGlossinessExtensionFactory() { ExtensionName = EXTENSION_NAME; }
        public override IExtension Deserialize(GLTFRoot root, JProperty extensionToken)
        {
            var o = extensionToken.Value as JObject ?? new JObject();
            return new KHR_materials_pbrSpecularGlossinessExtension
            {
                DiffuseFactor = GLTFProperty.Color(o, "diffuseFactor", Color.White),
                DiffuseTexture = TextureInfo.Read(o["diffuseTexture"] as JObject, root),
                SpecularFactor = GLTFProperty.Vec3(o, "specularFactor", Vector3.One),
                GlossinessFactor = (float)GLTFProperty.Num(o, "glossinessFactor", 1.0),
                SpecularGlossinessTexture = TextureInfo.Read(o["specularGlossinessTexture"] as JObject, root),
            };
        }
    }

    // BRILATO_layers on the root: the layer names
    public class WILD_layers_rootExtension : IExtension
    {
        public string[] layers;
        public JProperty Serialize() => new JProperty(WILD_layers_ExtensionFactory.EXTENSION_NAME, new JObject { ["layers"] = new JArray(layers ?? new string[0]) });
        public IExtension Clone(GLTFRoot root) => new WILD_layers_rootExtension { layers = (string[])layers?.Clone() };
    }

    // BRILATO_layers on a node: the index of its layer
    public class WILD_layers_nodeExtension : IExtension
    {
        public int layer;
        public JProperty Serialize() => new JProperty(WILD_layers_ExtensionFactory.EXTENSION_NAME, new JObject { ["layer"] = layer });
        public IExtension Clone(GLTFRoot root) => new WILD_layers_nodeExtension { layer = layer };
    }

    public class WILD_layers_ExtensionFactory : ExtensionFactory
    {
        public const string EXTENSION_NAME = "BRILATO_layers";
        public WILD_layers_ExtensionFactory() { ExtensionName = EXTENSION_NAME; }
        public static void Register() => GLTFProperty.RegisterExtension(new WILD_layers_ExtensionFactory());
        public override IExtension Deserialize(GLTFRoot root, JProperty extensionToken)
        {
            var o = extensionToken.Value as JObject ?? new JObject();
            if (o["layers"] is JArray names) return new WILD_layers_rootExtension { layers = names.Select(t => (string)t).ToArray() };
            return new WILD_layers_nodeExtension { layer = GLTFProperty.Int(o, "layer") };
        }
    }
}
