/*
 * TextureStatus holds a loaded Texture2D, its listeners, a key, and a GPU memory estimate that is
 * mirrored into FileRegistry.gpuTextureMemoryEstimate. TextureStatusLod first downloads at smaller
 * lodBounds. Its Increment then raises them once to the final size, and it reports itself as
 * streaming until that pass is done. Listeners are called when they subscribe, and again each time
 * SetData swaps in a new texture.
 */
using System;
using UnityEngine;

namespace Wild.Assets
{
	public class TextureStatus : Status
	{
		public struct ListenerHandle
		{
			/// <summary>
			/// The handle is keyed by wrefParams, and a null or empty value marks it invalid.
			/// </summary>
			public ListenerHandle(string wrefParams, Callback callback)
			{
				this.wrefParams = wrefParams;
				this.callback = callback;
			}

			public static implicit operator bool(ListenerHandle h)
			{
				return !string.IsNullOrEmpty(h.wrefParams);
			}

			public void Invalidate()
			{
				this = InvalidListener;
			}

			public readonly string wrefParams;
			public readonly Callback callback;
		};
		public static readonly ListenerHandle InvalidListener = new ListenerHandle();
		public delegate void Callback(TextureStatus s);

		public Texture2D texture;

		Callback callbacks;

		public readonly string key;
		internal TextureStatus( string key, string wref, bool local)
		: base(wref, local, null)
		{
			this.key = key;
		}

		/// <summary>
		/// Requests the size held in the params' bounds; the LOD subclass substitutes lodBounds.
		/// </summary>
		internal virtual string DownloadQuery(TextureParams p)
		{
			return Port.Work.DownloadFile.BuildQuery(p.bounds.x, p.bounds.y, true);
		}

		internal void SetData(Texture2D tex)
		{
			// A null texture is ignored, so the current texture and state are kept.
			if (tex == null)
			{
				return;
			}
			Texture2D toDestroy = texture;
			this.texture = tex;
			this.state = State.Ok;
			// Listeners are notified before the old texture is destroyed, so they can switch to
			// the new one first.
			Notify();
			if (toDestroy)
			{
				UnityEngine.Object.Destroy(toDestroy);
			}
		}

		/// <summary>
		/// The base status needs no further passes.
		/// </summary>
		internal virtual bool Increment()
		{
			return false;
		}

		public void AddListener(Callback cb)
		{
			if (cb == null)
			{
				return;
			}
			callbacks += cb;
			cb(this);
		}

		public void RemoveListener(Callback cb)
		{
			if (cb == null)
			{
				return;
			}
			callbacks -= cb;
		}

		public int ListenerCount
		{
			get
			{
				return callbacks == null ? 0 : callbacks.GetInvocationList().Length;
			}
		}

		protected override void Notify()
		{
			if (callbacks != null)
			{
				callbacks(this);
			}
		}
		uint gpuMemEstimate;
		public override void Release()
		{
			// Zeroing the estimate removes this texture's share from the global total.
			UnityEngine.Object.Destroy(texture);
			this.texture = null;
			SetMemoryEstimate(0);
		}

		/// <summary>
		/// Swaps this texture's share of the global total. Example: going from 100 to 40 subtracts
		/// 100 and then adds 40, a net drop of 60. Zero adds nothing.
		/// </summary>
		public void SetMemoryEstimate(uint gpuMemEstimate)
		{
			if (this.gpuMemEstimate > 0)
			{
				FileRegistry.gpuTextureMemoryEstimate -= this.gpuMemEstimate;
			}
			if (gpuMemEstimate > 0)
			{
				FileRegistry.gpuTextureMemoryEstimate += gpuMemEstimate;
			}
			this.gpuMemEstimate = gpuMemEstimate;
		}
	}

	internal class TextureStatusLod : TextureStatus
	{
		internal readonly Vector2Int finalBounds;
		internal Vector2Int lodBounds;
		bool streamingLOD = false;

		internal TextureStatusLod(	string key,
									string wref,
									bool local,
									TextureParams p,
									Vector2Int lodBounds)
		: base(key, wref, local)
		{
			this.finalBounds = p.bounds;
			this.lodBounds = lodBounds;
		}

		internal override string DownloadQuery(TextureParams p)
		{
			return Port.Work.DownloadFile.BuildQuery(lodBounds.x, lodBounds.y, true);
		}

		internal override bool Increment()
		{
			bool ret;
			// No second pass when either LOD axis already meets the final size. Example: final
			// 2048x1024 with LOD 256x128 returns true and sets the LOD to 2048x1024, and the next
			// call returns false.
			if (this.lodBounds.x >= this.finalBounds.x
				|| this.lodBounds.y >= this.finalBounds.y)
			{
				ret = streamingLOD = false;
			}
			else
			{
				ret = streamingLOD = true;
				this.lodBounds = this.finalBounds;
			}
			return ret;
		}

		public override bool streaming
		{
			// An Ok texture still counts as streaming while the full-size pass is pending.
			get { return state == Status.State.Streaming || (state == Status.State.Ok && streamingLOD); }
		}
	};
}
