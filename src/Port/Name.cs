/*
 * Holds a first and last name. ToString joins them with one space and drops a part that is null or
 * empty, so ("", "Lee") gives "Lee". Clear sets both to empty strings, which IsEmpty treats like
 * null.
 */
namespace Port
{
	public struct Name
	{
		public string First { get; set; }

		public string Last { get; set; }

		public Name(Name n)
		{
			First = n.First;
			Last = n.Last;
		}

		public Name(string first, string last)
		{
			First = first;
			Last = last;
		}

		public bool IsEmpty { get { return string.IsNullOrEmpty(First) && string.IsNullOrEmpty(Last); } }

		public override string ToString()
		{
			if (string.IsNullOrEmpty(First) && string.IsNullOrEmpty(Last))
				return string.Empty;

			if (string.IsNullOrEmpty(First))
				return Last;

			if (string.IsNullOrEmpty(Last))
				return First;

			return First + " " + Last;
		}

		public void Clear()
		{
			First = string.Empty;
			Last = string.Empty;
		}
	}
}
