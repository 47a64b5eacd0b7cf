/*
 * Plays a video from a URL on a hidden GameObject with a VideoPlayer, decoding frames only into a
 * texture that GameObjectStatus.InjectVideo can place on materials. With notifyOnPrepare, playback
 * waits for preparation, then the status is set to Ok, or it is set to an error if the player
 * reports one. Listeners are called when they subscribe and again from every Notify. Release
 * destroys the player object.
 */
using System;
using UnityEngine;
using UnityEngine.Video;

namespace Wild.Assets
{
	public class VideoStatus : Status
	{
		public struct ListenerHandle
		{
			public ListenerHandle(string wref, Callback callback)
			{
				this.wref = wref;
				this.callback = callback;
			}

			public static implicit operator bool(ListenerHandle h)
			{
				return !string.IsNullOrEmpty(h.wref);
			}

			public void Invalidate()
			{
				this = InvalidListener;
			}

			public readonly string wref;
			public readonly Callback callback;
		};
		public static readonly ListenerHandle InvalidListener = new ListenerHandle();
		public delegate void Callback(VideoStatus s);

		Callback callbacks;

		private GameObject videoPlayerObject;
		private VideoPlayer videoPlayer;
		public Texture texture { get { return videoPlayer.texture; } }

		public VideoStatus(string wref, bool local, Port.Progress progress)
		: base(wref, local, progress)
		{
		}

		public void PrepareAndPlay(string filename, bool notifyOnPrepare = true, bool loop = true)
		{
			// The player is created once and then reused; the settings below are reapplied on
			// every call.
			if (!videoPlayer)
			{
				videoPlayerObject = new GameObject(this.wref);
				videoPlayer = videoPlayerObject.AddComponent<VideoPlayer>();
			}
			videoPlayer.isLooping = loop;
			// APIOnly sends frames only to the player's texture property, which the texture getter
			// reads.
			videoPlayer.renderMode = VideoRenderMode.APIOnly;
			videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
			videoPlayer.source = VideoSource.Url;
			videoPlayer.url = filename;
			if (notifyOnPrepare)
			{
				// Each handler is declared null first so the lambda can refer to itself and
				// unsubscribe, which makes each handler fire at most once.
				VideoPlayer.ErrorEventHandler errorHandler = null;
				errorHandler = (VideoPlayer v, string s) =>
				{
					v.errorReceived -= errorHandler;
					SetError(new WildException(s));
				};

				this.videoPlayer.errorReceived += errorHandler;

				VideoPlayer.EventHandler prepareHandler = null;
				prepareHandler = (VideoPlayer v) =>
				{
					v.prepareCompleted -= prepareHandler;
					v.Play();
					SetOk();
				};
				this.videoPlayer.prepareCompleted += prepareHandler;
				this.videoPlayer.Prepare();
			}
			else
			{
				// Without notifyOnPrepare the status state is not changed here.
				this.videoPlayer.Play();
			}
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

		public override void Release()
		{
			if (videoPlayerObject)
			{
				// The reference is cleared before the object is destroyed; after Release the
				// texture getter has no player to read.
				videoPlayer = null;
				UnityEngine.Object.Destroy(videoPlayerObject);
			}
		}

		protected override void Notify()
		{
			if (callbacks != null)
			{
				callbacks(this);
			}
		}
	}
}
