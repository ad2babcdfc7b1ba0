using System.IO;

namespace SolreVan
{
	/// <summary>
	/// Small helpers shared by the library's classes.
	/// </summary>
	public class TUtilities
	{
		/// <summary>
		/// Cleans a folder path for file access: surrounding blanks and quotes, characters that
		/// no path may hold and trailing separators are removed.
		/// </summary>
		public static string CleanupStringForIoAccess(string path)
		{
			if (path == null)
			{
				return null;
			}
			path = path.Trim().Trim('"').Trim();
			foreach (char c in Path.GetInvalidPathChars())
			{
				path = path.Replace(c.ToString(), "");
			}
			return path.TrimEnd('\\', '/');
		}
	}
}
