// Stand-in for the long-path file library (Microsoft.Experimental.IO): the LongPathFile and
// LongPathDirectory calls the application makes, handed on to System.IO.
using System.IO;

namespace Microsoft.Experimental.IO
{
	/// <summary>
	/// File calls on paths that may be longer than the classic limit.
	/// </summary>
	public static class LongPathFile
	{
		public static bool Exists(string path)
		{
			return File.Exists(LocalPath(path));
		}

		public static FileStream Open(string path, FileMode mode, FileAccess access)
		{
			return new FileStream(LocalPath(path), mode, access);
		}

		/// <summary>
		/// The callers write Windows paths; on other systems the separators become the local ones.
		/// </summary>
		internal static string LocalPath(string path)
		{
			return path?.Replace('\\', Path.DirectorySeparatorChar);
		}
	}

	/// <summary>
	/// Directory calls on paths that may be longer than the classic limit.
	/// </summary>
	public static class LongPathDirectory
	{
		public static bool Exists(string path)
		{
			return Directory.Exists(path);
		}

		public static void Create(string path)
		{
			Directory.CreateDirectory(path);
		}
	}
}
