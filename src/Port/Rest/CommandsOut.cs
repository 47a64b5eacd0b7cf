/*
 * Carries the result of a commands upload back to the caller: Run invokes the finished callback
 * with the stored Error, and does nothing when no callback was given.
 */
namespace Port.Rest {
	internal class CommandsOut : Port.Worker.Output {
		private readonly string token;
		private readonly Error error;
		private readonly CommandsFinished finished;

		internal CommandsOut(string token, Error error, CommandsFinished finished) {
			this.token = token;
			this.error = error;
			this.finished = finished;
		}

		override public void Run(Api api) {
			if (finished != null) {
				finished(error);
			}
		}
	}
}
