/*
 * Downloads a video for a VideoStatus and hands the result back to it. LoadOn queues a VideoWork
 * on the download thread. Success or failure becomes a VideoWorkOutput, whose Run either reports
 * the exception to the status or prepares and plays the downloaded file.
 */
using System;
using Port;
using Port.Work;
using Port.Worker;
using UnityEngine;
using UnityEngine.Networking;
using Wild;
using Wild.Unity;
//using Wild.Unity.Standalone;
using Object = Wild.Mock.Unity.Object;

namespace Wild.Assets
{
public class VideoLoader : IVideoLoader
{
	Api api = null;

	internal class VideoWork : DownloadFile
	{
		VideoStatus status;

		public VideoWork(Api api, VideoStatus status) : base(api, status.wref, null, null, Port.Work.Thread.Download)
		{
			this.status = status;
		}

		protected override void OnDownloadOk(string filename)
		{
			AddOutput(new VideoWorkOutput(status, filename));
		}

		protected override void OnDownloadError(System.Exception ex)
		{
			AddOutput(new VideoWorkOutput(status, ex));
		}
	}

	internal class VideoWorkOutput : Output
	{
		VideoStatus status;
		string filename;
		System.Exception exception;

		public VideoWorkOutput(VideoStatus status, string filename)
		{
			this.status = status;
			this.filename = filename;
		}

		public VideoWorkOutput(VideoStatus status, System.Exception exception)
		{
			this.status = status;
			this.exception = exception;
		}

		public override void Run(Api api)
		{
			// Only the error constructor sets exception and only the success constructor sets
			// filename, so exactly one branch applies.
			if(this.exception != null) {
				status.SetError(exception);
				return;
			}

			status.PrepareAndPlay(filename, true, true);
		}
	}

	public VideoLoader(Api api)
	{
		this.api = api;
	}

	public void LoadOn(VideoStatus s)
	{
		api.RunWork(new VideoWork(api, s));
	}
}

}
