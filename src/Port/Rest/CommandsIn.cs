/*
 * Sends a list of prebuilt command strings to the commands endpoint as POST requests in JSON-array
 * batches on the edit channel, then queues a CommandsOut that reports the outcome to the caller's
 * finished callback. RunRequest adds the team, cache and import-tag parameters once. It then keeps
 * asking BuildRequestBody for the next batch, which advances a shared row index until the list is
 * exhausted. Any exception goes to HandleException, which reports a failed Error carrying the
 * exception message instead of ok.
 */
using System.Collections.Generic;
using Port.Worker;
using static Port.Worker.Input;
using Port.Work;
using System;
using System.Text;

namespace Port.Rest {
	internal class CommandsIn : RequestInput {

		private readonly string _token;
		private List<string> _commands;
		private readonly string _teamid;
		private readonly string _importTag;
		private readonly bool _disableCaches;
		private readonly CommandsFinished _finished;
		/// <summary>
		/// Reused for every batch; BuildRequestBody clears it before building each one.
		/// </summary>
		private readonly StringBuilder _builder = new StringBuilder();

		internal CommandsIn(Api api, ICancelable canceleable, string token, List<string> commands, string importTag, bool disableCaches, CommandsFinished finished) : base(api, new ConstructArgs(canceleable), true) {
			channels = Thread.Edit;
			_token = token;
			_commands = commands;
			_teamid = api.teamid;
			_importTag = importTag;
			_disableCaches = disableCaches;
			_finished = finished;
		}

		protected override Running RunRequest(RunArgs args, Request request) {
			var q = new Query();
			var i = 0;
			if (!string.IsNullOrEmpty(_teamid)) {
				q.Add("teamid", _teamid);
				request.SetHeader("Ws-License", _teamid);
			}
			if (_disableCaches) {
				q.Add("dc", "true");
			}
			if (!string.IsNullOrEmpty(_importTag)) {
				q.Add("wimporttag", _importTag);
			}
			request.SetHeader("Ws-Device-App", "vr");
			string body;
			// An empty string marks the end of the list, so an empty command list sends no request
			// but still reports ok.
			while((body = BuildRequestBody(_commands, ref i)) != "") {
				request.HttpDoAsString("commands" + q.Build(), Method.POST, body);
			}
			request.RemoveHeaders();
			args.output.PushSafe(new CommandsOut(_token, Error.ok, _finished));
			return Running.Finished;
		}

		protected override Running HandleException(Exception ex, RunArgs args) {
			var error = new Error(Error.Status.Failed, ex.Message);
			args.output.PushSafe(new CommandsOut(_token, error, _finished));
			return Running.Finished;
		}

		/// <summary>
		/// Returns the next batch as a JSON array literal made from the raw command strings, or an
		/// empty string once row has passed the end. row moves past every command consumed, so each
		/// call continues where the last one stopped.
		/// </summary>
		private string BuildRequestBody(List<string> commands, ref int row) {
			if(row >= commands.Count) {
				return "";
			}

			var maxAtATime = 50;
			var i = 0;
			var first = true;
			_builder.Length = 0;
			_builder.Append("[");
			while(row<commands.Count) {
				if(!first) {
					_builder.Append(",");
				}
				_builder.Append(commands[row]);
				first = false;
				row++;
				// The counter is compared before it is incremented, so a batch closes after its
				// 51st command: 120 commands go out as batches of 51, 51 and 18.
				if(i++ >= maxAtATime) {
					break;
				}
			}
			_builder.Append("]");
			return _builder.ToString();
		}
	}
}
