namespace Port
{
	/// <summary>
	/// A person that has roles on some content.
	/// </summary>
	public class Friend
	{
		public SharingRole[] roles { get; internal set; }
        public User user { get; internal set; }

        /// <summary>
        /// Has any roles been granted.
        /// </summary>
        /// <returns><c>true</c>, if any role was granted, <c>false</c> otherwise.</returns>
        public bool HasRole()
        {
            // A null array and an empty array both count as no role granted.
            return roles != null && roles.Length != 0;
        }

        public override string ToString()
        {
            // Needs user and user.name to be non-null. With null roles the text ends at ": ".
            string ret = user.username + " (" + user.name.First + " " + user.name.Last + "): ";

            if (roles != null)
            {
                int i = 0;
                foreach (var e in roles)
                {
                    // The separator goes before every role except the first.
                    if (i++ > 0)
                    {
                        ret += ", ";
                    }

                    ret += e.ToString();
                }
            }
            return ret;
        }
    }
}
