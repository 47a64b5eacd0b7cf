using System;
using System.Collections.Generic;
using System.Text;

namespace Port.Parse
{
	// Reads and writes an object as a code of "key=value" pairs joined by ';' (values escaped): a reader per key
	// sets a field, the writers list the fields. Unknown keys are skipped, so older codes still read.
	public class KeyValueParser<T>
	{
		public class Writer
		{
			readonly StringBuilder code = new StringBuilder();

			/// <summary>
			/// A null value writes nothing, so on Read that key's reader never runs. An empty value
			/// is written as "key=". Escaping keeps ';' and '=' inside values from splitting pairs.
			/// Keys are not escaped, so a key must not contain either character.
			/// </summary>
			public void WriteString(string key, string value)
			{
				if (value == null)
					return;
				if (code.Length > 0)
					code.Append(';');
				code.Append(key).Append('=').Append(Uri.EscapeDataString(value));
			}

			public override string ToString() => code.ToString();
		}

		readonly Dictionary<string, Action<string, T>> readers = new Dictionary<string, Action<string, T>>();
		readonly List<Action<T, Writer>> writers = new List<Action<T, Writer>>();

		public void AddReader(string key, Action<string, T> reader)
		{
			// Adding a second reader for the same key replaces the first.
			readers[key] = reader;
		}

		public void AddWriter(Action<T, Writer> writer)
		{
			writers.Add(writer);
		}

		/// <summary>
		/// Pairs with no '=' or with an empty key are skipped. If a key repeats, its reader runs
		/// once for each occurrence, in order.
		/// </summary>
		public void Read(string code, T target)
		{
			if (string.IsNullOrEmpty(code))
				return;
			foreach (string pair in code.Split(';'))
			{
				int split = pair.IndexOf('=');
				if (split <= 0)
					continue;
				if (readers.TryGetValue(pair.Substring(0, split), out var reader))
					reader(Uri.UnescapeDataString(pair.Substring(split + 1)), target);
			}
		}

		/// <summary>
		/// Writers run in the order they were added, and that order is the order of the pairs in
		/// the code.
		/// </summary>
		public string Write(T source)
		{
			Writer writer = new Writer();
			foreach (var write in writers)
				write(source, writer);
			return writer.ToString();
		}
	}
}
