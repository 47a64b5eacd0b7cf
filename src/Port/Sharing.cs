using System.Collections;
using System.Collections.Generic;

namespace Port
{
	/// <summary>
	/// Sharing list of a (shared) content.
	/// </summary>
	public class Sharing : IEnumerable<Friend>
	{
		internal readonly List<Friend> _data = new List<Friend>();

		internal Sharing()
		{
		}

		/// <summary>
		/// Update with the given friend
		/// </summary>
		/// <param name="f">F.</param>
		internal void Update(Friend f)
		{
			if (f == null) {
				return;
			}
			// Friends are matched by userId. On a match the existing Friend keeps its place and
			// only its roles change.
			foreach (var ff in _data) {
				if (ff.user.userId != f.user.userId) {
					continue;
				}
				if (f.HasRole()) {
					ff.roles = f.roles;
				}
				else {
					// Returning right after Remove means the enumeration never advances over the
					// modified list.
					_data.Remove(ff);
				}
				return;
			}
			// A friend with no roles is never added, so an unknown user without roles changes
			// nothing.
			if (f.HasRole()) {
				_data.Add(f);
			}
		}

		/// <summary>
		/// Enumerator, used foreach
		/// </summary>
		/// <returns>Enumeration interface</returns>
		public IEnumerator<Friend> GetEnumerator()
		{
			return _data.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
