/*
 * Applies the paint color to sketch meshes as a uniform vertex color in linear space.
 */
using HighlightingSystem;
using UnityEngine;

namespace Wild
{
	public class SketchMeshEffects : SpaceObjectEffects
	{
		Color paintColor = Color.white;

		public override void SetPaintColor(Color color)
		{
			if (color.a < 0) {
				ClearPaintColor();
			}
			else if (color != paintColor) {
				paintColor = color;

				// Only new colors are written, and every vertex gets the same value.
				color = (color).linear;

				if (filter != null && mesh != null) {
					var vertColors = mesh.colors;
					for (int i = 0; i < vertColors.Length; i++) {
						vertColors[i] = color;
					}
					mesh.colors = vertColors;
				}
			}
		}

		public override void ClearPaintColor() {
			SetPaintColor(Color.white);
		}
	}
}
