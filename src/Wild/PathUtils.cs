using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Wild
{
	public static class PathUtils
	{
		// characters no file name may hold on any platform the app runs on
		public static readonly Regex invalidCharRegex = new Regex("[" + Regex.Escape(new string(Path.GetInvalidFileNameChars().Union("<>:\"/\\|?*").ToArray())) + "]");
		// characters that are legal but make trouble in file names (shells, URLs)
		static readonly Regex unwantedCharRegex = new Regex(@"[\x00-\x1f#%&{}$!'@+`=~\[\];,]");

		/// <summary>
		/// Invalid characters are replaced first, then unwanted ones, then the ends are trimmed.
		/// Example: "a:b#c" with "_" gives "a_b_c". Spaces used as replacement at the ends are
		/// trimmed away.
		/// </summary>
		public static string ReplaceInvalidAndUnwantedChars(string name, string replacement)
		{
			return unwantedCharRegex.Replace(invalidCharRegex.Replace(name, replacement), replacement).Trim();
		}
	}
}
