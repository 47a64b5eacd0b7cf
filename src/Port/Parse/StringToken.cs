namespace Port.Parse
{
	/** class: StringToken
		Hands out the strings of a list one at a time, and can be rewound.
	*/
	internal class StringToken
	{
		private readonly string[] _list;
		private int             _idx;

		public StringToken(  string[] list ) { _list = list; }

		public void Rewind() { _idx = 0; }

		/// <summary>
		/// Null means the list is null or exhausted; a null entry looks the same.
		/// </summary>
		public string Next()
		{
			if ( _list == null ) return null;
			if ( _idx >= _list.Length ) return null;

			string s = _list[_idx];
			_idx++;
			return s;
		}
	}
}
