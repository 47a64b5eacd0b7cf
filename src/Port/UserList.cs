/*
 * UserList is a read-only view of users for outside code; only internal code can change the list.
 * Subtract builds a new list with the users whose userId does not appear in another list.
 */
using SimpleJSON;
//using Port.Net;

using System;
using System.Collections;
using System.Collections.Generic;

namespace Port
{
public class UserList : IEnumerable<User>
{
	internal List<User> _users = new List<User>();

	public int Count { get { return _users.Count; } }
	internal void Clear() { _users.Clear(); }
	public User this[int i] { get { return _users[i]; } }

	public User Find(Predicate<User> match)
	{
		return _users.Find(match);
	}

	/// <summary>
	/// Example: {a, b, empty id} minus {b} gives {a}. Users with an empty userId are always
	/// dropped, and each entry is searched for linearly in the other list.
	/// </summary>
	public UserList Subtract(UserList list)
	{
		UserList q = new UserList();
		foreach (var e in _users)
		{
			if (!string.IsNullOrEmpty(e.userId))
			{
				User n = list.Find(delegate(User x)
					{ return (x.userId == e.userId); });

				if (n == null || n.userId != e.userId)
					q._users.Add(e);
			}
		}
		return q;
	}

	/// <summary>
	/// Reads by index from the live list, so users added during enumeration are also visited.
	/// </summary>
	public IEnumerator<User> GetEnumerator() {
	    for (int i = 0; i < _users.Count; i++)
	 		yield return _users[i];
	}

	IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

}
