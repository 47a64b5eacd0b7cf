/*
 * Sends application reports to Sentry and routes the SDK's own diagnostics into the app log. The
 * constructor picks a DSN from args.reportTo, initializes the SDK, tags the scope with the editor
 * flag and OS details, and subscribes to login changes so later events carry the username in the
 * user's Email field. If no DSN results, the SDK stays uninitialized and Report and OnLoginState
 * do nothing. Report builds one event per report and adds tags and extras in a temporary scope
 * only when the report has them. Close, reached through the lifecycle the constructor registers
 * with, disposes the SDK and unsubscribes.
 */
using System;
using System.Collections.Generic;

using Sentry;
using Sentry.Protocol;
using Sentry.Extensibility;

using Port.Lifecycle;



namespace Port.Reporting {
internal class SentryWrapper : IReporter, ICloser, IDiagnosticLogger {
	/// <summary>
	/// Handle returned by SentrySdk.Init; null means reporting is off, and Report, OnLoginState and
	/// Close all check it.
	/// </summary>
	IDisposable sentrysdk;
	readonly Api api;

	const string production_url = "https://PRODUCTION_PUBLIC_KEY@sentry.io/PRODUCTION_PROJECT_ID";
	const string staging_url = "https://STAGING_PUBLIC_KEY@sentry.io/STAGING_PROJECT_ID";
	const string local_url = "http://LOCAL_PUBLIC_KEY@10.0.1.5:8080/2";

	public SentryWrapper (Api api, ApiArgs args, string server_url) {
		// Registered before any early return, so Close still runs and unsubscribes when no DSN is
		// configured.
		api.lifecycle.AddCloser(this);
		this.api = api;

		// On init we can set up the tags
		string dsn = null;
		switch (args.reportTo) {
		case "production": dsn = production_url; break;
		case "staging": dsn = staging_url; break;
		// Any other value is used directly as the DSN, so an empty or null reportTo leaves
		// reporting off.
		default: dsn = args.reportTo; break;
		}

		if (string.IsNullOrEmpty(dsn)) { return; }

		sentrysdk = SentrySdk.Init(o => {
			o.AttachStacktrace = true;
			o.Dsn = new Dsn(dsn);
			o.Debug = args.reportDebug; // if true will give extra reporting
			// Sends SDK diagnostics through Log below; IsEnabled accepts every level.
			o.DiagnosticLogger = this; // debug wrapper
			if (!string.IsNullOrEmpty(args.reportEnvironment)) { o.Environment = args.reportEnvironment; }
			if (!string.IsNullOrEmpty(args.reportRelease)) { o.Release = args.reportRelease; }
		});

		SentrySdk.ConfigureScope(s => {
			s.SetTag("editor", args.isEditor ? "yes" : "no");
			var platform = System.Environment.OSVersion;
			Sentry.Protocol.OperatingSystem os = s.Contexts.OperatingSystem;
			os.Version = platform.Version.ToString();
			os.Name = platform.Platform.ToString();
		});
		api.OnLoginStateChanged += OnLoginState;
	}

	public void Report (Report r) {
		if (r == null || sentrysdk == null) { return; }

		var e = new SentryEvent(Exceptions.Unwrap(r.exception));
		e.Level = SentryLevel(r.level);
		if (!string.IsNullOrEmpty(r.message)) { e.Message = Contextualize(r.message); }

		// A scope is pushed only when the report has tags or extras, so those values stay on this
		// one event and do not carry into later captures.
		if (NeedsScope(r)) {
			SentrySdk.WithScope(scope => {
				SetScope(r, scope);
				SentrySdk.CaptureEvent(e);
			});
		} else {
			SentrySdk.CaptureEvent(e);
		}
	}
 
	public void Close () {
		if (sentrysdk != null) {
			sentrysdk.Dispose();
			sentrysdk = null;
		}
		api.OnLoginStateChanged -= OnLoginState;
	}
	#region Internal

	void OnLoginState (LoginState s) {
		if (sentrysdk == null) { return; }

		string email = string.Empty;
		if (s.Connection.user != null) { email = s.Connection.user.username; }
		// Sets the user on the shared scope, so every later event carries it; a state with no user
		// sets an empty Email.
		SentrySdk.ConfigureScope(scope => {
			scope.User = new Sentry.Protocol.User { Email = email };
		});
	}

	string Contextualize (string s) {
		if (api.connection.user == null || string.IsNullOrEmpty(api.connection.user.username)) { return s; }
		// The username is appended only while a login is in progress, e.g. "timeout" becomes
		// "timeout - connecting user1".
		if (api._loginLogic.isLoggingIn) {
			if (string.IsNullOrEmpty(s)) { s = string.Empty; }
			return s + " - connecting " + api.connection.user.username;
		}
		return s;
	}

	static SentryLevel SentryLevel (Report.Level level) {
		switch (level) {
		case Port.Report.Level.Info: return Sentry.Protocol.SentryLevel.Info;
		case Port.Report.Level.Warning: return Sentry.Protocol.SentryLevel.Warning;
		case Port.Report.Level.Error: return Sentry.Protocol.SentryLevel.Error;
		case Port.Report.Level.Fatal: return Sentry.Protocol.SentryLevel.Fatal;
		}
		// Any level not mapped above falls back to Debug.
		return Sentry.Protocol.SentryLevel.Debug;
	}

	static bool NeedsScope (Report r) {
		return (r.hasTags || r.hasExtra);
	}

	static void SetScope (Report r, BaseScope scope) {
		foreach (KeyValuePair<string, string> kv in r.tags) { scope.SetTag(kv.Key, kv.Value); }
		foreach (KeyValuePair<string, object> kv in r.extra) { scope.SetExtra(kv.Key, kv.Value); }
	}
	#endregion

	#region IDiagnosticLogger

	public bool IsEnabled (SentryLevel level) { return true; }

	public void Log (SentryLevel logLevel, string message, Exception exception = null, params object[] args) {
		// message is a format string filled from args, and the exception text, when present,
		// follows on a new line.
		Api.Log("Sentry: " + string.Format(message, args) + ((exception != null) ? $"\n{exception}" : ""));
	}
	#endregion
}
} // Port.Reporting
