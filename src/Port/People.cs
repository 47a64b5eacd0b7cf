/*
 * Keeps everyone in the session keyed by id, with Id naming the local person's entry. Connected
 * clears the map and adds this client when the connection has a device id; entries under any other
 * key count as peers in HasFriends, GetPeerIds and RemoveFriends. GetPerson without an id resolves
 * to the local person, or to a placeholder while logged out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;

namespace Port
{
	public class People : IEnumerable<Person>
	{
		private readonly Api api;

		public string Id { get; private set; }

		internal readonly Dictionary<string, Person> _data = new Dictionary<string, Person>();

		internal People(Api api)
		{
			this.api = api;
		}

		public IEnumerator<Person> GetEnumerator()
		{
			return (_data.Values).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		internal void Connected(Connection connection)
		{
			// With an empty device id the map stays empty and Id keeps its previous value.
			_data.Clear();
			if (!String.IsNullOrEmpty(connection.deviceid)) {
				Id = connection.deviceid;
				var name = connection.user.name;
				_data[Id] = new Person(Id, connection.userid, name);
			}
		}

		public bool HasFriends()
		{
			// Two or more entries must include a peer; with one entry, it is a peer only if its
			// key differs from Id.
			if (_data.Count > 1)
				return true;

			foreach (var p in _data)
			{
				if (p.Key != Id)
					return true;
			}

			return false;
		}

		public List<string> GetPeerIds()
		{
			var friendIds = new List<string>();

			foreach (var p in _data)
			{
				if (p.Key == Id)
					continue;

				friendIds.Add(p.Key);
			}

			return friendIds;
		}

		public Person GetPerson(string id = "")
		{
			if (String.IsNullOrEmpty(id))
			{
				if (api._loginLogic.isLoggedOut)
					return Port.LoginPrivate.NoLogin.person;

				id = Id;
			}

			// Id stays null until a connection with a device id has been seen.
			if (id == null)
				return null;

			Person p = null;
			if (_data.TryGetValue(id, out p))
				return p;

			return null;
		}

		internal void AddPerson(Person m)
		{
			// People without an id are skipped; a repeated id replaces the earlier entry.
			if (string.IsNullOrEmpty(m.Id))
				return;

			_data[m.Id] = m;
		}

		internal void RemovePerson(string id)
		{
			_data.Remove(id);
		}

		internal List<Person> RemoveFriends(Func<Person, bool> fn = null)
		{
			List<Person> l = null;
			foreach (var p in _data)
			{
				if (p.Key == Id)
					continue;

				// The list is created at the first peer even when fn rejects every peer, so null
				// means there were no peers at all.
				if (l == null)
					l = new List<Person>();

				if (fn == null || fn(p.Value))
					l.Add(p.Value);
			}

			if (l != null)
			{
				// Removal waits until enumeration ends because changing a Dictionary while
				// iterating it throws.
				foreach (var p in l)
				{
					RemovePerson(p.Id);
				}
			}

			return l;
		}

		public ISerializer GetData(string clientId, string key)
		{
			var p = GetPerson(clientId);
			if (p == null)
				return null;

			return p.GetData(key);
		}
	}
}
