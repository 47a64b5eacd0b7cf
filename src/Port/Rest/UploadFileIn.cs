/*
 * Uploads one file, read from disk or taken from an in-memory byte array, to the uploadfile
 * endpoint of a content item, and pushes an UploadFileOut with the parsed content update or an
 * error. RunRequest makes up to ten attempts 100 ms apart. AttemptRunRequest returns null only
 * when the failure carries HttpStatusCode.Unused and the payload is below
 * UploadRawFileIn.ServerByteLimit; any other outcome, success or error, ends the loop. Each
 * attempt sets the filename, extension and metadata headers on the shared Request before posting.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;



namespace Port.Rest {

internal class UploadFileIn : RequestInput {
	private UploadFileInput _args;
	/// <summary>
	/// When non-null these bytes are sent instead of reading _args.filepath.
	/// </summary>
	private byte[] _data;

	public UploadFileIn (Api api, ICancelable canceleable, UploadFileInput a, byte[] data) : base(api, new Worker.Input.ConstructArgs(canceleable)) {
		channels = Work.Thread.Edit;
		_args = a;
		_data = data;
	}

	#region Worker.Input

	protected override Worker.Running RunRequest (Worker.Input.RunArgs args, Request request) {
		UploadFileOut res = null;

		for (int i = 0; i < 10; i++) {
			res = AttemptRunRequest(args, request);
			if (res != null) { break; }
			// Sleeps between attempts but not after the last, so ten failures cost nine 100 ms
			// waits.
			if (i < 9) { Thread.Sleep(100); }
		}

		if (res == null) {
			// Reached only after ten retryable failures in a row.
			Error fin = Error.failed;
			res = new UploadFileOut(this, UploadFileOutput.From(null, fin), fin);
		}

		args.output.PushSafe(res);
		return Worker.Running.Finished;
	}

	UploadFileOut AttemptRunRequest (Worker.Input.RunArgs args, Request request) {
		UploadFileOutput res = null;
		ContentUpdate up = null;
		Error fin = new Error(Error.Status.UploadFailed);

		try {
			string name = _args.name;
			// Example: name "a/b" with filepath "img.png" gains ".png" and then becomes "a_b.png";
			// an empty name takes "img.png" from the path as is.
			if (String.IsNullOrEmpty(name)) { name = Path.GetFileName(_args.filepath); }
			else { name = AddExtension(name, _args.filepath); }
			name = FormatAsFilename(name);
			// The name checks run before anything is sent, so a bad name fails the attempt without
			// a request.
			if (!HasExtension(name)) { throw new Exception("UploadFileIn: Name \"" + name + "\" requires a type extension"); }
			request.SetHeader("Ws-Filename", name);

			string ext = Path.GetExtension(_args.filepath);
			if (String.IsNullOrEmpty(ext)) { throw new Exception("UploadFileIn: Filepath \"" + _args.filepath + "\" requires a type extension"); }
			request.SetHeader("Ws-Ext", ext);

			string metadata = FlattenMetadata(_args.metadata);
			if (!String.IsNullOrEmpty(metadata)) { request.SetHeader("Ws-Metadata", metadata); }

			// The path segment is contentid and key joined by an underscore, URL-encoded by
			// request.UE.
			string id = _args.contentid + "_" + _args.key;
			Query q = new Query();

			// Pipeline, width and height are sent only together, and only when a pipeline is
			// named.
			if (!String.IsNullOrEmpty(_args.pipeline)) {
				q.Add("pipeline", _args.pipeline);
				q.Add("width", _args.width.ToString());
				q.Add("height", _args.height.ToString());
			}
			string endpoint = "uploadfile/" + request.UE(id) + q.Build();

			byte[] results = null;
			if (_data == null) { // Upload from file
				results = request.UploadFile(endpoint, Method.POST, _args.filepath);
				fin = Error.ok;
			} else { // Upload from bytes in memory
				results = request.UploadData(endpoint, Method.POST, _data);
				fin = Error.ok;
			}
			if (results != null) {
				up = ContentIo.ReadNew(SimpleJSON.JSON.Parse(Encoding.UTF8.GetString(results)));
				if (up != null) { up.RefsFromUpdates(); }
			}
		} catch (Exception ex) {
			HttpStatusCode code = Request.GetStatusCodeFor(ex);
			if (code == HttpStatusCode.RequestEntityTooLarge) { fin = new Error(Error.Status.UploadTooLarge); }
			else { fin = new Error(Error.Status.UploadFailed, ex.Message); }

			Api.Logger.LogError("UploadFile error: " + ex.Message + " size: " + UploadSize() + " status: " + code + " filepath: " + _args.filepath);

			// Payloads at or above ServerByteLimit are not retried and report UploadTooLarge
			// instead.
			if (code == HttpStatusCode.Unused) { // IOException may have occurred during request, try again
				long file_size = UploadSize();
				if (file_size >= UploadRawFileIn.ServerByteLimit) { fin = new Error(Error.Status.UploadTooLarge); }
				else { return null; }
			}
		}
		if (res == null) { res = UploadFileOutput.From(up, fin); }
		return new UploadFileOut(this, res, fin);
	}
	
	/// <summary>
	/// Returns Finished without pushing any output.
	/// </summary>
	protected override Worker.Running HandleException (Exception ex, Worker.Input.RunArgs args) {
		return Worker.Running.Finished;
	}

	#endregion

	#region Utility

	/// <summary>
	/// Returns 0 when the file cannot be read, which keeps such a payload under the limit and
	/// eligible for retry.
	/// </summary>
	long UploadSize () {
		try {
			if (_data != null) {
				return _data.Length;
			} else {
				FileInfo file = new FileInfo(_args.filepath);
				return file.Length;
			}
		} catch (Exception) { }
		return 0;
	}

	/// <summary>
	/// Builds a flat JSON object of string values; after the opening brace, a length over 2 means
	/// an entry is already written, so each later entry gets a leading comma, e.g.
	/// {"a":"1","b":"2"}.
	/// </summary>
	static string FlattenMetadata (Metadata d) {
		if (d == null) { return null; }
		if (d.Count < 1) { return null; }

		string o = "{";
		foreach (var e in d._data) {
			if (o.Length > 2) { o += ","; }
			o += "\"" + e.Key + "\":\"" + e.Value + "\"";
		}
		o += "}";
		return o;
	}

	/// <summary>
	/// Returns the Ws-Wrl response header only for 400 Bad Request failures that are WebExceptions
	/// with headers, otherwise null.
	/// </summary>
	static string GetErrorWrl (Exception ex) {
		HttpStatusCode code = Request.GetStatusCodeFor(ex);
		if (code != HttpStatusCode.BadRequest) { return null; }

		WebException webex = ex as System.Net.WebException;
		if (webex == null || webex.Response == null || webex.Response.Headers == null) { return null; }

		return webex.Response.Headers.Get("Ws-Wrl");
	}

	static string AddExtension (string name, string filename) {
		if (string.IsNullOrEmpty(name)) { return name; }
		if (string.IsNullOrEmpty(filename)) { return name; }

		if (HasExtension(name)) { return name; }
		string ext = Path.GetExtension(filename);
		if (string.IsNullOrEmpty(ext)) { return name; }

		return name + ext;
	}

	static bool HasExtension (string n) {
		string ext = Path.GetExtension(n);
		return !String.IsNullOrEmpty(ext);
	}

	/// <summary>
	/// Replaces path separators and other characters not allowed in Windows file names with
	/// underscores, leaving the dot and extension intact.
	/// </summary>
	static string FormatAsFilename (string s) {
		s = s.Replace("\\", "_");
		s = s.Replace("/", "_");
		s = s.Replace(":", "_");
		s = s.Replace("?", "_");
		s = s.Replace("|", "_");
		s = s.Replace("<", "_");
		s = s.Replace(">", "_");
		s = s.Replace("\"", "_");
		return s;
	}

	#endregion
}

} // Port.Rest
