/*
 * Sends log messages out to a list of records, each pairing a logger with a module mask and an
 * optional key. Add, SetLogger, Close and the log calls share one lock, and the add and log paths
 * return early while Close runs. LogM builds one line per record that accepts the module. After
 * adds and removals, a cached target mask is rebuilt so HasTarget can answer without scanning the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Port.Parse;
using Port.Lifecycle;


namespace Port.Log
{
	/// <summary>
	/// You can remove, append and enumerate loggers.
	/// You can remove and enumerate per module.
	/// </summary>
	class CompositeLogger
	{
		private readonly object locker = new object();

		private readonly List<Record> records = new List<Record>();

		/// <summary>
		/// Set for the duration of Close, so Add, SetLogger, Log and LogM do nothing while loggers
		/// are being closed.
		/// </summary>
		private bool isClosing;
		private LogTargets currentTargets;

		/// <summary>
		/// Returns true if it has the log target.
		/// </summary>
		/// <param name="t">mask</param>
		/// <returns></returns>
		public bool HasTarget(LogTargets t)
		{
			// All returns true even when no target is registered. Any other mask is true if it
			// shares at least one bit with the cached targets.
			if (t == LogTargets.All)
				return true;
			return (t & currentTargets) != 0;
		}

		/// <summary>
		/// Force data to flush on logger components
		/// </summary>
		public void Flush()
		{
			foreach (var r in records)
			{
				if (r.logger == null)
					continue;

				if (r.logger is IFlusher fl)
					fl.Flush();
			}
		}
		

		internal Modules AllModules()
		{
			lock (locker)
			{
				var m = Modules.None;
				foreach (var e in records)
				{
					// OR of every record's mask. For example, one record with Connection and one
					// with speech yields both bits.
					m |= e.modules;
				}
				return m;
			}
		}

		internal void Close()
		{
			isClosing = true;
			lock (locker)
			{
				foreach (var r in records)
				{
					(r.logger as ICloser)?.Close();
				}
			}

			isClosing = false;
		}

		internal void Add(Modules m, ILogger logger, string key)
		{
			if (isClosing)
				return;

			lock (locker)
			{
				// Duplicate keys are not checked here; only SetLogger's enable path skips a key
				// that already exists.
				records.Add(new Record(m, logger, key));
			}
			CacheTargets();
		}

		internal void SetLogger(string key, bool enabled)
		{
			if (isClosing)
				return;

			if (String.IsNullOrEmpty(key))
				return;

			lock (locker)
			{
				if (enabled)
				{
					// EnableLogger calls Add, which takes the same lock again; this works because
					// a C# lock is re-entrant on the same thread.
					EnableLogger(key);
				}
				else
				{
					DisableLogger(key);
				}
			}
			CacheTargets();
		}

		private void EnableLogger(string key)
		{
			if (isClosing)
				return;

			foreach (Record r in records)
			{
				if (r.key == key)
					return;
			}

			// Enabling any new key attaches an HttpLogger that listens to all modules, whatever
			// the key is.
			Add(Modules.All, new HttpLogger(Api.staticapi), key);
		}

		private void DisableLogger(string key)
		{
			if (isClosing)
				return;

			foreach (Record r in records)
			{
				if (r.key == key)
				{
					// Removing from the list being enumerated works only because the loop breaks
					// right after, before the enumerator moves on.
					records.Remove(r);
					(r.logger as ICloser)?.Close();

					CacheTargets();
					break;
				}
			}
		}

		internal void Log(string message)
		{
			if (isClosing)
				return;
			lock (locker)
			{
				foreach (var r in records)
				{
					r.logger.Log(message);
				}
			}
		}

		internal void LogError(string message)
		{
			Log(message);
		}

		internal void LogM(Modules m, object obj1, object obj2, object obj3)
		{
			if (isClosing)
				return;
			lock (locker)
			{
				foreach (var r in records)
				{
					// A call with Modules.None reaches every record; otherwise the record's mask
					// must share a bit with m.
					if (r.Accept(m))
					{
						var sb = StringBuilderCache.Acquire();

						if (m != Modules.None)
						{
							// GetName returns null for a value that is not a single named member,
							// such as a combination of flags, and then the prefix is skipped.
							// Example: m = Connection, obj1 = "open", obj2 = null, obj3 = 5 gives
							// "Connection: open 5".
							var name = Enum.GetName(typeof(Modules), m);
							if (!String.IsNullOrEmpty(name))
								Build(name + ":", sb);
						}

						Build(obj1, sb);
						Build(obj2, sb);
						Build(obj3, sb);

						r.logger.Log(StringBuilderCache.GetStringAndRelease(sb));
					}
				}
			}
		}

		private static void Build(object obj, StringBuilder b)
		{
			if (obj == null)
				return;

			var s = Convert.ToString(obj);
			if (string.IsNullOrEmpty(s))
				return;

			// A space is added only after the first non-empty part, so skipped null or empty
			// values leave no double spaces.
			if (b.Length > 0)
				b.Append(" ");
			b.Append(s);
		}

		private void CacheTargets()
		{
			currentTargets = LogTargets.None;
			foreach (var r in records)
			{
				// Only a record keyed "http" adds a target, and it maps to Cloud; other keys add
				// none.
				if (r.key == "http")
					currentTargets |= LogTargets.Cloud;
			}
		}

		internal Modules GetModulesFor(string key)
		{
			foreach (var r in records)
			{
				if (r.key == key)
					return r.modules;
			}
			return Modules.None;
		}

		internal void SetModulesFor(string key, Modules modules)
		{
			for (int i = 0; i < records.Count; i++)
			{
				var oldr = records[i];
				if (oldr.key == key)
				{
					// Record is a struct with private setters, so the entry is replaced by a new
					// copy rather than edited in place. Only the first match changes.
					records[i] = new Record(modules, oldr.logger, oldr.key);
					break;
				}
			}
		}

		internal void PrintModules()
		{
			foreach (var r in records)
			{
				Api.Logger.Log("record " + r.key + " modules " + r.modules);
			}
		}

		private struct Record
		{
			public Modules modules { get; private set; }
			public ILogger logger { get; private set; }
			public string key { get; private set; }

			public Record(Modules modules, ILogger logger, string key = null)
			{
				this.modules = modules;
				this.logger = logger;
				this.key = key;
			}

			public bool Accept(Modules m)
			{
				if (m == Modules.None)
					return true;
				return (modules & m) != 0;
			}

			public void Log(string message)
			{
			}

			public void Log(string message, object context)
			{
			}
		}
	}
}
