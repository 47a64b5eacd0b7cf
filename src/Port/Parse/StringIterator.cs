using System;
using System.Collections.Generic;

namespace Port.Parse
{
	/** 
		StringIterator

		Advance can exit with index = _all.length.  Current will return "" if current is out of bounds.
	*/
	internal class StringIterator
	{
		private string[] _all;
		private int _index;
		private readonly char _separator;
		
		public string Raw { get; private set; }

		public int Count => _all.Length;

		public StringIterator( string path, char separator )
		{
			_separator = separator;
			Raw = path;
			// Split keeps empty entries: "a//b" gives three components, and "" gives one empty
			// component.
			_all = path.Split( _separator );
		}

		public string this[ int i ] => _all[i];

		public string Current()
		{
			if ( _index >= _all.Length ) return "";
			return _all[_index];
		}

		public void Advance() { _index++; }

		/**
			Returns the next two components joined by the separator, or "" (moving to the end) when fewer
			than two remain.
		*/
		public string Advance2()
		{
			string path = "";
			// For "a/b/c" at 0 this returns "a/b" and moves to 2; at "c" it returns "" and moves
			// to the end.
			if ( _index + 1 < _all.Length )
			{
				path = Current() + _separator.ToString() + _all[_index + 1];
				_index += 2;
			}
			else
			{
				_index = _all.Length;
			}

			return path;
		}

		public string Pop()
		{
			string s = Current();
			Advance();
			return s;
		}

		public string[] Pop( int n )
		{
			List<string> list = new List<string>();
			while ( _index < _all.Length )
			{
				if ( list.Count >= n ) break;
				list.Add( _all[_index++] );
			}
			return list.ToArray();
		}


		public string Finish()
		{
			string s = "";
			while ( _index < _all.Length )
			{
				// Separators are added only after non-empty text, so leading empty components
				// vanish: a remainder of "", "x" gives "x".
				if ( !string.IsNullOrEmpty( s ) ) s += _separator.ToString();
				s += _all[_index];
				_index++;
			}
			return s;
		}
	}
}
