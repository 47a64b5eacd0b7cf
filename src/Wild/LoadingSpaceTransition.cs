/*
 * Drives two loading-screen effects: it sweeps the shader floats "_Progress" and "_CutAway" on the
 * materials of dynamicMeshes, and it launches a set of rigidbody cubes outward and can later put
 * them back in place. Awake sets both shader floats to their start values and starts SaveCubes,
 * which records each cube's local pose and freezes it. Load starts a 5-second "_Progress" sweep.
 * Play schedules Reset for 10 seconds later and launches the cubes a few per frame. Only the
 * latest coroutine is held in activeAnimation, and starting a new one stops it and cancels any
 * pending Reset. Reset raises OnReset, moves the object back to the last position given to
 * ResetPos, and clears controller.transitioning.
 */
using UnityEngine;
using System.Collections;
using Jalvofen;
using System.Collections.Generic;

namespace Wild
{
	public class LoadingSpaceTransition : WildspaceComponent
	{
		/// <summary>
		/// Holds a rigidbody together with the local position and rotation it had at construction,
		/// so ResetCubes can restore that pose.
		/// </summary>
		private struct SavedTransform
		{
			public Rigidbody r;
			public Vector3 pos;
			public Quaternion rot;

			public SavedTransform( Rigidbody rigidBody )
			{
				r = rigidBody;
				pos = r.transform.localPosition;
				rot = r.transform.localRotation;
			}
		}

		[HideInInspector]
		public LoadingSpaceVC controller;

		[Header( "Cube Explode Transition" )]
		public Rigidbody[] cubes;
		public float animationLengthInSeconds = 10.0f;
		public float force = 10f;
		
		[Header( "Material Effect Transition" )]
		public MeshRenderer[] dynamicMeshes;
		
		private Vector3 resetPos = Vector3.zero;
		private SavedTransform[] startingTransforms = new SavedTransform[ 0 ];
		private bool animating = false;
		/// <summary>
		/// With 5, the cube loops handle cube 0 and then yield, then handle cubes 1 to 5 and yield,
		/// and so on, so 12 cubes are spread over four frames.
		/// </summary>
		private int cubesPerFrame = 5;

		public delegate void ResetEvent();
		public ResetEvent OnReset;
		
		/// <summary>
		/// ProgressScene lerps "_Progress" from startProgress to targetProgress. RevealScene lerps
		/// "_CutAway" from startCutaway to targetCutaway.
		/// </summary>
		private float startProgress  = -997.0f;
		private float startCutaway   =  4.0f; 
		private float targetProgress = -1001.0f;
		private float targetCutaway  = -1.0f;

		private List<Rigidbody> randomCubes;

		private float startTime;

		private Coroutine activeAnimation;

		private void Awake()
		{
			SetProperty( "_Progress", startProgress );
			SetProperty( "_CutAway", startCutaway );
			// StartCoroutine runs SaveCubes up to its first yield at once, so the poses are
			// recorded and the cubes frozen before Awake returns. The shuffle happens on a later
			// frame.
			activeAnimation = StartCoroutine( SaveCubes() );
		}

		private void OnDestroy()
		{
			StopAnimation();
		}

		/// <summary>
		/// Stops only the coroutine held in activeAnimation, and cancels any Invoke of Reset that
		/// is still pending.
		/// </summary>
		private void StopAnimation()
		{
			if ( activeAnimation != null ) StopCoroutine( activeAnimation );
			CancelInvoke( "Reset" );
		}

		public void Load()
		{
			StopAnimation();
			activeAnimation = StartCoroutine( ProgressScene() );
		}

		public void Play()
		{
			StopAnimation();
			// Reset runs 10 seconds from now unless StopAnimation or ResetPos cancels it first.
			Invoke( "Reset", 10f );
			activeAnimation = StartCoroutine( ExplodeCubes() );
		}

		public void Reset()
		{
			if ( OnReset != null )
				OnReset();
			ResetPos( resetPos );
			controller.transitioning = false;
		}

		/// <summary>
		/// Cancels any pending Reset and stores pos, so a later Reset returns the object to this
		/// same position.
		/// </summary>
		public void ResetPos( Vector3 pos )
		{
			CancelInvoke( "Reset" );
			transform.position = pos;
			resetPos = pos;
		}


