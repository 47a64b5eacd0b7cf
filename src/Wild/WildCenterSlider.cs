/*
 * Slider that reports its value every frame while it is dragged and, once released, eases back to
 * 0.5 over half a second.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DigitalRuby.Tween;
using System;

namespace Wild
{
	public class CenterSlider : Slider, IPointerUpHandler
	{
		public event EventHandler<float> onValueManuallyChanged;

		FloatTween rewind;
		bool dragging;

		public override void OnPointerDown( PointerEventData eventData )
		{
			base.OnPointerDown( eventData );
			ResetRewind();
			dragging = true;
		}

		public override void OnPointerUp( PointerEventData eventData )
		{
			base.OnPointerUp( eventData );
			ResetRewind();
			rewind = TweenFactory.Tween( "slider", value, 0.5f, 0.5f, TweenScaleFunctions.CubicEaseOut, ( t ) => { value = t.CurrentValue; } );
			dragging = false;
		}

		/// <summary>
		/// Stops any running rewind without changing the value, so a new press holds the slider
		/// where it is.
		/// </summary>
		void ResetRewind()
		{
			if ( rewind == null )
			{
				return;
			}
			rewind.Stop( TweenStopBehavior.DoNotModify );
			rewind = null;
		}

		protected override void Update()
		{
			// Fires every frame of a drag, even when the value has not changed.
			if ( dragging )
			{
				onValueManuallyChanged?.Invoke( this, value );
			}
		}
	}
}
