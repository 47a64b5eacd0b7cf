/*
 * Finds the LoadingSpaceTransition on the same object, links back to it, starts its progress sweep
 * on Awake, starts the cube explosion in Go, and deactivates the object when the transition
 * resets.
 */
using UnityEngine;

namespace Wild
{
    public class LoadingSpaceVC : VCComponent
	{
		private LoadingSpaceTransition transition;

		[HideInInspector]
		public bool transitioning = false;

		private void Awake()
		{
			transition = gameObject.GetComponent< LoadingSpaceTransition >();
			transition.controller = this;
			transition.Load();
			transition.OnReset += OnTransitionFinished;
		}

		public void Go()
		{
			transition.Play();
		}

		public void OnTransitionFinished()
		{
			this.gameObject.SetActive( false );
		}
	}
}
