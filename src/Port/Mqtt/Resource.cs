/*
 * Builds a Resource from a resource response. The next three topic segments are read as user,
 * category and team ids, in that order. The JSON payload supplies the status, the overflow token
 * and remaining count, and an error message. Fields missing from the payload keep their defaults,
 * and so does every payload field when the payload doesn't parse.
 */
using Port.Parse;
using SimpleJSON;

namespace Port.Mqtt
{
	internal class Resource
	{
		public enum StatusCodes
		{
			Valid = 0,
			Failed
		}

		/// <summary>
		/// Starts as Valid (0), so a payload with no status reads as valid. Any status text other
		/// than "valid" maps to Failed.
		/// </summary>
		public StatusCodes Status;
		public Overflow    Overflow = new Overflow();
		public string      Category;
		public string      Userid;
		public string      Teamid;
		public string      ErrorMsg;

//		Format example:
//		$maiz986vnq/v1/resource/resp/token/$consoleRS
//		{"meta":{"deviceid":"zBMfy1ps3v","time":1530653222937},
//		"status":"valid",
//		"overflow":{"token":"<token>","remaining":1}}
		internal static Resource FromMsg(StringIterator it, Message msg)
		{
			var userid  = it.Pop();
			var cat     = it.Pop();
			var teamid  = it.Pop();

			var result = new Resource {
				Category = cat,
				Userid   = userid,
				Teamid   = teamid,
			};
			
			var n = JSON.Parse(msg.PayloadString());
			if (n != null)
			{
				var jn = n["status"];
				if (jn != null)
				{
					result.Status = CodeFrom(jn);
				}

				jn = n["overflow"];
				if (jn != null)
				{
					result.Overflow = NewOverflow(jn);
				}

				jn = n["error"];
				if (jn != null)
				{
					result.ErrorMsg = jn;
				}
			}

			return result;
		}

		private static StatusCodes CodeFrom(string s)
		{
			if (s == "valid")
			{
				return StatusCodes.Valid;
			}
			return StatusCodes.Failed;
		}

		private static Overflow NewOverflow(JSONNode n)
		{
			var overflow = new Overflow();
			if (n != null)
			{
				var jn = n["token"];
				if (jn != null)
				{
					overflow.Token = jn;
				}

				jn = n["remaining"];
				if (jn != null)
				{
					overflow.Remaining = jn.AsInt;
				}
			}

			return overflow;
		}
	}
}
