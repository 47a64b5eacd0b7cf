/*
 * Uploads a raw file and pushes an UploadRawFileOut. Perform first asks checkfiles whether the
 * server already holds a file with the given fingerprint and returns that match without uploading;
 * otherwise GetUploader picks UploadMulti or UploadSingle by size and runs it. Any exception or
 * null result becomes an UploadFailed output. After pushing the output, RunRequest deletes the
 * local file when _args.cleanup is set.
 */
using System;
using System.IO;



namespace Port.Rest {
internal class UploadRawFileIn : RequestInput {
	internal const long ServerByteLimit = 524288000L;
	private readonly UploadRawFileInput _args;

	/// <summary>
	/// Unlike the other constructor, this one does not set channels.
	/// </summary>
	public UploadRawFileIn (RequestInput ri, UploadRawFileInput a) : base(ri) {
		_args = a;
	}

	public UploadRawFileIn (Api api, ICancelable canceleable, UploadRawFileInput a) : base(api, new Worker.Input.ConstructArgs(canceleable)) {
		channels = Work.Thread.Upload;
		_args = a;
	}

	#region Worker.Input

	protected override Worker.Running RunRequest (Worker.Input.RunArgs args, Request request) {
		var res = Perform(args, request);
		if (res == null) {
			Error fin = new Error(Error.Status.UploadFailed);
			res = UploadRawFileOutput.From(_args.filepath, fin);
		}
		args.output.PushSafe(new UploadRawFileOut(this, res));
		Cleanup();
		return Worker.Running.Finished;
	}

	public UploadRawFileOutput Perform (Worker.Input.RunArgs args, Request request) {
		UploadRawFileOutput f = HandleFingerprint(args, request);
		if (f != null) { return f; }
		UploadRawFileOutput output = null;
		Exception failure = null;

		try {
			var uploader = GetUploader(request);
			output = uploader.Upload(args, request);
		} catch (Exception ex) {
			failure = ex;
		}
		// Clears whatever headers the uploader left, even after an exception.
		request.RemoveHeaders();

		if (output == null) {
			Error error = (failure != null) ? new Error(failure) : new Error(Error.Status.UploadFailed);
			output = UploadRawFileOutput.From(_args.filepath, error);
		}
		return output;
	}

	UploadRawFileOutput HandleFingerprint (Worker.Input.RunArgs args, Request request) {
		if (string.IsNullOrEmpty(_args.fingerprint)) { return null; }
		try {
			string hash = _args.fingerprint;
			if (string.IsNullOrEmpty(hash)) { throw new Exception("Can't create fingerprint"); }
			string data = "{\"hashes\": [\"" + hash + "\"]}";
			var remotes = RemoteFileInfoIo.ListFromString(request.HttpDoAsString("checkfiles", Method.POST, data));
			// Only a single valid match skips the upload; no match, several matches or a failed
			// check fall through to a normal upload.
			if (remotes != null && remotes.Count == 1) {
				RemoteFileInfo remote = remotes[0];
				if (remote.IsValid()) { return UploadRawFileOutput.From(_args.filepath, remote, Error.ok); }
			}
		} catch (Exception ex) {
			Api.Logger.LogError("HandleFingerprint ex=" + ex.Message);
		}
		return null;
	}

	UploadFileI GetUploader(Request request) {
		long size = _args.fileSize;
		long max = request.maxFileSize;
		// The thrown FileTooLargeException is caught in Perform and becomes the result's error.
		if (max > 0 && size > max) { throw new FileTooLargeException(_args.filepath, max); }
		// With multiMin 1000, a 4000-byte file uses parts and a 3999-byte file a single upload;
		// TGA files always go single.
		if (request.multiMin > 0 && size >= (request.multiMin * 4L) && !IsTga(_args.ext)) {
			return new UploadMulti(_args);
		}
		return new UploadSingle(_args);
	}

	void Cleanup() {
		try {
			// Errors while deleting the file are ignored.
			if (_args.cleanup) { File.Delete(_args.filepath); }
		} catch (Exception) { }
	}

	static bool IsTga (string ext) {
		if (string.IsNullOrEmpty(ext)) { return false; }
		ext = ext.ToLower();
		return ((ext == "tga") || (ext == ".tga"));
	}

	protected override Worker.Running HandleException (Exception ex, Worker.Input.RunArgs args) {
		return Worker.Running.Finished;
	}
	#endregion
}

} // Port.Rest
