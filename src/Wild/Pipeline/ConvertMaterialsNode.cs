/*
 * Replaces the materials on a GameObject hierarchy with equivalents that use GLTF shaders, then
 * fills in the packed textures those materials need. Run first loads the shared shaders and blit
 * materials. It then walks each Renderer's shared materials and converts every material not
 * already on a GLTF shader, converting each one only once and reusing the result across renderers.
 * Conversion allocates empty target textures keyed by TexturePackOp in a shared dictionary, so
 * identical pack requests share one texture, and the replacement materials reference these at
 * once. After all materials are converted, each replacement's blend mode is reclassified from its
 * alpha, and only then are the target textures filled by blitting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Wild.Gltf;
using Wild.Gltf.Unity;


namespace Wild.Pipeline
{
    /// <summary>
    /// Pipeline node with one GameObject input and one GameObject output; the output is the same
    /// GameObject, modified in place.
    /// </summary>
    public class ConvertMaterialsNode : ImporterPipelineNode
    {
        // A material converted by this pipeline node may produce texture pack
        // operations that are equivalent to other material conversions.  To
        // avoid redundant work, we use a dictionary of TexturePackOp's to
        // cache conversions, so we only create each packed/converted texture
        // once (if possible).
        internal struct TexturePackOp : IEquatable<TexturePackOp>
        {
            public enum Operation
            {
                Nop,                                // return "operand0"; ignore other operands
                NormalAGToRGB,                      // return ToRGB(AG(operand0)); ignore other operands
                MetallicRGlossAToMetallicRoughnessBG,// return BG(R(operand0),A(operand1)); ignore operand2
                SpecularRGBGlossAToSpecularGlossRGB,// return RGBA(RGB(operand0),A(operand1))
            }

            public Operation operation;
            public Texture2D operand0;
            public Texture2D operand1;
            public Texture2D operand2;

            public TexturePackOp(Operation op = Operation.Nop,
                Texture2D src0 = null, Texture2D src1 = null, Texture2D src2 = null)
            {
                operation = op;
                operand0 = src0;
                operand1 = src1;
                operand2 = src2;
            }

            /// <summary>
            /// Operands are compared with Unity's object equality, so two ops match only when they
            /// use the same texture instances and the same operation, not when the textures merely
            /// have equal contents.
            /// </summary>
            public bool Equals(TexturePackOp other)
            {
                return operand0 == other.operand0 && operand1 == other.operand1 && operand2 == other.operand2 && operation == other.operation;
            }

            /// <summary>
            /// XORs the operation's hash with the hash of each operand; Unity's implicit bool skips
            /// null or destroyed textures. Equal ops always hash equally because Equals compares
            /// the same four fields, though swapped operands also hash equally and are told apart
            /// only by Equals.
            /// </summary>
            public override int GetHashCode()
            {
                int res = operation.GetHashCode();
                if (operand0)
                    res ^= operand0.GetHashCode();
                if (operand1)
                    res ^= operand1.GetHashCode();
                if (operand2)
                    res ^= operand2.GetHashCode();
                return res;
            }
        };  // TexturePackOp

        /// <summary>
        /// Result of ClassifyAlpha: every alpha is 1, the alphas are only 0 or 1 with at least one
        /// 0, or some alpha lies strictly between 0 and 1.
        /// </summary>
        public enum AlphaClassification {
            ConstantOne,
            Binary,
            Varying
        }

        /// <summary>
        /// Values match the numbers stored in a source material's _Mode float, which
        /// ConvertStandardCommonToGLTFCommonParams casts to this enum.
        /// </summary>
        private enum StandardBlendMode {
            Opaque   = 0,
            Cutout   = 1,
            Fade     = 2,
            Transparent = 3,
        }

        /// <summary>
        /// Matches _SmoothnessTextureChannel: 0 selects the metallic or specular map as the gloss
        /// source, 1 selects the albedo texture.
        /// </summary>
        private enum StandardGlossChannel {
            MetallicGlossAlpha = 0,
            AlbedoAlpha        = 1
        }

        /// <summary>
        /// Prefix on every warning this node logs.
        /// </summary>
        private const string userWarningHeader = "IMPORTER_USER_WARNING : ";
        /// <summary>
        /// Exact shader names that ConvertMaterial and NeedsConvert compare against to choose a
        /// conversion path.
        /// </summary>
        private const string standardShaderName = "Wild/Dummy/Standard";
        private const string standardSpecularShaderName = "Wild/Dummy/Standard (Specular setup)";
        private const string gltfMetallicRoughnessShaderName = "GLTF/PbrMetallicRoughness";
        private const string gltfSpecularGlossinessShaderName = "GLTF/PbrSpecularGlossiness";
        private const string gltfUnlitShaderName = "GLTF/Unlit";
        private const string metallicGlossMapName = "_MetallicGlossMap";
        private const string occlusionMapName = "_OcclusionMap";
        private const string normalMapName = "_BumpMap";
        /// <summary>
        /// Resource names passed to Resources.Load in LoadResources.
        /// </summary>
        private const string normalMapAGToRGBMaterialName = "NormalMapAGToRGB";
        private const string metallicRGlossAToMetallicRoughnessBGName = "MetallicRGlossAToMetallicRoughnessBG";
        private const string specularRGBGlossAToSpecularGlossRGBA = "SpecularRGBGlossAToSpecularGlossRGBA";
        /// <summary>
        /// Default for each RGB channel of the specular color when the source material has no
        /// _SpecColor.
        /// </summary>
        const float dielectricSpec_sRGB = 0.2f;

        public override string friendlyName
        {
            get
            {
                return "Convert Materials ( to GLTF )";
            }
        }

        public ConvertMaterialsNode()
        {
            AddInPin(new GameObjectPin());
            AddOutPin(new GameObjectPin());
        }

        // We load these resources at Run time (rather than as global
        // members) because they sometimes go missing from Unity (for no
        // apparent reason) and we don't have a way to reload them.  By loading
        // them at Run time, we can at least detect this condition.
        private static Shader          s_gltfMetallicRoughnessShader;
        private static Shader          s_gltfSpecularGlossinessShader;
        /// <summary>
        /// Blit materials used by the Convert* texture methods; the two packing materials have
        /// _GlossMap set on each call, so that state is shared across all conversions.
        /// </summary>
        private static Material        s_normalMapAGToRGBMaterial;
        private static Material        s_metallicRGlossAToMetallicRoughnessBGMaterial;
        private static Material        s_specularRGBGlossAToSpecularGlossRGBA;

        /// <summary>
        /// Turns each map keyword on only when a texture is assigned to the matching property.
        /// _BumpMap is read without a HasProperty check. The blend setup is then applied from the
        /// integer value of _Mode.
        /// </summary>
        public static void SetGLTFMaterialKeywords(Material mat)
        {
            if (mat.HasProperty(metallicGlossMapName))
            {
                if (mat.GetTexture(metallicGlossMapName))
                    mat.EnableKeyword("_METALLICGLOSSMAP");
                else
                    mat.DisableKeyword("_METALLICGLOSSMAP");
            }
            if (mat.HasProperty("_SpecGlossMap"))
            {
                if (mat.GetTexture("_SpecGlossMap"))
                    mat.EnableKeyword("_SPECGLOSSMAP");
                else
                    mat.DisableKeyword("_SPECGLOSSMAP");
            }
            if (mat.GetTexture(normalMapName))
                mat.EnableKeyword("_NORMALMAP");
            else
                mat.DisableKeyword("_NORMALMAP");

            PBRShaders.SetupMaterialWithBlendMode(mat, (GLTFBlendMode)mat.GetInt("_Mode"));
        }

        /// <summary>
        /// Draws src through the normal-map material into a temporary linear 8-bit render target
        /// the size of dst. Graphics.Blit leaves that target active, so ReadPixels copies it into
        /// dst and Apply uploads it. The size of dst, set when it was cached, decides the output
        /// resolution.
        /// </summary>
        private void ConvertNormalAGToRGB(Texture2D src, Texture2D dst)
        {
            var tempRT = RenderTexture.GetTemporary(dst.width, dst.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            Graphics.Blit(src, tempRT, s_normalMapAGToRGBMaterial);
            dst.ReadPixels(new Rect(0, 0, dst.width, dst.height), 0, 0);
            dst.Apply();
            RenderTexture.ReleaseTemporary(tempRT);
        }

        /// <summary>
        /// Uses the same blit-and-read pattern: the metallic texture is the blit source and the
        /// gloss texture is fed in through the material's _GlossMap with a scale of 1. Because that
        /// material is static, _GlossMap is overwritten on every call.
        /// </summary>
        private void ConvertMetallicRGlossAToMetallicRoughnessBG(Texture2D metallic, Texture2D gloss, Texture2D metallicRoughness)
        {
            var tempRT = RenderTexture.GetTemporary(metallicRoughness.width, metallicRoughness.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);

            s_metallicRGlossAToMetallicRoughnessBGMaterial.SetTexture("_GlossMap", gloss);
            s_metallicRGlossAToMetallicRoughnessBGMaterial.SetFloat("_GlossScale", 1.0f);
            Graphics.Blit(metallic, tempRT, s_metallicRGlossAToMetallicRoughnessBGMaterial);

            metallicRoughness.ReadPixels(new Rect(0, 0, metallicRoughness.width, metallicRoughness.height), 0, 0);
            metallicRoughness.Apply();
            RenderTexture.ReleaseTemporary(tempRT);
        }

        /// <summary>
        /// Uses the same pattern in sRGB: sRGB writes are enabled and the temporary target is sRGB,
        /// matching the non-linear Texture2D that ConvertStandardSpecularToGLTFSpecularGlossiness
        /// allocates for this operation.
        /// </summary>
        private void ConvertSpecularRGBGlossAToSpecularGlossRGB(Texture2D specular, Texture2D gloss, Texture2D specularGloss)
        {
            GL.sRGBWrite = true;
            var tempRT = RenderTexture.GetTemporary(specularGloss.width, specularGloss.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);

            s_specularRGBGlossAToSpecularGlossRGBA.SetTexture("_GlossMap", gloss);
            s_specularRGBGlossAToSpecularGlossRGBA.SetFloat("_GlossScale", 1.0f);
            Graphics.Blit(specular, tempRT, s_specularRGBGlossAToSpecularGlossRGBA);

            specularGloss.ReadPixels(new Rect(0, 0, specularGloss.width, specularGloss.height), 0, 0);
            specularGloss.Apply();
            RenderTexture.ReleaseTemporary(tempRT);
        }

        /// <summary>
        /// Copies a texture, and optionally its offset and scale, from src to dst under dstName,
        /// which defaults to srcName. When src lacks the property, dst gets a null texture and, if
        /// transform is set, an identity transform (offset 0, scale 1), so no value left over from
        /// the shader survives.
        /// </summary>
        private void CopyTextureParam(Material src, Material dst, bool transform, string srcName, string dstName = null)
        {
            if (dstName == null)
                dstName = srcName;
            if (src.HasProperty(srcName))
            {
                dst.SetTexture(dstName, src.GetTexture(srcName));
                if (transform)
                {
                    dst.SetTextureOffset(dstName, src.GetTextureOffset(srcName));
                    dst.SetTextureScale(dstName, src.GetTextureScale(srcName));
                }
            }
            else
            {
                dst.SetTexture(dstName, null);
                if (transform)
                {
                    dst.SetTextureOffset(dstName, Vector2.zero);
                    dst.SetTextureScale(dstName, Vector2.one);
                }
            }
        }

        /// <summary>
        /// Copies the settings shared by both Standard variants: color, cutoff, emission,
        /// occlusion, main, emission and occlusion maps, normal map, blend mode and culling. A
        /// missing property gets the fallback shown inline, for example white for _Color and 0.5
        /// for _Cutoff.
        /// </summary>
        private void ConvertStandardCommonToGLTFCommonParams(Material orig, Material replacement, Dictionary<TexturePackOp, Texture2D> texturesToConvert)
        {
            replacement.SetColor("_Color", orig.HasProperty("_Color") ? orig.GetColor("_Color") : Color.white);

            // Same defaults as the legacy shader.
            replacement.SetFloat("_Cutoff", orig.HasProperty("_Cutoff") ? orig.GetFloat("_Cutoff") : 0.5f);
            replacement.SetColor("_EmissionColor", orig.HasProperty("_EmissionColor") ? orig.GetColor("_EmissionColor") : Color.black);
            replacement.SetFloat("_OcclusionStrength", orig.HasProperty("_OcclusionStrength") ? orig.GetFloat("_OcclusionStrength") : 1.0f);

            CopyTextureParam(orig, replacement, true, "_MainTex");
            CopyTextureParam(orig, replacement, true, "_EmissionMap");
            CopyTextureParam(orig, replacement, false, occlusionMapName);
            if (orig.HasProperty(normalMapName))
            {
                // The legacy standard shader only has an xyz normal map, and
                // the GLTF shader (like the new HD Render pipeline shader)
                // expects the normal x and y in alpha and ag channels resp.
                // We therefore have to convert the legacy normal map, requiring
                // an asynchronous texture op.
                Texture2D bumpMap = (Texture2D)orig.GetTexture(normalMapName);
                // A _BumpMap property can exist with no texture assigned; then no normal map is
                // set on the replacement, but _BumpScale is still copied.
                if (bumpMap)
                {
                    // Keyed on the source map alone, so every material sharing a normal map shares
                    // one converted texture. A texture created here is empty and is filled in Run
                    // after all materials are processed.
                    var normalMapOp = new TexturePackOp(TexturePackOp.Operation.NormalAGToRGB, bumpMap);
                    Texture2D convertedBumpMap;
                    if (!texturesToConvert.TryGetValue(normalMapOp, out convertedBumpMap))
                    {
                        // >>> For some reason, graphics.Blit won't write to a half-float RT, so we use 8-bits
                        convertedBumpMap = new Texture2D(bumpMap.width, bumpMap.height, TextureFormat.RGBA32, true, true);
                        texturesToConvert[normalMapOp] = convertedBumpMap;
                    }
                    replacement.SetTexture(normalMapName, convertedBumpMap);
                }
                replacement.SetFloat("_BumpScale", orig.GetFloat("_BumpScale"));
            }

            if (orig.HasProperty("_Mode"))
            {
                // _Mode is stored as a float and truncated through int, so 2.0 maps to Fade; any
                // value outside 0..3 reaches the default case.
                StandardBlendMode srcMode = (StandardBlendMode)(int)orig.GetFloat("_Mode");
                GLTFBlendMode dstMode;
                switch (srcMode)
                {
                    case StandardBlendMode.Opaque: dstMode = GLTFBlendMode.Opaque; break;
                    case StandardBlendMode.Cutout: dstMode = GLTFBlendMode.Mask; break;
                    case StandardBlendMode.Fade: dstMode = GLTFBlendMode.Blend; break;

                    // GLTF 2.0 doesn't have a direct equivalent to the transparent blend mode
                    // (both alpha and specular reflectivity are faded)
                    case StandardBlendMode.Transparent: dstMode = GLTFBlendMode.Blend; Debug.LogWarning(userWarningHeader + "The blend mode on material " + orig.name + " could not be converted properly.  The imported material appearance may not match the original."); break;
                    default: dstMode = GLTFBlendMode.Opaque; Debug.LogWarning(userWarningHeader + "The material " + orig.name + " has an unrecognized blend mode.  The imported material will be opaque."); break;
                }
                replacement.SetFloat("_Mode", (float)dstMode);
            }
            else
                replacement.SetFloat("_Mode", (float)GLTFBlendMode.Opaque);

            // Culling is copied as is, and _DOUBLE_SIDED is enabled only when culling is Off;
            // without _Cull the replacement culls back faces.
            if (orig.HasProperty("_Cull"))
            {
                CullMode cm = (CullMode)orig.GetInt("_Cull");
                replacement.SetInt("_Cull", (int)cm);
                if (cm == CullMode.Off)
                {                    // Two-sided polys
                    replacement.EnableKeyword("_DOUBLE_SIDED");
                }
                else
                    replacement.DisableKeyword("_DOUBLE_SIDED");
            }
            else
            {
                replacement.SetInt("_Cull", (int)CullMode.Back);  // Use Unity default
                replacement.DisableKeyword("_DOUBLE_SIDED");
            }
        }

        /// <summary>
        /// Produces one packed metallic/roughness texture whenever either a metallic map or a gloss
        /// source exists. Otherwise it only copies the scalar values.
        /// </summary>
        private void ConvertStandardToGLTFMetallicRoughness(Material orig, Material replacement, Dictionary<TexturePackOp, Texture2D> texturesToConvert)
        {
            ConvertStandardCommonToGLTFCommonParams(orig, replacement, texturesToConvert);

            Texture2D albedoTex = orig.HasProperty("_MainTex") ? (Texture2D)orig.GetTexture("_MainTex") : null;
            Texture2D metallicTex = orig.HasProperty("_MetallicGlossMap") ? (Texture2D)orig.GetTexture("_MetallicGlossMap") : null;
            // With channel 0 the gloss source is the metallic map itself, so glossTex equals
            // metallicTex; any other value uses the albedo texture.
            Texture2D glossTex = (StandardGlossChannel)orig.GetFloat("_SmoothnessTextureChannel") == StandardGlossChannel.MetallicGlossAlpha ? metallicTex : albedoTex;

            float metallic, smoothness;
            if (glossTex || metallicTex)
            {
                TexturePackOp tp;
                int width, height;

                // Scalars are set to 1.0 because the packed texture carries both values. The
                // output size takes the larger value in each dimension, for example 512x256 and
                // 1024x1024 give 1024x1024.
                if (glossTex && metallicTex)
                {
                    metallic = 1.0f;
                    smoothness = 1.0f;

                    tp = new TexturePackOp(TexturePackOp.Operation.MetallicRGlossAToMetallicRoughnessBG, metallicTex, glossTex);
                    width = Mathf.Max(metallicTex.width, glossTex.width);
                    height = Math.Max(metallicTex.height, glossTex.height);
                }
                else if (glossTex)
                {
                    metallic = orig.GetFloat("_Metallic");
                    smoothness = 1.0f;
                    // White stands in for the missing metallic map, and the metallic value comes
                    // from the _Metallic scalar.
                    tp = new TexturePackOp(TexturePackOp.Operation.MetallicRGlossAToMetallicRoughnessBG, Texture2D.whiteTexture, glossTex);
                    width = glossTex.width;
                    height = glossTex.height;
                }
                else if (metallicTex)
                {
                    metallic = 1.0f;
                    // Black stands in for the missing gloss map. The stored value is 1 minus
                    // _Glossiness, so 0.8 becomes 0.2.
                    smoothness = 1.0f - orig.GetFloat("_Glossiness");
                    tp = new TexturePackOp(TexturePackOp.Operation.MetallicRGlossAToMetallicRoughnessBG, metallicTex, Texture2D.blackTexture);
                    width = metallicTex.width;
                    height = metallicTex.height;
                }
                else
                {
                    metallic = 1.0f;
                    smoothness = 1.0f;
                    tp = new TexturePackOp(TexturePackOp.Operation.Nop);
                    width = 0;
                    height = 0;
                }

                Texture2D metallicRoughnessBG;
                // An existing entry is reused as is; equal keys have the same operand textures, so
                // the size computed here would match the one already allocated.
                if (!texturesToConvert.TryGetValue(tp, out metallicRoughnessBG))
                {
                    metallicRoughnessBG = new Texture2D(width, height, TextureFormat.RGBA32, true, true);
                    texturesToConvert[tp] = metallicRoughnessBG;
                }
                replacement.SetTexture(metallicGlossMapName, metallicRoughnessBG);
            }
            else
            {
                // Without any texture, both values come from scalars, and the glossiness is stored
                // as 1 minus the source value, as in the metallic-only case.
                replacement.SetTexture(metallicGlossMapName, null);
                metallic = orig.GetFloat("_Metallic");
                smoothness = 1.0f - orig.GetFloat("_Glossiness");
            }

            replacement.SetFloat("_Metallic", metallic);
            replacement.SetFloat("_Glossiness", smoothness);
        }

        /// <summary>
        /// Copies the specular color, then packs specular RGB and gloss into one texture unless a
        /// single texture already serves as both.
        /// </summary>
        private void ConvertStandardSpecularToGLTFSpecularGlossiness(Material orig, Material replacement, Dictionary<TexturePackOp, Texture2D> texturesToConvert)
        {
            ConvertStandardCommonToGLTFCommonParams(orig, replacement, texturesToConvert);

            // Falls back to a grey of 0.2 in each channel when the source has no _SpecColor.
            var specularColor = orig.HasProperty("_SpecColor") ? orig.GetColor("_SpecColor") : new Color(dielectricSpec_sRGB, dielectricSpec_sRGB, dielectricSpec_sRGB);
            replacement.SetColor("_SpecColor", specularColor);

            Texture2D albedoTex = orig.HasProperty("_MainTex") ? (Texture2D)orig.GetTexture("_MainTex") : null;
            Texture2D specularTex = orig.HasProperty("_SpecGlossMap") ? (Texture2D)orig.GetTexture("_SpecGlossMap") : null;
            // Channel 0 takes gloss from the specular map itself; any other value uses the albedo
            // texture.
            Texture2D glossTex = (StandardGlossChannel)orig.GetFloat("_SmoothnessTextureChannel") == StandardGlossChannel.MetallicGlossAlpha ? specularTex : albedoTex;

            if (specularTex || glossTex)
            {
                // The two are equal when the gloss source is the specular map, which is then used
                // directly without packing. When only one is set the other is null, so they differ
                // and packing runs.
                if (specularTex == glossTex)
                    replacement.SetTexture("_SpecGlossMap", specularTex);
                else
                {
                    // A missing specular map or gloss source is replaced by the white texture in
                    // both the key and the blit.
                    TexturePackOp tp = new TexturePackOp(TexturePackOp.Operation.SpecularRGBGlossAToSpecularGlossRGB, specularTex ? specularTex : Texture2D.whiteTexture, glossTex ? glossTex : Texture2D.whiteTexture);
                    Texture2D specularGloss;
                    if (!texturesToConvert.TryGetValue(tp, out specularGloss))
                    {
                        // >>> For some reason, graphics.Blit won't write to a half-float RT, so we use 8-bits
                        int width = specularTex ? specularTex.width : 0;
                        int height = specularTex ? specularTex.height : 0;
                        width = Mathf.Max(width, glossTex ? glossTex.width : 0);
                        height = Mathf.Max(height, glossTex ? glossTex.height : 0);
                        // The final false makes this texture sRGB, matching the sRGB render target
                        // used to fill it.
                        specularGloss = new Texture2D(width, height, TextureFormat.RGBA32, true, false);
                        texturesToConvert[tp] = specularGloss;
                    }
                    replacement.SetTexture("_SpecGlossMap", specularGloss);
                }
            }
        }

        // For handling unknown shaders, we make a rough guess at the correct material properties (and print a warning about it)
        private void ConvertUnknownToGLTFMetallicRoughness(Material orig, Material replacement)
        {
            // Only the base color and main texture carry over; every other property of the
            // replacement keeps the GLTF shader's default.
            replacement.SetColor("_Color", orig.HasProperty("_Color") ? orig.GetColor("_Color") : Color.white);
            replacement.SetTexture("_MainTex", orig.HasProperty("_MainTex") ? orig.GetTexture("_MainTex") : null);
        }

        /// <summary>
        /// Picks the conversion by the exact name of the source shader: Standard (Specular setup)
        /// goes to specular-glossiness, Standard goes to metallic-roughness, and anything else gets
        /// a warning and a rough metallic-roughness copy. The replacement takes the source's name,
        /// and its keywords and blend mode are then set from the copied properties.
        /// </summary>
        private Material ConvertMaterial(Material orig, Dictionary<TexturePackOp, Texture2D> texturesToConvert)
        {
            Material replacement;

            if (orig.shader.name == standardSpecularShaderName)
            {
                replacement = new Material(s_gltfSpecularGlossinessShader);
                ConvertStandardSpecularToGLTFSpecularGlossiness(orig, replacement, texturesToConvert);
            }
            else if (orig.shader.name == standardShaderName)
            {
                replacement = new Material(s_gltfMetallicRoughnessShader);
                ConvertStandardToGLTFMetallicRoughness(orig, replacement, texturesToConvert);
            }
            else
            {
                Debug.LogWarning(userWarningHeader + "The material " + orig.name + " could not be imported.  The resulting material may be incorrect.");

                replacement = new Material(s_gltfMetallicRoughnessShader);
                ConvertUnknownToGLTFMetallicRoughness(orig, replacement);
            }
            replacement.name = orig.name;
            SetGLTFMaterialKeywords(replacement);
            return replacement;
        }

        /// <summary>
        /// Materials already using any of the three GLTF shaders are kept; all others are
        /// converted.
        /// </summary>
        private bool NeedsConvert(Material mat)
        {
            var shader = mat.shader;
            if (shader.name == gltfMetallicRoughnessShaderName || shader.name == gltfSpecularGlossinessShaderName || shader.name == gltfUnlitShaderName)
                return false;   // No conversion
            return true;
        }

        /// <summary>
        /// Loads each shader and blit material lazily into the static fields. Unity's bool check
        /// treats destroyed objects as missing, so a resource that has gone is looked up again on
        /// the next Run. The first failure calls Finish with an exception and returns false,
        /// leaving later resources unloaded and the output pin unset.
        /// </summary>
        private bool LoadResources()
        {
            if (!s_gltfMetallicRoughnessShader)
            {
                s_gltfMetallicRoughnessShader = Shader.Find(gltfMetallicRoughnessShaderName);
                if (!s_gltfMetallicRoughnessShader)
                {
                    Finish(new NodeResult(new Exception("Can't find shader GLTF/PbrMetallicRoughness")));
                    return false;
                }
            }

            if (!s_gltfSpecularGlossinessShader)
            {
                s_gltfSpecularGlossinessShader = Shader.Find(gltfSpecularGlossinessShaderName);
                if (!s_gltfSpecularGlossinessShader)
                {
                    Finish(new NodeResult(new Exception("Can't find shader GLTF/PbrSpecularGlossiness")));
                    return false;
                }
            }

            if (!s_normalMapAGToRGBMaterial)
            {
                s_normalMapAGToRGBMaterial = Resources.Load<Material>(normalMapAGToRGBMaterialName);
                if (!s_normalMapAGToRGBMaterial)
                {
                    Finish(new NodeResult(new Exception("Couldn't load material NormalMapAGToRGB")));
                    return false;
                }
            }

            if (!s_metallicRGlossAToMetallicRoughnessBGMaterial)
            {
                s_metallicRGlossAToMetallicRoughnessBGMaterial = Resources.Load<Material>(metallicRGlossAToMetallicRoughnessBGName);
                if (!s_metallicRGlossAToMetallicRoughnessBGMaterial)
                {
                    Finish(new NodeResult(new Exception("Couldn't load material MetallicRGlossAToMetallicRoughnessBG")));
                    return false;
                }
            }

            if (!s_specularRGBGlossAToSpecularGlossRGBA)
            {
                s_specularRGBGlossAToSpecularGlossRGBA = Resources.Load<Material>(specularRGBGlossAToSpecularGlossRGBA);
                if (!s_specularRGBGlossAToSpecularGlossRGBA)
                {
                    Finish(new NodeResult(new Exception("Couldn't load material SpecularRGBGlossAToSpecularGlossRGBA")));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Scans the alphas until the first one that is not 1: a 0 there gives Binary, anything
        /// else gives Varying. A Binary result is then checked against the remaining texels, and
        /// any alpha strictly between 0 and 1 turns it into Varying.
        /// </summary>
        static public AlphaClassification ClassifyAlpha(Texture2D tex)
        {
            AlphaClassification classification = AlphaClassification.ConstantOne;
            try
            {
                Color[] texels = tex.GetPixels();
                int i = 0;
                for (i = 0; i < texels.Length; i++)
                {
                    Color c = texels[i];
                    if (c.a != 1)
                    {
                        if (c.a == 0)
                            classification = AlphaClassification.Binary;
                        else
                            classification = AlphaClassification.Varying;
                        break;
                    }
                }
                // For example, alphas 1, 0, 0.5 first stop at index 1 with Binary, then the rescan
                // from index 2 finds 0.5 and gives Varying.
                if (classification == AlphaClassification.Binary)
                {
                    // We expect to be Binary, but we might be Varying if there's an alpha
                    // at a pixel somewhere else
                    for (i = i + 1; i < texels.Length; i++)
                    {
                        Color c = texels[i];
                        if (c.a != 1 && c.a != 0)
                        {
                            classification = AlphaClassification.Varying;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example from GetPixels, is logged and the classification
                // reached so far is returned, which is ConstantOne if the failure happened before
                // the scan.
                Debug.LogError(ex.Message);
            }
            return classification;
        }

        /// <summary>
        /// A base color alpha below 1 always selects Blend; otherwise the main texture's alpha
        /// picks Opaque, Mask or Blend, and a material with no Texture2D stays Opaque. Run calls
        /// this after ConvertMaterial has applied the mode from _Mode, so this blend setup is the
        /// one applied last.
        /// </summary>
        static public void ClassifyTransparency(Material material)
        {
            GLTFBlendMode blend = GLTFBlendMode.Opaque;

            if (material.color.a < 1.0f)
                blend = GLTFBlendMode.Blend;
            else
            {
                Texture2D texture = material.mainTexture as Texture2D;
                if (texture)
                {
                    switch (ClassifyAlpha(texture))
                    {
                        case AlphaClassification.ConstantOne:
                            blend = GLTFBlendMode.Opaque;
                            break;
                        case AlphaClassification.Binary:
                            blend = GLTFBlendMode.Mask;
                            break;
                        case AlphaClassification.Varying:
                            blend = GLTFBlendMode.Blend;
                            break;
                    }
                }
            }
            PBRShaders.SetupMaterialWithBlendMode(material, blend);
        }

        /// <summary>
        /// Must call Begin first, and each exit path ends in Finish, which LoadResources calls
        /// itself on failure. The material and texture dictionaries live only for this Run, so no
        /// caching carries over between runs.
        /// </summary>
        public override void Run(RunArgs args)
        {
            Begin();

            if (!LoadResources()) return;

            var go = (GameObject)inPins[0].data;

            // Iterate over all children with renderers
            var origToReplacement = new Dictionary<Material, Material>();
            var texturesToConvert = new Dictionary<TexturePackOp, Texture2D>();  // Only create each texture op once
            // GetComponentsInChildren without arguments skips inactive objects, so their renderers
            // are not converted.
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
            foreach (var renderer0 in renderers)
            {
                Renderer renderer = renderer0;
                // The material array is edited locally and assigned back only if at least one slot
                // was replaced.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; ++i)
                {
                    Material material = materials[i];
                    if (NeedsConvert(material))
                    {
                        changed = true;
                        Material replacement;
                        // If several renderers use the same material, we only need to
                        // convert it once
                        if (!origToReplacement.TryGetValue(material, out replacement))
                        {
                            replacement = ConvertMaterial(material, texturesToConvert);
                            origToReplacement[material] = replacement;
                        }
                        materials[i] = replacement;
                    }
                }
                if (changed)
                    renderer.sharedMaterials = materials;
            }

            // Runs once per distinct replacement, after every renderer has been updated.
            foreach (var idMaterial in origToReplacement)
                ClassifyTransparency(idMaterial.Value);

            // Compute all of the texture conversions
            foreach (var idTexture in texturesToConvert)
            {
                TexturePackOp tp = idTexture.Key;
                Texture2D src1 = idTexture.Value;
                // Each cached target is filled exactly once, however many materials reference it;
                // Nop and any other operation leave the target untouched.
                switch (tp.operation)
                {
                    case TexturePackOp.Operation.NormalAGToRGB:
                        ConvertNormalAGToRGB(tp.operand0, src1);
                        break;
                    case TexturePackOp.Operation.MetallicRGlossAToMetallicRoughnessBG:
                        ConvertMetallicRGlossAToMetallicRoughnessBG(tp.operand0, tp.operand1, src1);
                        break;
                    case TexturePackOp.Operation.SpecularRGBGlossAToSpecularGlossRGB:
                        ConvertSpecularRGBGlossAToSpecularGlossRGB(tp.operand0, tp.operand1, src1);
                        break;
                    default: break;
                }
            }

            // The same GameObject that came in is passed on, now carrying the replaced materials.
            outPins[0].data = go;

            // A null exception marks success.
            Finish(new NodeResult(null));
        }
    }
}
