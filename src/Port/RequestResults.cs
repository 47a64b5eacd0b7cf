/*
 * Holds request results and job payloads: an upload result with path, remote file info and error,
 * a job result with an exception, and job payloads that each turn themselves into JSON.
 */
using System;
using SimpleJSON;

namespace Port
{
public class UploadRawFileOutput {
	public string            path       { get; private set; }
	public RemoteFileInfo    fileinfo   { get; private set; }
	public Error             error      { get; private set; }

	internal static UploadRawFileOutput From(string path, RemoteFileInfo fileinfo, Error error) {
		return new UploadRawFileOutput() {
			path = path, fileinfo = fileinfo, error = error };
	}

	/// <summary>
	/// Leaves fileinfo null, for results where no remote file was produced.
	/// </summary>
	internal static UploadRawFileOutput From(string path, Error error) {
		return new UploadRawFileOutput() { path = path, error = error };
	}
};

public class PostJobOutput {
	public Exception         exception;
}

/// <summary>
/// Each payload type supplies its own JSON body through Serialize.
/// </summary>
public abstract class PostJobPayload
{
	abstract internal JSONNode Serialize();
}

public class ExportCommentsPayload : PostJobPayload
{
	public string     assetid      { get; set; }

	internal override JSONNode Serialize()
	{
		return new JSONClass() {
			["asset_id"] = assetid,
		};
	}
}
}
