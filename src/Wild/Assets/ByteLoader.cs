/*
 * Loads a file's raw bytes for a ByteStatus. LoadOn queues a ByteWork through the Api, which
 * downloads or locates the file on the download thread and reads it whole. It then posts a
 * ByteWorkOutput, whose Run passes either the bytes or the error to the status. A failed read is
 * reported the same way as a failed download.
 */
using System.IO;
using Port;
using Port.Work;
using Port.Worker;

namespace Wild.Assets
{
public class ByteLoader : IByteLoader
{
	Api api = null;

	// downloads the file (or takes the local one) and reads its bytes off the main thread
	internal class ByteWork : DownloadFile
	{
		ByteStatus status;

		public ByteWork(Api api, ByteStatus status) : base(api, status.wref, null, null, Port.Work.Thread.Download)
		{
			this.status = status;
		}

		/// <summary>
		/// A read failure, such as a file removed after download, is caught and reported as an
		/// error rather than thrown from the worker.
		/// </summary>
		protected override void OnDownloadOk(string filename)
		{
			try
			{
				AddOutput(new ByteWorkOutput(status, File.ReadAllBytes(filename), null));
			}
			catch (System.Exception ex)
			{
				AddOutput(new ByteWorkOutput(status, null, ex));
			}
		}

		protected override void OnDownloadError(System.Exception ex)
		{
			AddOutput(new ByteWorkOutput(status, null, ex));
		}
	}

	internal class ByteWorkOutput : Output
	{
		ByteStatus status;
		byte[] data;
		System.Exception exception;

		public ByteWorkOutput(ByteStatus status, byte[] data, System.Exception exception)
		{
			this.status = status;
			this.data = data;
			this.exception = exception;
		}

		/// <summary>
		/// An error takes priority over data, and only one of SetError or SetData is called.
		/// </summary>
		public override void Run(Api api)
		{
			if(this.exception != null) {
				status.SetError(exception);
				return;
			}

			status.SetData(data);
		}
	}

	public ByteLoader(Api api)
	{
		this.api = api;
	}

	public void LoadOn(ByteStatus s)
	{
		api.RunWork(new ByteWork(api, s));
	}
}

}
