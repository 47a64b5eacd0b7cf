/*
 * Applies a finished upload's result on the Api: any returned content update is applied first,
 * then the uploads tracker gets the request, output and error.
 */
namespace Port.Rest {
internal class UploadFileOut : Worker.Output {
	private readonly UploadFileIn _req;
	private readonly UploadFileOutput _res;
	private readonly Error _error;

	public UploadFileOut (UploadFileIn req, UploadFileOutput res, Error error) {
		_req = req;
		_res = res;
		_error = error;
	}
	
	public override void Run (Api api) {
		if (_res.update != null) {
			api._contentLogic.OnContentUpdated(_res.update, ContentReceiveRules.None, null);
		}
		api._filesLogic.uploads.Finished(_req, _res, _error);
	}
}

}
