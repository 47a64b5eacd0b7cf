/*
 * Binds a texture loader to one piece of Port content, either by id through a query or directly
 * through a Content object. Each content update is passed to the derived class's
 * Content_OnUpdated. Changing ContentId or Content unbinds the old content first, and setting
 * either one to null unloads the texture.
 */
using System;
using Port;
using UnityEngine;

namespace Wild
{
	abstract class ContentTextureLoader : AssetTextureLoader
	{
		protected Port.Api port => PortSdk.Instance.port;

		string queriedContentId = null;
		Port.Content content = null;

		/// <summary>
		/// While a query is in flight this returns the queried id, so setting the same id again
		/// does not send a second query.
		/// </summary>
		private string ActiveContentId => content?.id ?? queriedContentId;

		public string ContentId
		{
			get => ActiveContentId;
			set
			{
				if (ActiveContentId != value)
				{
					UnbindFromContent();
					if (value != null)
						BindToContentId(value);
					else
						UnloadTexture();
				}
			}
		}

		public Port.Content Content
		{
			get => content;
			set
			{
				if (content != value)
				{
					UnbindFromContent();

					if (value != null)
						BindToContent(value);
					else
						UnloadTexture();
				}
			}
		}

		public ContentTextureLoader(Wild.Assets.TextureParams textureParams, Texture2D defaultTex = null)
			: base(textureParams, defaultTex)
		{
		}

		void BindToContentId(string contentId)
		{
			if (content != null)
				throw new Exception("Already bound to content");

			queriedContentId = contentId;

			// Request contents to find the ref
			port.QueryContent(
				contentId,
				Port_QueryContentResponse);
		}

		void Port_QueryContentResponse(Port.QueryContentResponse resp)
		{
			if (!resp.error.IsOk)
			{
				Debug.Log(resp.error.exception);
				return;
			}

			// Drops a response for an id that was replaced or cleared while its query was in
			// flight.
			if (resp.contentid != queriedContentId)
				return;

			// Register to be notified of updates
			BindToContent(resp.content);
		}

		void BindToContent(Content content)
		{
			if (this.content != null)
				throw new Exception("Already bound to content");

			queriedContentId = null;
			this.content = content;

			// The handler is subscribed and then called once with the current update, so the
			// texture loads now instead of waiting for the next change.
			if (content != null)
			{
				// Get notified of updates
				content.OnUpdated += Content_OnUpdated;

				// Just call the handler with the current value that we already have
				Content_OnUpdated(content, content.content);
			}
		}

		void UnbindFromContent()
		{
			if (content != null)
			{
				// Stop being notified of updates
				content.OnUpdated -= Content_OnUpdated;
				content = null;
			}

			queriedContentId = null;
		}

		protected abstract void Content_OnUpdated(Content content, ContentUpdate update);

		public override void Dispose()
		{
			UnbindFromContent();
			base.Dispose();
		}
	}
}
