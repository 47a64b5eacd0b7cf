/*
 * Splits glTF URIs into a base directory and decodes inline base64 data URIs.
 */
using System;

namespace Wild
{
	// glTF URIs: buffers inline as "data:...;base64,<data>" or file paths relative to the .gltf.
	public static class URIHelper
	{
		const string Base64Marker = ";base64,";

		public static string GetDirectoryName(string uri)
		{
			int index = Math.Max(uri.LastIndexOf('/'), uri.LastIndexOf('\\'));
			// Keeps the trailing separator: "models/a.gltf" gives "models/", and a bare name gives
			// "".
			return index < 0 ? "" : uri.Substring(0, index + 1);
		}

		public static bool IsBase64Uri(this string uri)
		{
			// Needs the data: prefix and the marker somewhere after it.
			return uri.StartsWith("data:", StringComparison.Ordinal) && uri.IndexOf(Base64Marker, StringComparison.Ordinal) > 0;
		}

		public static bool TryParseBase64(string uri, out byte[] bytes)
		{
			bytes = null;
			if (!IsBase64Uri(uri))
				return false;
			try
			{
				bytes = Convert.FromBase64String(uri.Substring(uri.IndexOf(Base64Marker, StringComparison.Ordinal) + Base64Marker.Length));
				return true;
			}
			catch (FormatException)
			{
				// Malformed base64 yields false, with bytes left null.
				return false;
			}
		}
	}
}
