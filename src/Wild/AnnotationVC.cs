/*
 * Controller for a comment annotation that feeds incoming annotation updates to the
 * AnnotationView, resolves the author's profile once and forwards animation events. Init decides
 * whether the intro animation plays before handing off to the base init. UpdateContent pushes the
 * text, records the author and device ids and queries the author's folder on the first author id.
 * QueryFinished then sets the name and avatar colors and requests a thumbnail, which ApplyImage
 * puts on the view. Bounds come from the view's bounds collider.
 */
using System;
using System.Collections.Generic;
using Port;
using UnityEngine;
using Wild.Assets;
using Wild.Audio;
using Wild.Voice;
using Wild;

namespace Wild
{
	public class AnnotationVC : PaintableVC
	{
		Annotation annotation;

		override public Content3d content
		{
			get { return annotation; }
			protected set { annotation = value as Annotation; }
		}

		override public SpaceObject.Type contentType => SpaceObject.Type.ANNOTATION;

		protected override Wildspace.VisibilityClass visibilityClass => Wildspace.VisibilityClass.Comment;
		protected override string visibilityClassLayerId => "_comments_";
		protected override string visibilityClassLayerName => "comments";

		string userId = "";
		string deviceId = "";
		ContentImageLoader loader;
		bool queried = false;
		string userFullName;
		Vec4[] userColors;
		AnnotationAbilities commentAbilities;
		AnnotationView view;
		/// <summary>
		/// 1 &lt;&lt; 8 is 256, so thumbnails are bounded to 256 by 256.
		/// </summary>
		private static readonly Vector2Int thumbnailsize = (1 << 8) * Vector2Int.one;

		public string annotationText => annotation?.text;
		public string annotationUserName
		{
			get { return userFullName; }
		}

		void Awake()
		{
			view = GetComponent<AnnotationView>();

			loader = gameObject.GetComponent<ContentImageLoader>();
			commentAbilities = gameObject.GetComponent<AnnotationAbilities>();
			userId = "";
			queried = false;
		}

		public override void Init(SpaceVC space, Content3d content, Content3dUpdate update, Content3d link3d, InitParams initParams = null)
		{
			loader.Init(this.person);

			// Content that already existed skips the intro. New content, or a null initParams,
			// uses the "initrot" metadata of the "b" ref, defaulting to a zero Vec4. It falls back
			// to no intro when that ref is missing, and does nothing here when the update is not
			// an AnnotationUpdate.
			if (initParams != null && !initParams.justCreated)
				view.DisableIntroAnimation();
			else //just created
			{
				if (update is AnnotationUpdate propUpdate)
				{
					var refU = propUpdate.FindRef("b");
					if (refU != null)
					{
						var initRot = refU.metadata.GetAttributes("initrot").GetVec4("initrot", new Vec4(0, 0, 0, 0));
						view.SetInitialTextBubbleRotation(initRot);
					}
					else
						view.DisableIntroAnimation();
				}
			}

			base.Init(space, content, update, link3d, initParams);
		}

		protected override void UpdateContent(Port.Content co, Port.ContentUpdate update)
		{
			base.UpdateContent(co, update);

			if (update is Port.AnnotationUpdate propUpdate)
			{
				if (propUpdate.text.isSet)
					view.SetText(propUpdate.text.value);

				// Only the first author id triggers a lookup, because queried stays true
				// afterward. A later, different userId is neither stored nor queried.
				if (userId != propUpdate.userId.value && propUpdate.userId.isSet && !queried)
				{
					userId = propUpdate.userId.value;
					// Drops the first two characters and adds the folder prefix, e.g. "u.abc"
					// becomes "uf.abc".
					var userContentId = "uf." + userId.Remove(0, "u.".Length); //forward compatible way of turning from user contentId into user folder contentId

					this.port.QueryContent(userContentId, finished => QueryFinished(finished));

					queried = true;
				}

				// The latest device id is kept for the creation message sent from
				// OnCommentCreateAnimEvent.
				if (deviceId != propUpdate.deviceId.value && propUpdate.deviceId.isSet)
					deviceId = propUpdate.deviceId.value;
			}
		}

		private void QueryFinished(QueryContentResponse resp)
		{
			// Empty or non-folder responses leave the name, colors and avatar unset.
			if (resp.content != null)
			{
				if (resp.content is UserFolder folder)
				{
					userFullName = folder.firstName + " " + folder.lastName;
					view.SetUserName(userFullName);

					userColors = folder.colors;
					view.SetUserAvatarColors(userColors);

					LoadImage(resp.content);
				}
			}
		}

		protected string LoadImage(Port.Content id)
		{
			var opts = new TextureParams
			{
				bounds = AnnotationVC.thumbnailsize,
				mipmap = true,
				filter = FilterMode.Bilinear,
			};

			// ApplyImage is passed as the callback that receives the loaded texture status.
			return loader.LoadImage(this.ApplyImage, id, opts, "thumbnail");
		}

		protected virtual void ApplyImage(Wild.Assets.TextureStatus status)
		{
			// A failed load leaves the current avatar untouched, while a successful status with a
			// null texture makes the view show its default texture.
			if (!status.ok)
				return;

			view.SetUserAvatarTexture(status.texture);
		}

		/// <summary>
		/// Creation animation event that announces the creation with the stored device id, then
		/// slides the bubble off the tool, which ends by rotating it upright.
		/// </summary>
		public void OnCommentCreateAnimEvent()
		{
			port.msg.Send("ws_CommentCreated", deviceId);
			view.DetachTextBubbleFromTool();
		}

		public void OnCommentIntroEndedAnimEvent()
		{
			view.RotateUpright();
		}

		public void OnLockRotationAnimEvent()
		{
			commentAbilities.lockRotation = true;
		}

		public override Bounds GetBounds()
		{
			return view.worldBounds;
		}

		protected override Bounds ComputeLocalBounds()
		{
			return view.localBounds;
		}
		
		public override void OnError(VCError error)
		{
			base.OnError(error);
		}

	}
}
