/*
 * Converts between Vec4 colors with 0-1 components and "#RRGGBB" hex strings, singly or as arrays.
 * Writing drops the fourth component. Reading sets it to 1, or returns an all-zero color for input
 * that is empty or lacks the leading '#'. Null arrays map to null and empty arrays to empty ones.
 */
using System;
using SimpleJSON;

namespace Port
{
    internal static class Color
    {
        public static string[] ColorsToDb(Vec4[] colors)
        {
            if (colors == null)
            {
                return null;
            }

            if (colors.Length < 1)
            {
                return new string[0];
            }

            var array = new string[colors.Length];
            for (var ii = 0; ii < colors.Length; ii++)
            {
                array[ii] = ColorToDb(colors[ii]);
            }

            return array;
        }

        public static Vec4[] ColorsFromDb(string[] colors)
        {
            if (colors == null)
            {
                return null;
            }

            if (colors.Length < 1)
            {
                return new Vec4[0];
            }

            var result = new Vec4[colors.Length];
            for (var ii = 0; ii < colors.Length; ii++)
            {
                result[ii] = ColorFromDb(colors[ii]);
            }

            return result;
        }

        /// <summary>
        /// Collects each element's string value and converts them as ColorsFromDb does. Returns
        /// null when AsArray yields no array.
        /// </summary>
        public static Vec4[] ColorsFromDbJson(JSONNode n)
        {
            var node = n.AsArray;
            if (node == null)
            {
                return null;
            }

            var list = new System.Collections.Generic.List<string>();
            foreach (var one in node)
            {
                list.Add(one.Value);
            }

            return ColorsFromDb(list.ToArray());
        }

        // the database uses #RGB vs Vec4, where each component is 0-1>
        private static Vec4 EmptyColor = new Vec4(0, 0, 0, 0);

        public static string ColorToDb(Vec4 color)
        {
            return "#" + HexFromFloat(color.X) + HexFromFloat(color.Y) + HexFromFloat(color.Z);
        }

        /// <summary>
        /// Clamps to 0..255 and truncates. For example, 1.2 gives "FF", -0.3 gives "00", and 0.5
        /// gives 127, which is "7F".
        /// </summary>
        private static string HexFromFloat(float v)
        {
            byte b = 0;
            if (v >= 1.0f)
            {
                b = 255;
            }
            else if (v > 0)
            {
                b = (byte) (v * 255);
            }

            return b.ToString("X2");
        }

        public static Vec4 ColorFromDb(string color)
        {
            if (string.IsNullOrEmpty(color))
            {
                return EmptyColor;
            }

            if (color[0] != '#')
            {
                return EmptyColor;
            }

            // Alpha starts at 1 and is never read from the string.
            var v = new Vec4(0, 0, 0, 1);
            var jj = 0;
            for (var ii = 1; ii <= 5; ii += 2)
            {
                // Stops when the next two-character pair would run past the end, so "#FF80" fills
                // red and green and leaves blue at 0.
                if (ii + 1 >= color.Length)
                {
                    break;
                }

                v[jj++] = FloatFromHex(color.Substring(ii, 2));
            }

            return v;
        }

        /// <summary>
        /// Convert.ToByte with base 16 throws a FormatException on a pair that isn't hex, such as
        /// "ZZ".
        /// </summary>
        private static float FloatFromHex(string s)
        {
            return Convert.ToByte(s, 16) / 255f;
        }
    }
}
