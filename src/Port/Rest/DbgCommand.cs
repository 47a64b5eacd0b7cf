/*
 * Posts a single debug command, passed through request.UE into the URL path, with an empty body on
 * the edit channel. The response is ignored, and a failure ends the request without any output.
 */
using System;
using Port.Worker;
using static Port.Worker.Input;

namespace Port.Rest {
	internal class DbgCommand : RequestInput { 
		private readonly string cmd;

		public DbgCommand(Api api, ICancelable canceleable, string cmd) : base(api, new ConstructArgs(canceleable), true) {
			channels = Work.Thread.Edit;
			this.cmd = cmd;
		}

		protected override Running RunRequest(RunArgs args, Request request) {
			request.HttpDoAsString("dbgcommand/"+ request.UE(cmd), Method.POST, "");
			return Running.Finished;
		}

		protected override Running HandleException(Exception ex, RunArgs args) {
			return Running.Finished;
		}
	}
}
