/*
 * Posts a whole file, from _args.stream when set or from _args.filepath otherwise, to the
 * uploadfile endpoint and parses the response into RemoteFileInfo. Upload retries up to ten times
 * 100 ms apart, but only when an attempt returns null for HttpStatusCode.Unused, and closes any
 * stream when done.
 */
using System;
using System.IO;
using System.Text;
using System.Net;

using SimpleJSON;



namespace Port.Rest {

internal class UploadSingle : UploadFileI {
	readonly UploadRawFileInput _args;

	public UploadSingle (UploadRawFileInput args) {
		_args = args;
	}
	
	public UploadRawFileOutput Upload (Worker.Input.RunArgs args, Request request) {
		UploadRawFileOutput res = null;

		try {
			for (int i = 0; i < 10; i++) {
				res = AttemptRunRequest(args, request);
				// Headers are cleared after every attempt so each retry sets them fresh.
				request.RemoveHeaders();
				if (res != null) { break; }
				// The stream is rewound before a retry because the failed attempt may have
				// consumed it.
				if (i < 9) { System.Threading.Thread.Sleep(100); if (_args.stream != null) { _args.stream.Seek(0, SeekOrigin.Begin); } }
			}
		} catch (Exception ex) {
			res = UploadRawFileOutput.From(_args.filepath, default(RemoteFileInfo), new Error(ex));
		} finally {
			if (res == null) {
				Error fin = Error.failed;
				res = UploadRawFileOutput.From(_args.filepath, default(RemoteFileInfo), fin);
			}
			if (_args.stream != null) { _args.stream.Close(); }
		}

		return res;
	}

	UploadRawFileOutput AttemptRunRequest (Worker.Input.RunArgs args, Request request) {
		UploadRawFileOutput res = null;
		Error fin = new Error(Error.Status.UploadFailed);
		RemoteFileInfo info = default(RemoteFileInfo);

		try {
			request.SetHeader("Ws-Content-Type", _args.contenttype);
			request.SetHeader("Ws-Ext", _args.ext);

			if (!string.IsNullOrEmpty(_args.fingerprint)) {
				request.SetHeader("Ws-Hash", _args.fingerprint);
			}
			string endpoint = "uploadfile";
			byte[] results = null;
			if (_args.userLog) { endpoint += "?log=true"; }

			if (_args.stream != null) {
				results = request.UploadStream(endpoint, Method.POST, _args.stream);
			} else {
				results = request.UploadFile(endpoint, Method.POST, _args.filepath);
			}
			// A null response keeps UploadFailed with empty info.
			if (results != null) {
				fin = Error.ok;
				info = RemoteFileInfoIo.FromJson(JSON.Parse(Encoding.UTF8.GetString(results)));
			}
		} catch (Exception ex) {
			HttpStatusCode code = Request.GetStatusCodeFor(ex);
			if (code == HttpStatusCode.RequestEntityTooLarge) { fin = new Error(Error.Status.UploadTooLarge); }
			else { fin = new Error(Error.Status.UploadFailed, ex.Message); }

			if (code == HttpStatusCode.Unused) { // IOException may have occurred during request, try again
				return null;
			}
		}
		if (res == null) { res = UploadRawFileOutput.From(_args.filepath, info, fin); }

		return res;
	}
}

} // Port.Rest
