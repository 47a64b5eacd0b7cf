/*
 * Delivers an enter-space result on the consumer side. A canceled request is dropped. A successful
 * one first turns its parent updates into Content objects, and then the result and error go to the
 * space logic.
 */
using Port.Worker;

namespace Port.Rest {
	internal class CreateIntegrationContentOut : Output {
		private readonly ICancelable canceleable;
		private readonly string spaceid;
		private readonly EnterSpaceResponse resp;
		private readonly Error error;
		
		public CreateIntegrationContentOut(ICancelable canceleable, string spaceid, EnterSpaceResponse resp, Error err) {
			this.canceleable = canceleable;
			this.spaceid = spaceid;
			this.resp = resp;
			error = err;
		}
		
		public override void Run(Api api) {
			if (canceleable != null && canceleable.IsCanceled()) {
				return;
			}
			if (error.IsOk) {
				resp.CreateParents(api);
			}
			api._spaceLogic.EnterSpaceResponse(spaceid, resp, error);
		}
	}
}
