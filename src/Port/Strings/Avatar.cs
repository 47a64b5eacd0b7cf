/*
 * One- and two-letter keys for avatar attributes. Several color and texture keys add c or t to a
 * base key, so Clothing "c" yields ClothingColor "cc" and ClothingTexture "ct".
 */
using System;

namespace Port.Strings
{
    public static class Avatar
    {
        /// <summary>
        /// All 23 keys here are distinct, and any new key must avoid every existing value.
        /// </summary>
        public const string Version = "v";
        public const string Body = "b";
        public const string Breasts = "t";
        public const string Brow = "r";
        public const string Clothing ="c";
        public const string ClothingColor = "cc";
        public const string ClothingTexture = "ct";
        public const string Eyes = "e";
        public const string FacialHair = "fh";
        public const string Glasses = "g";
        public const string GlassesColor = "gc";
        /// <summary>
        /// Hair is "sh" while HairColor is "hc", so a color key cannot be derived by adding c to
        /// every base key.
        /// </summary>
        public const string Hair = "sh";
        public const string HairColor = "hc";
        public const string Head = "h";
        public const string Height = "i";
        public const string Hip = "p";
        public const string Jaw = "j";
        public const string Mouth = "u";
        public const string MouthColor = "uc";
        public const string Muscles = "m";
        public const string Shoulder = "d";
        public const string Slenderness = "s";
        public const string SkinColor = "sc";
    }
}
