/*
 * Posts one new content item, built from a ContentUpdate and a source id, to an integration's
 * content endpoint. MakeRequestBody writes the parent, the name, the fixed type "p" and an
 * optional guid. It also writes a single-entry ids array whose entry carries the source id plus
 * any transform or colour values that were set. RunRequest logs failures itself and passes them to
 * HandleHttpException; nothing is pushed to the output queue on success or on failure.
 */
using System;
using Port.Worker;
using static Port.Worker.Input;
using SimpleJSON;

namespace Port.Rest {
	internal class CreateIntegrationContent : RequestInput { 
		private readonly string integrationKey;
		private readonly string srcid;
		private readonly ContentUpdate content;
		private readonly string guid;

		public CreateIntegrationContent(Api api, ICancelable canceleable, string integrationKey, string srcid, ContentUpdate content, string guid) : base(api, new ConstructArgs(canceleable), true) {
			this.integrationKey = integrationKey;
			this.srcid = srcid;
			this.content = content;
			this.guid = guid;
		}

		protected override Running RunRequest(RunArgs args, Request request) {
			try {
				var body = MakeRequestBody();
				request.HttpDoAsString("integrations/"+ integrationKey +"/content", Method.POST, body);
			} catch(Exception ex) {
				var body = Request.GetResponseBodyFor(ex);
				var status = Request.GetStatusCodeFor(ex);
				Api.Logger.Log("Rest.CreateIntegrationContent error="+ ex.Message +" "+ body);
				HandleHttpException(args, ex);
			}
			return Running.Finished;
		}

		/// <summary>
		/// RunRequest already catches its own errors, so this only finishes the request without
		/// reporting anything.
		/// </summary>
		protected override Running HandleException(Exception ex, RunArgs args) {
			return Running.Finished;
		}

		private string MakeRequestBody() {
			var json = new JSONClass();
			json["parent"] = content.parentid.value;
			json["type"] = "p";
			json["name"] = content.name.value;
			if (!string.IsNullOrEmpty(guid)) {
				json["guid"] = guid;
			}

			var idsJson = new JSONArray();
			var idJson = new JSONClass();
			idJson["id"] = srcid;
			
			
			// The two casts are independent, so the transform keys and the colour key are each
			// added whenever the runtime type matches; an unset value leaves its key out.
			var content3dUpdate = content as Content3dUpdate;
			if (content3dUpdate != null) {
				if (content3dUpdate.position.isSet) {
					idJson["p"] = content3dUpdate.position.value.SerializeToJson();
				}
				if (content3dUpdate.scale.isSet) {
					idJson["s"] = content3dUpdate.scale.value.SerializeToJson();
				}
				if (content3dUpdate.rotation.isSet) {
					idJson["r"] = content3dUpdate.rotation.value.SerializeToJson();
				}
			}
			
			var paintedUpdate = content as ContentPaintedUpdate;
			if (paintedUpdate != null) {
				if (paintedUpdate.color.isSet) {
					idJson["c"] = paintedUpdate.color.value.SerializeToJson();
				}
			}

			// In SimpleJSON, assigning to index -1 appends to the array.
			idsJson[-1] = idJson;
			json["ids"] = idsJson;

			return json.ToJSON(0);
		}
	}
}
