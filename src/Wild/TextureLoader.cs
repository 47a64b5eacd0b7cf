using System;
using System.Linq;
using UnityEngine;

namespace Wild
{
	/// <summary>
	/// Loads a texture from a wref through the space's file registry, calling OnNewTexture with the new result.
	/// 
	/// Usage : 
	///		- Derive a loader and request a texture with LoadTexture(wref, params)
	///		- OnNewTexture is called with the current texture when subscribing, and again whenever a new texture has loaded
	///		  (loading is async -- expect multiple calls as processing progresses)
	///		- UnloadTexture / Dispose release the textures and apply the default texture
	/// </summary>
	abstract class TextureLoader : System.IDisposable
	{
		protected static Wild.Assets.FileRegistry fileRegistry => Wildspace.fileRegistry;

		bool loadCompleted = false;
		Wild.Assets.TextureStatus.ListenerHandle pendingStatusHandle = Wild.Assets.TextureStatus.InvalidListener;
		Wild.Assets.TextureStatus.ListenerHandle loadedStatusHandle = Wild.Assets.TextureStatus.InvalidListener;

		UnityEngine.Texture2D defaultTex;
		UnityEngine.Texture2D texture;

		Action<Texture2D> onNewTexture;

		public TextureLoader(UnityEngine.Texture2D defaultTex = null)
		{
			this.defaultTex = defaultTex;
			this.texture = defaultTex;
		}

		public UnityEngine.Texture2D Texture => texture;

		/// <summary>
		/// A new subscriber is called at once with the current texture, which is the default
		/// (possibly null) until something loads.
		/// </summary>
		public event Action<Texture2D> OnNewTexture
		{
			add
			{
				onNewTexture += value;
				value(texture);
			}
			remove
			{
				onNewTexture -= value;
			}
		}

		/// <summary>
		/// Drops a request that hasn't delivered yet; the loaded texture stays until its
		/// replacement arrives. Resetting loadCompleted makes the next delivery release the old
		/// loaded handle.
		/// </summary>
		protected void InvalidatePendingListener()
		{
			if (pendingStatusHandle)
			{
				fileRegistry.RemoveTextureListener(pendingStatusHandle);
				pendingStatusHandle.Invalidate();
			}
			loadCompleted = false;
		}

		protected void TextureListener(Wild.Assets.TextureStatus status)
		{
			// Failed statuses keep the current texture.
			if (!status.ok)
				return;

			var newTex = status.texture;

			// Stored before notifying so subscribers reading Texture see the new value. One
			// request may deliver several times; only its first delivery swaps the handles.
			texture = newTex;
			onNewTexture?.Invoke(newTex);

			// Release the old texture (if any)
			if (loadedStatusHandle && (pendingStatusHandle || !loadCompleted))
				fileRegistry.RemoveTextureListener(loadedStatusHandle);

			// Rearrange handles -- the pending handle becomes the loaded handle; the pending handle is invalidated
			if (pendingStatusHandle)
			{
				loadedStatusHandle = pendingStatusHandle;
				pendingStatusHandle.Invalidate();
			}
			else if (!loadCompleted)
			{
				// No pending, but someone called back with new result -- clear old one
				loadedStatusHandle.Invalidate();
			}

			// Mark that at least one new thing has loaded
			loadCompleted = true;
		}

		protected void SetPendingListener(Wild.Assets.TextureStatus.ListenerHandle handle)
		{
			// Through LoadTexture, loadCompleted is always false here, so the new handle waits as
			// pending until its first delivery.
			if (loadCompleted)
				loadedStatusHandle = handle;
			else
				pendingStatusHandle = handle;
		}

		protected void LoadTexture(string wref, Wild.Assets.TextureParams textureParams)
		{
			InvalidatePendingListener();
			SetPendingListener(fileRegistry.AddTextureListener(wref, TextureListener, textureParams));
		}

		protected void UnloadTexture()
		{
			// Release the pending texture (if any)
			if (pendingStatusHandle)
			{
				fileRegistry.RemoveTextureListener(pendingStatusHandle);
				pendingStatusHandle.Invalidate();
			}

			// Release the currently loaded texture (if any)
			if (loadedStatusHandle)
			{
				fileRegistry.RemoveTextureListener(loadedStatusHandle);
				loadedStatusHandle.Invalidate();
			}

			// Apply the default (empty) texture
			var newTex = defaultTex;
			texture = newTex;
			onNewTexture?.Invoke(newTex);
		}

		public virtual void Dispose()
		{
			UnloadTexture();
		}
	}
}
