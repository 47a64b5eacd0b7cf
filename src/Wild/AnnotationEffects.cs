/*
 * Tints an annotation mesh by writing one linear-space color into every vertex color, with white
 * as the cleared state.
 */
using UnityEngine;
using Port;
using Color = UnityEngine.Color;
using Wild.Voice;
using Port.Msg;
using Wild.Assets;
using ICSharpCode.SharpZipLib.Zip;

namespace Wild
{
	public class AnnotationEffects : SpaceObjectEffects
	{
		Color paintColor = Color.white;
		public override void SetPaintColor(Color color)
		{
			// A negative alpha is the signal to clear the tint.
			if( color.a < 0 ) {
				ClearPaintColor();
				return;
			}
			// paintColor keeps the gamma value, so a repeated call with the same color skips the
			// vertex rewrite.
			if( color != paintColor ) {
				paintColor = color;
				color = color.linear;
				if( filter != null && mesh != null ) {
					var colors = mesh.colors;
					for( var i = 0; i < colors.Length; i++ ) {
						colors[i] = color;
					}
					mesh.colors = colors;
				}
			}
		}

		public override void ClearPaintColor()
		{
			// White has alpha 1, so this does not loop back into the negative-alpha branch.
			SetPaintColor(Color.white);
		}
	}
}
