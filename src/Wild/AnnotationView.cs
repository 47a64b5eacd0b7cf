/*
 * Visual side of a comment annotation that drives the text bubble, author name labels and avatar
 * photo and color renderers, and computes bounds from a serialized box collider. AnnotationVC
 * calls the setters as data arrives and calls the intro and detach helpers from animation events.
 * The detach tween chains into the upright rotation tween. Renderer materials touched through
 * .material are destroyed along with this object.
 */
using DigitalRuby.Tween;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Wild;

namespace Wild
{
	public class AnnotationView : WildspaceComponent, ILayerMember
	{
		public Port.Metadata metadata { get; protected set; }

		AnnotationVC vc;
		GameObject graphics;
		Colliders collision;

		[SerializeField] TextMeshPro textAnnotation1;
		[SerializeField] TextMeshPro textAnnotation2;
		[SerializeField] TextMeshPro nameTextFront;
		[SerializeField] TextMeshPro nameTextBack;
		[SerializeField] GameObject textBubble;
		[SerializeField] GameObject avatarHolder;
		[SerializeField] MeshRenderer[] avatarPhotoRenderers;
		[SerializeField] SpriteRenderer[] avatarColorRenderers;
		[SerializeField] Texture2D defaultNoAvatarTexture;

		[Tooltip("Box collider used for bounds calculation.  Assumed to be local to the root of the annotation.")]
		[SerializeField] private BoxCollider boundsCollider;

		private Animator commentAnimator;
		private string userFullName;
		private Color[] userAvatarColors;
		private AnnotationAbilities commentAbilities;
		/// <summary>
		/// Local distance the bubble moves along its own up axis when it detaches.
		/// </summary>
		private const float textBubbleDetachDistance = 0.025f;

		public Bounds localBounds => new Bounds(boundsCollider.center, boundsCollider.size);
		/// <summary>
		/// Maps the collider-local box through the collider's own matrix into a world-space box.
		/// </summary>
		public Bounds worldBounds => WildMath.WildMathExtensions.TransformBounds(boundsCollider.transform.localToWorldMatrix, localBounds);
		public bool visible
		{
			get { return gameObject.activeSelf; }
			set { gameObject.SetActive(value); }
		}

		void Awake()
		{
			collision = gameObject.GetComponent<Colliders>();
			// Colliders become triggers unless raycast grabbing is configured.
			collision.makeTriggers = !GrabToolController.configRaycastGrab.Value;
			vc = gameObject.GetComponent<AnnotationVC>();
			commentAnimator = gameObject.GetComponent<Animator>();
			commentAbilities = gameObject.GetComponent<AnnotationAbilities>();
		}

		internal void DisableIntroAnimation()
		{
			// Stops the animator and zeroes only the bubble's X rotation, e.g. euler (30, 90, 0)
			// becomes (0, 90, 0).
			commentAnimator.enabled = false;
			textBubble.transform.localRotation = Quaternion.Euler(0, textBubble.transform.localRotation.eulerAngles.y, textBubble.transform.localRotation.eulerAngles.z);
		}

		internal void SetInitialTextBubbleRotation(Port.Vec4 initRot)
		{
			textBubble.transform.localRotation = PortSdk.PortVec(initRot);
		}

		internal void SetUserAvatarTexture(Texture2D texture)
		{
			// A null texture falls back to the serialized default avatar.
			Texture2D avatar = (texture != null) ? texture : defaultNoAvatarTexture;

			foreach (var avatarPhotoRenderer in avatarPhotoRenderers)
			{
				// Reading .material gives each renderer its own material instance, which is why
				// OnDestroy destroys them.
				avatarPhotoRenderer.material.mainTexture = avatar;
			}
		}

		internal void SetUserAvatarColors(Port.Vec4[] userColors)
		{
			// A null or empty list keeps the previous colors. Otherwise the first color feeds
			// _BottomColor and the second feeds _TopColor on every color renderer.
			if (userColors == null || userColors.Length == 0)
				return;

			userAvatarColors = new Color[userColors.Length];
			for (int i = 0; i < userColors.Length; ++i)
			{
				var cv = userColors[i];
				userAvatarColors[i] = new Color(cv.X, cv.Y, cv.Z, cv.W);
			}

			for (int j = 0; j < this.avatarColorRenderers.Length; ++j)
			{
				this.avatarColorRenderers[j].material.SetColor("_BottomColor", userAvatarColors[0]);
				this.avatarColorRenderers[j].material.SetColor("_TopColor", userAvatarColors[1]);
			}
		}

		internal void RotateUpright()
		{
			var from = textBubble.transform.localRotation;
			var to = Quaternion.identity;

			// Quarter-second eased tween from the current local rotation to identity, with a
			// completion callback that does nothing.
			gameObject.Tween("commentRotateUpright", from, to, 0.25f, TweenScaleFunctions.CubicEaseInOut,
				(t) =>
				{
					textBubble.transform.localRotation = t.CurrentValue;
				},
				(t) =>
				{
					return;
				});

		}

		internal void DetachTextBubbleFromTool()
		{
			var from = textBubble.transform.localPosition;
			// The target is the current position moved 0.025 along the bubble's rotated up vector.
			// On completion the tween chains into RotateUpright.
			var to = from + (textBubble.transform.localRotation * Vector3.up) * textBubbleDetachDistance;

			gameObject.Tween("commentDetach", from, to, 0.25f, TweenScaleFunctions.CubicEaseInOut,
				(t) =>
				{
					textBubble.transform.localPosition = t.CurrentValue;
				},
				(t) =>
				{
					RotateUpright();
				});
		}

		public void SetText(string txt)
		{
			if (string.IsNullOrEmpty(txt))
				return;

			// Capitalizes only the first character, e.g. "note here" shows as "Note here". Null or
			// empty text keeps the old text.
			var displayableText = char.ToUpper(txt[0]) + txt.Substring(1); //Force first letter to be upper case

			// Both text meshes always show the same string.
			textAnnotation1.text = displayableText;
			textAnnotation2.text = displayableText;
		}

		public void SetUserName(string name)
		{
			if (string.IsNullOrEmpty(name))
				return;

			//Front and back are mirrored, but having the name backwards on back is weird while grabbing
			this.nameTextFront.text = this.nameTextBack.text = name;
		}

		private void OnDestroy()
		{
			// Destroys the per-renderer material instances created by the setters' .material
			// access.
			for (int i = avatarColorRenderers.Length -1; i >-1; --i )
				Destroy(avatarColorRenderers[i].material);
			for (int i = avatarPhotoRenderers.Length - 1; i > -1; --i)
				Destroy(avatarPhotoRenderers[i].material);
		}
	}
}
