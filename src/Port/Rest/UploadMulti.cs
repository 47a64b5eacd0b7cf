/*
 * Uploads a large file in parts through three steps: upload/begin returns multi and asset ids,
 * each chunk of request.multiMin bytes is posted to upload/part with its index, and upload/end
 * lists the collected part ids in order. A failed begin, or any part that still fails after ten
 * attempts, stops with UploadFailed and skips upload/end. The result's remote info is built from
 * the asset id and content type returned by begin, not from the end response.
 */
using System;
using System.Text;
using System.Collections.Generic;

using SimpleJSON;



namespace Port.Rest {
// A file is split into multiple chunks that are uploaded separately.

internal class UploadMulti : UploadFileI {
	readonly UploadRawFileInput _args;
	readonly long contentLength;

	public UploadMulti (UploadRawFileInput args) {
		_args = args;
		this.contentLength = args.fileSize;
	}

	public UploadRawFileOutput Upload (Worker.Input.RunArgs args, Request request) {
		Multi info = BeginMultiRequest(args, request);
		if (!info.isValid) { // Failed - aborting
			Error a = new Error(Error.Status.UploadFailed);
			return UploadRawFileOutput.From(_args.filepath, a);
		}

		Error error = Error.ok;
		List<PartResponse> parts = new List<PartResponse>();

		using (var file = _args.GetStream()) {
			// Chunk size is request.multiMin; e.g. 4500 bytes with multiMin 1000 gives parts of
			// 1000, 1000, 1000, 1000 and 500 at indices 0 to 4.
			byte[] bfr = new byte[request.multiMin];
			int index = 0;
			int read;
			while ((read = file.Read(bfr, 0, bfr.Length)) > 0) {
				// A full read sends the buffer itself; only a shorter last read is copied into an
				// exact-size array so no bytes left over from the previous chunk are sent.
				byte[] chunk = bfr;
				if (read < bfr.Length) {
					chunk = new byte[read];
					Array.Copy(bfr, chunk, read);
				}
				PartResponse part = UploadPart(args, request, chunk, info, index);
				// Clears the per-part headers so they do not carry into the next part or the end
				// request.
				request.RemoveHeaders();
				if (!part.isValid) { // Failed - aborting
					error = new Error(Error.Status.UploadFailed);
					break;
				}
				parts.Add(part);
				index++;
			}
		}

		if (!error.IsOk) { return UploadRawFileOutput.From(_args.filepath, error); }
		return EndMultiRequest(args, request, info, parts);
	}

	Multi BeginMultiRequest (Worker.Input.RunArgs args, Request request) {
		JSONClass data = new JSONClass();
		if (!String.IsNullOrEmpty(_args.contenttype)) {
			data["content_type"] = _args.contenttype;
		}
		if (!String.IsNullOrEmpty(_args.ext)) {
			data["content_ext"] = _args.ext;
		}
		data["content_len"].AsInt = (int)contentLength;
		if (!string.IsNullOrEmpty(_args.fingerprint)) {
			request.SetHeader("Ws-Hash", _args.fingerprint);
		}
		string endpoint = "upload/begin";
		if (_args.userLog) { endpoint += "?log=true"; }

		// If the response lacks any of the three fields, the returned Multi is invalid and Upload
		// aborts.
		string results = request.HttpDoAsString(endpoint, Method.POST, data.ToJSON(0));
		JSONNode json = JSON.Parse(results);

		return new Multi((string)json["multiid"], (string)json["assetid"], (string)json["content_type"]);
	}

	PartResponse UploadPart (Worker.Input.RunArgs args, Request request, byte[] buffer, Multi multi, int index) {
		// Exceptions and null responses both retry, with 100 ms between attempts; after ten, a
		// default PartResponse is returned, whose isValid is false.
		for (int i = 0; i < 10; i++) {
			try {
				request.SetHeader("Ws-Multi-Id", multi.multiid);
				request.SetHeader("Ws-Asset-Id", multi.assetid);
				request.SetHeader("Ws-Index", index.ToString());
				request.SetHeader("Ws-Content-Length", buffer.Length.ToString());
				byte[] results = request.UploadData("upload/part", buffer);
				if (results != null) {
					return PartResponse.FromJson(JSON.Parse(Encoding.UTF8.GetString(results)));
				}
			} catch (Exception) { }
			if (i < 9) { System.Threading.Thread.Sleep(100); }
		}
		return default(PartResponse);
	}

	UploadRawFileOutput EndMultiRequest (Worker.Input.RunArgs args, Request request, Multi multi, List<PartResponse> parts) {
		Error error = Error.failed;
		try {
			JSONClass jparts = new JSONClass();
			jparts["multiid"] = multi.multiid;
			jparts["assetid"] = multi.assetid;
			JSONArray list = new JSONArray();
			foreach (PartResponse part in parts) {
				// list[-1] appends in SimpleJSON, so part ids keep their upload order.
				list[-1] = part.partid;
			}
			jparts["parts"] = list;

			// The response body is not read; reaching the next line means success.
			string results = request.HttpDoAsString("upload/end", Method.POST, jparts.ToJSON(0));
			RemoteFileInfo remote = new RemoteFileInfo(multi.assetid, multi.contentType, (int)_args.fileSize);
			return UploadRawFileOutput.From(_args.filepath, remote, Error.ok);
		} catch (Exception ex) {
			Api.Logger.Log("EndMultiRequest err " + ex.Message);
			error = new Error(Error.Status.UploadFailed);
		}
		return UploadRawFileOutput.From(_args.filepath, error);
	}

	#region Internal types

	internal struct Multi {
		public string multiid;
		public string assetid;
		public string contentType;
		/// <summary>
		/// Valid only when all three ids from the begin response are non-empty.
		/// </summary>
		public bool isValid { get { return (!string.IsNullOrEmpty(multiid) && !string.IsNullOrEmpty(assetid) && !string.IsNullOrEmpty(contentType)); } }
		public Multi (string multiid, string assetid, string contentType) {
			this.multiid = multiid;
			this.assetid = assetid;
			this.contentType = contentType;
		}
	}

	internal struct PartResponse {
		public string partid;
		public bool isValid { get { return !string.IsNullOrEmpty(partid); } }
		public static PartResponse FromJson (JSONNode n) {
			if (n == null) { return default(PartResponse); }
			PartResponse o = new PartResponse();
			JSONNode node = null;
			if ((node = n["partid"]) != null) { o.partid = (string)node; }
			return o;
		}
	}

	#endregion
}

} // Port.Rest
