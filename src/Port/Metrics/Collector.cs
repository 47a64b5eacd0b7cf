/*
 * Sends counters and measurements to an InfluxDB endpoint in five-second batches. Each point is
 * tagged with defaults that track the runtime, the logged-in user and the current team. The
 * constructor picks the endpoint, installs the library's global collector and subscribes to login
 * and space events, which rewrite those default tags. Each public method merges any extra tags
 * before writing.
 */
using InfluxDB.Collector;
//using Port.Data;
using static Port.Msg.Router;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Port.Metrics
{
	internal class Collector
	{
		private readonly Api api;

		private const string influx_database = "api";
		
		private const string production_url = "https://metrics.production.example/_metrics/";
		private const string staging_url = "https://metrics.staging.example/_metrics/";

		private Dictionary<string, string> default_tags = new Dictionary<string, string>();

		public Collector(Api api, ApiArgs args, string server_url)
		{
			this.api = api;

			string url = null;

			// reportTo "production" selects the production endpoint. Any other value, including
			// null, falls back to staging, and a non-empty metricsTo overrides both.
			switch (args.reportTo)
			{
				case "production":
					url = production_url;
					break;

				case "staging":
					url = staging_url;
					break;

				default:
					url = staging_url;
					break;
			}

			if (!string.IsNullOrEmpty(args.metricsTo))
			{
				url = args.metricsTo;
			}

			if (string.IsNullOrEmpty(url))
			{
				return;
			}

			// For example, os "android" with isEditor true gives the tag "android-editor"; without
			// the editor flag the tag is just the os value.
			default_tags.Add("runtime", $"{args.os}{(args.isEditor ? "-editor" : "")}");

			InfluxDB.Collector.Metrics.Collector = new CollectorConfiguration()
				.Batch.AtInterval(TimeSpan.FromSeconds(5))
				.WriteTo.InfluxDB(url, influx_database)
				.CreateCollector();

			// Every error the library logs is forwarded to the api as an error report.
			InfluxDB.Collector.Diagnostics.CollectorLog.RegisterErrorHandler((message, exception) =>
			{
				api.Report(new Report(exception, Report.Level.Error)
				{
					message = "Metrics endpoint failure"
				});
			});

			api.OnLoginStateChanged += OnLoginState;

			api.msg.Add<Content>("_enterspace", OnEnterSpace);

			api.msg.Add<Content>("_leavespace", OnLeaveSpace);
		}

		public void Increment(string name, long count = 1, IReadOnlyDictionary<string, string> extra = null)
		{
			InfluxDB.Collector.Metrics.Increment(name, count, MergeTags(extra));
		}

		public void Measurement(string name, object value, IReadOnlyDictionary<string, string> extra = null)
		{
			InfluxDB.Collector.Metrics.Measure(name, value, MergeTags(extra));
		}

		public void Write(string name, IReadOnlyDictionary<string, object> fields, IReadOnlyDictionary<string, string> extra = null)
		{
			InfluxDB.Collector.Metrics.Write(name, fields, MergeTags(extra));
		}

		public void TimedMeasurement(string name, int elapsed, IReadOnlyDictionary<string, string> extra = null)
		{
			InfluxDB.Collector.Metrics.Write(name, new Dictionary<string, object>() { { "elapsed", elapsed } }, MergeTags(extra));
		}

		private void OnLoginState(LoginState s)
		{
			string uid = s.Connection.userid;
			// A missing user id is stored as an empty tag, so the userid key exists after the
			// first login change.
			if (uid == null) uid = String.Empty;
			default_tags["userid"] =  uid;

			if (s.IsConnected)
			{
				Increment("login");
			}
		}

		private void OnEnterSpace(Content content)
		{
			string teamid = content?.teamid;
			if (string.IsNullOrEmpty(teamid))
			{
				// The placeholder is used when the team id is missing, and it is written again on
				// leaving a space.
				teamid = "t.?";
			}
			default_tags["teamid"] = teamid;
		}

		private void OnLeaveSpace(Content content)
		{
			default_tags["teamid"] = "t.?";
		}

		private IReadOnlyDictionary<string, string> MergeTags(IReadOnlyDictionary<string, string> extra)
		{
			// Before any default tag exists, the extra tags pass through unchanged, even when they
			// are null.
			if (default_tags.Count == 0)
			{
				return extra;
			}

			if (extra != null)
			{
				var state = new Dictionary<string, string>();
				// Default tags come first and GroupBy keeps the first value per key, so defaults
				// win on a clash: defaults {userid: u1} with extra {userid: x, k: v} give {userid:
				// u1, k: v}.
				return default_tags.Concat(extra)
					.GroupBy(i => i.Key)
					.ToDictionary(group => group.Key, group => group.First().Value);
			}

			// With no extra tags, the live default dictionary itself is handed to the library, not
			// a copy.
			return default_tags;
		}
	}
}
