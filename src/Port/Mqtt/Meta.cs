/*
 * Holds device metadata and converts it to and from a brace-wrapped, comma-separated text form
 * such as {d=ID,da=APP,l=t,u=DATA}. Decode resets the device id, app, rcc and locked fields, then
 * parses the keys d, da, rcc, l and u. The u key must come last because it takes the rest of the
 * string.
 */
using System;
using Port.Parse;

namespace Port.Mqtt {
	internal class Meta {
		public string deviceid { get; private set; }
		public string deviceapp { get; private set; }
		public string rcc { get; private set; }
		public bool locked { get; private set; }
		public string userMetadata { get; set; }
		
		public static Meta NewDecoded(string enc) {
			var meta = new Meta(null, null);
			meta.Decode (enc);
			return meta;
		}

		public Meta(string deviceid, string deviceapp, bool locked = false) {
			this.deviceid = deviceid;
			this.deviceapp = deviceapp;
			this.locked = locked;
		}

		public void Clear() {
			deviceid = null;
			deviceapp = null;
			rcc = null;
			locked = false;
		}

		public string Encode() {
			var sb = StringBuilderCache.Acquire();
			sb.Append ("{");
			if (!string.IsNullOrEmpty(deviceid)) {
				sb.Append ("d=");
				sb.Append (deviceid);
			}
			if (!string.IsNullOrEmpty(deviceapp)) {
				// The comma is written even when deviceid is empty, which gives {,da=APP}; Decode
				// skips the empty field.
				sb.Append (",da=");
				sb.Append (deviceapp);
			}
			if (locked) {
				sb.Append (",l=t");
			}
			if (!string.IsNullOrEmpty(userMetadata)) {
				// A comma is added only when something already follows the opening brace.
				if (sb.Length > 1) { sb.Append (","); }
				sb.Append ("u=" + userMetadata);
			}
			sb.Append ("}");
			return sb.GetStringAndRelease();
		}
		
		public bool Decode(string _s) {
			var s = _s.TrimStart(new char[1] { '{' });
			s = s.TrimEnd(new char[1] { '}' });
			// Fails unless exactly two characters were trimmed in total: "{d=1}" passes, while
			// "d=1" returns false before any field is cleared.
			if (s.Length != _s.Length - 2) { return false; }
			Clear();
			var flds = s.Split(new char[1] { ',' });
			var pos = 0;
			// Fields are split on commas, but u= takes everything after it. For s = "d=7,u=a,b",
			// the u field starts at 4, so userMetadata becomes "a,b" and parsing ends.
			foreach (var fld in flds) {
				var start = pos;
				// pos tracks each field's offset within s, counting the comma that follows it.
				pos += fld.Length + 1;
				if (string.IsNullOrEmpty(fld)) { continue; }
				if (fld.StartsWith("d=")) {
					deviceid = fld.Substring(2);
				} else if (fld.StartsWith("da=")) {
					deviceapp = fld.Substring(3);
				} else if (fld.StartsWith("rcc=")) {
					rcc = fld.Substring(4);
				} else if (fld.StartsWith("l=")) {
					locked = false;
					// Only a value starting with t or T sets locked; "l=" alone or any other value
					// leaves it false.
					if (fld.Length > 2 && (fld[2] == 't' || fld[2] == 'T')) {
						locked = true;
					}
				} else if (fld.StartsWith("u=")) {
					// must be processed last
					userMetadata = s.Substring(start + 2);
					return true;
				}
				
			}
			return true;
		}
	}
}
