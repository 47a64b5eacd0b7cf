/*
 * Describes how a texture should be loaded and turns that description into a short, stable string
 * that FileRegistry appends to a wref, so each distinct parameter set becomes its own cache entry.
 */
using System.Text;
using Port.Parse;
using UnityEngine;

namespace Wild.Assets
{
    public struct TextureParams
    {
        const string separator = ";";
        const string linearKey = "lin";
        const string lodKey = "lod";
        const string mipmapKey = "mip";
        const string filterPoint = "fpt";
        const string filterBilinear = "fbl";
        const string filterTrilinear = "ftl";
        const string boundsKey = "bnd";
        const string readableKey = "rd";

        public bool linear { get; set; }
        public bool mipmap { get; set; }
        public bool lod { get; set; }
        public TextureWrapMode wrapU { get; set; }
        public TextureWrapMode wrapV { get; set; }
        public FilterMode filter { get; set; }
        public Vector2Int bounds { get; set; }
        public bool readable { get; set; }

        /// <summary>
        /// Appends keys in a fixed order and only for values that differ from the defaults: linear,
        /// lod, mipmap, a non-Repeat wrap mode as its enum name plus U or V, bounds such as
        /// "256X128Y" when both are positive, and readable. The filter comes last; a mode other
        /// than Point, Bilinear or Trilinear adds nothing, because AddKey skips empty strings.
        /// </summary>
        public string ToKey()
        {
            StringBuilder sb = StringBuilderCache.Acquire(32);
            if (linear)
            {
                AddKey(linearKey, sb);
            }

            if (lod)
            {
                AddKey(lodKey, sb);
            }

            if (mipmap)
            {
                AddKey(mipmapKey, sb);
            }

            if (wrapU != TextureWrapMode.Repeat)
            {
                AddKey(wrapU + "U", sb);
            }

            if (wrapV != TextureWrapMode.Repeat)
            {
                AddKey(wrapV + "V", sb);
            }

            if (bounds.x > 0 && bounds.y > 0)
            {
                AddKey(bounds.x + "X" + bounds.y + "Y", sb);
            }

            if (readable)
            {
                AddKey(readableKey, sb);
            }

            AddKey(FilterKey(filter), sb);
            return StringBuilderCache.GetStringAndRelease(sb);
        }

        /// <summary>
        /// The ";" separator goes only between keys, never before the first.
        /// </summary>
        static void AddKey(string key, StringBuilder sb)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            if (sb.Length > 0)
            {
                sb.Append(separator);
            }

            sb.Append(key);
        }

        static string FilterKey(FilterMode filter)
        {
            switch (filter)
            {
                case FilterMode.Point: return filterPoint;
                case FilterMode.Bilinear: return filterBilinear;
                case FilterMode.Trilinear: return filterTrilinear;
            }

            return string.Empty;
        }
    }
}
