/*
 * Paints a cube mesh with one uniform vertex color and remembers the last requested color, so a
 * repeated request leaves the mesh untouched.
 */
using UnityEngine;

namespace Wild
{
    public class CubitEffects : SpaceObjectEffects
    {
        private Color paintColor = Color.white;

        public override void SetPaintColor(Color color)
        {
            // A negative alpha means clear, which resets the mesh to white.
            if (color.a < 0) // Clear
            {
                ClearPaintColor();
                return;
            }
            if (color == paintColor)
            {
                return;
            }

            paintColor = color;
            // paintColor keeps the color as given for the equality check, while the vertices
            // receive its linear-space value.
            color = color.linear;

            var colors = mesh.colors;

            for (var i = 0; i < colors.Length; i++)
            {
                colors[i] = color;
            }

            mesh.colors = colors;
        }

        public override void ClearPaintColor()
        {
            SetPaintColor(Color.white);
        }
    }
}