		IEnumerator SaveCubes()
		{
			// startingTransforms keeps the order of cubes. randomCubes starts with the same cubes,
			// and only its order is changed.
			startingTransforms = new SavedTransform[ cubes.Length ];
			randomCubes = new List<Rigidbody>( cubes.Length );

			int i = 0;
			foreach ( Rigidbody r in cubes )
			{
				randomCubes.Add( r );
				startingTransforms[i] = new SavedTransform( r );
				r.isKinematic = true;
				++i;
			}

			yield return null;

			// randomCubes is the list ExplodeCubes walks, so its order after this call is the
			// order in which the cubes are launched.
			randomCubes.Shuffle();

			yield return null;
		}
		
		IEnumerator ExplodeCubes()
		{
			// animating stays true after an explosion. A second Play first runs ResetCubes to
			// completion as a nested coroutine, so the cubes restart from their saved poses.
			if ( animating )
				yield return ResetCubes();

			animating = true;

			int i = 0;
			foreach ( Rigidbody r in randomCubes )
			{
				r.isKinematic = false;
				Vector3 randomVector = JalvofenHelper.getRandomVector3() * force;
				// Each cube flies outward along its local position scaled by force, plus 0.3 times
				// the random vector. With force 10, a cube at local (1,0,0) gets (10,0,0) plus
				// that random part. The full random vector becomes its spin.
				r.velocity = r.transform.localPosition * force + randomVector * 0.3f;
				r.angularVelocity = randomVector;
				if ( i % cubesPerFrame == 0)
					yield return null;
				++i;
			}

			yield return null;
		}

		IEnumerator ResetCubes()
		{
			int i = 0;
			foreach( SavedTransform t in startingTransforms )
			{
				// Every cube is frozen before any pose is restored, because the restoring loop
				// spans several frames and no cube should keep moving meanwhile.
				t.r.useGravity = false;
				t.r.velocity = Vector3.zero;
				t.r.angularVelocity = Vector3.zero;
				t.r.isKinematic = true;
			}

			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();

			foreach ( SavedTransform t in startingTransforms )
			{
				t.r.transform.localPosition = t.pos;
				t.r.transform.localRotation = t.rot;
				if ( i % cubesPerFrame == 0 )
					yield return null;
				++i;
			}

			yield return null;

			// Cleared only after every pose is restored, so an ExplodeCubes that is waiting on
			// this coroutine sees a finished reset.
			animating = false;
		}

		IEnumerator ProgressScene()
		{
			startTime = Time.time;
			float delta = 0f;
			float progress = 0f;
			while ( delta < 1f )
			{
				// delta reaches 1 after 5 seconds. At 2.5 s delta is 0.5 and progress lies halfway
				// between the two values. Mathf.Lerp clamps delta at 1, so the last value written
				// is exactly targetProgress.
				delta = ( Time.time - startTime ) / 5f;
				progress = Mathf.Lerp( startProgress, targetProgress, delta );
				SetProperty( "_Progress", progress );
				yield return new WaitForEndOfFrame();
			}

			yield return null;
		}

		void ResetScene()
		{

		}

		/// <summary>
		/// Sweeps "_CutAway" over animationLengthInSeconds in the same way ProgressScene sweeps
		/// "_Progress", then calls Reset.
		/// </summary>
		IEnumerator RevealScene()
		{
			startTime = Time.time;
			float delta = 0f;
			float cutaway = 0f;
			while ( delta < 1f )
			{
				delta = ( Time.time - startTime ) / animationLengthInSeconds;
				cutaway = Mathf.Lerp( startCutaway, targetCutaway, delta );
				SetProperty( "_CutAway", cutaway );
				yield return new WaitForEndOfFrame();
			}
			
			Reset();

			yield return null;
		}

		/// <summary>
		/// Renderer.material gives each renderer its own material instance, so the value is written
		/// to each mesh separately and the shared material is left unchanged.
		/// </summary>
		private void SetProperty( string name, float value )
		{
			foreach ( MeshRenderer m in dynamicMeshes )
			{
				m.material.SetFloat( name, value );
			}
		}
    }
}
