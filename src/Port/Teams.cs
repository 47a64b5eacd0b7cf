/*
 * Team carries a team's id, roles, features, status and account data, and SparseTeam is the
 * reduced copy that AsSparse produces. Teams is a list that code inside the assembly changes with
 * Add, Remove, Append and Clear. Callers read, search, filter and enumerate it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

#pragma warning disable 0649 // unassigned fields

namespace Port
{
	//
	// Team
	//
	
	public class SparseTeam
	{
		public string id { get; internal set; }
		public string name { get; internal set; }
		public string roles { get; internal set; }
		public string[] features { get; internal set; }
	}

	public class Team
	{
		public string id { get; internal set; }
		public string name { get; internal set; }
		public string license { get; internal set; }
		public string roles { get; internal set; }
		public bool expired { get; internal set; }
		public string contentid { get; internal set; }
		public Vec4 color { get; internal set; }
		public Status status { get; internal set; }
		public string accountType { get; internal set; }
		internal Wref logo { get; set; }
		public string[] features { get; internal set; }

		internal class Wref
		{
			public string wref;
			public string wtag;
		}
		public struct Status
		{
			/// <summary>
			/// Active and Trial count as ok. Since License equals Active and Expired equals
			/// Canceled, a License team is ok and an Expired one is not.
			/// </summary>
			public bool ok { get { return mode == Mode.Active || mode == Mode.Trial; } }
			public Mode mode { get; internal set; }
			public DateTime trialExpiry { get; internal set; }
			public enum Mode
			{
				Active = 0,
				Trial,
				Canceled,
				License = Active,
				Expired = Canceled
			}
		}
		public SparseTeam AsSparse()
		{
			var ret = new SparseTeam
			{
				id = this.id,
				name = this.name,
				roles = this.roles,
				features = this.features
			};

			// A null features array becomes an empty one so readers need no null check. A non-null
			// array is shared with the Team, not copied.
			if (ret.features == null) {
				ret.features = new string[0];
			}

			return ret;
		}

		public bool CanEdit()
		{
			// No roles at all means the team can be edited. Only the exact role string "v" blocks
			// editing.
			if (string.IsNullOrEmpty (roles))
				return true;
			return (roles != "v");
		}

		public bool HasFeature(string s)
		{
			if (string.IsNullOrEmpty(s) || features == null)
				return false;
			foreach (var f in features)
			{
				if (f == s)
					return true;
			}
			return false;
		}

		public bool IsIntegration()
		{
			// An empty account type means no integration. Any other value except the one literal
			// compared below counts as an integration.
			if (string.IsNullOrEmpty(accountType))
			{
				return false;
			}
			else
			{
				return accountType != "brilato";
			}
		}
	}

	//
	// Teams
	//

	public class Teams : IEnumerable<Team>
	{
		internal readonly List<Team> _teams = new List<Team>();

		public int Count { get { return _teams.Count; } }

		internal void Clear()
		{
			_teams.Clear();
		}

		public Team this[int i]
		{
			get { return _teams[i]; }
		}

		public Team Find(Predicate<Team> match)
		{
			return _teams.Find(match);
		}

        public Team FindById(string teamid)
        {
            return Find(a => a.id == teamid);
        }

		/// <summary>
		/// A null filter copies every team. The filter may return a different Team or null, and
		/// null results are left out.
		/// </summary>
		public List<Team> Filter(Func<Team,Team> filter)
		{
			var ret = new List<Team>();
			foreach (var i in _teams)
			{
				var flt = i;
				if (filter != null)
					flt = filter(i);
				if (flt != null)
					ret.Add(flt);
			}
			return ret;
		}

		public void Walk(Action<Team> a)
		{
			foreach (var i in _teams)
			{
				if (a != null)
					a(i);
			}
		}

		internal void Add(Team t)
		{
			_teams.Add (t);
		}
		internal void Remove(string teamid)
		{
			// Removes only the first team with this id. The break right after Remove is required,
			// because continuing a foreach over a List after changing it throws.
			foreach (var i in _teams)
			{
				if (i != null && i.id == teamid) {
					_teams.Remove (i);
					break;
				}
			}
		}
		/// <summary>
		/// Adds src's teams by reference with no duplicate check, so the same Team can appear
		/// twice.
		/// </summary>
		internal void Append(Teams src)
		{
			foreach (var i in src._teams)
			{
				_teams.Add (i);
			}
		}
		internal void AddContentIdsTo(HashSet<string> dst)
		{
			foreach (var i in _teams)
			{
				// Teams with an empty contentid are skipped, and the HashSet ignores ids it
				// already holds.
				if (!string.IsNullOrEmpty(i.contentid))
					dst.Add(i.contentid);
			}
		}

		internal bool HasActiveTeam()
		{
			foreach (var i in _teams)
			{
				if (i.status.ok)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reads by index like Subscriptions, so changing the list during enumeration does not
		/// throw.
		/// </summary>
		public IEnumerator<Team> GetEnumerator()
		{
			int i = 0;
			while (i < _teams.Count)
				yield return _teams[i++];
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
