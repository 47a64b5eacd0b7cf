/*
 * Passes a raw upload's result to the uploads tracker, using the output's own error, or
 * Error.failed when there is no output.
 */
namespace Port.Rest {
internal class UploadRawFileOut : Worker.Output {
	private readonly UploadRawFileIn _req;
	private readonly UploadRawFileOutput _res;
	private readonly Error _error;

	public UploadRawFileOut (UploadRawFileIn req, UploadRawFileOutput res) {
		_req = req;
		_res = res;
		_error = (res != null) ? res.error : Error.failed;
	}
	
	public override void Run (Api api) {
		api._filesLogic.uploads.Finished(_req, _res, _error);
	}
}

}
