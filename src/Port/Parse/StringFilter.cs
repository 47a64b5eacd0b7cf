/**
	StringFilter is a match object for space separated patterns like "Pump Motor".

	A string is accepted when it contains any of the patterns, ignoring case; an empty
	pattern accepts everything.
*/
using System;

namespace Port.Parse
{
    public class StringFilter
    {
		private string _pattern;
		private string[] _patterns;

		public StringFilter() {}
	
		/// <summary>
		/// The copy shares the split array. SetPattern always builds a new array rather than
		/// editing the old one.
		/// </summary>
		public StringFilter( StringFilter o)
		{
			_pattern = o._pattern;
			_patterns = o._patterns;
		}

		public string pattern
		{
			get { return _pattern; }
			set { SetPattern( value ); }
		}
	
		/// <summary>
		/// s must not be null once a pattern is set. For example, "Pump Motor" accepts "motor
		/// housing".
		/// </summary>
		public bool Accept(string s)
		{
			if ( _patterns==null || _patterns.Length<1) return true;
		
			foreach (string substring in _patterns)
			{
				if ( s.IndexOf(substring, System.StringComparison.OrdinalIgnoreCase ) >= 0 ) 
				{
					return true;
				}
			}
		
			return false;
		}
	
		public StringFilter Copy()
		{
			StringFilter nu = new StringFilter(this);
			return nu;
		}
	
		void SetPattern(string p)
		{
			// Setting the same string again skips re-splitting. A pattern of only spaces leaves an
			// empty array, which accepts everything. Only spaces separate patterns, so tabs stay
			// inside a pattern.
			if ( _pattern == p ) return;
			_pattern = p;
			_patterns = null;

			if ( !string.IsNullOrEmpty(p))
			{
				p = p.ToLower().Trim();
				_patterns = p.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			}
		}
	}
}
