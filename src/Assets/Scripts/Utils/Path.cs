/// <summary>
/// System.IO.Path for the project's files, plus Clean for paths that come from clients
/// </summary>
public static class Path
{
	public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;

	public static string Combine(string path1, string path2)
	{
		return System.IO.Path.Combine(path1, path2);
	}

	public static string GetExtension(string path)
	{
		return System.IO.Path.GetExtension(path);
	}

	// Uses this machine's separators throughout; a trailing separator (a folder) is kept
	public static string Clean(string path)
	{
		return path.Replace('\\', DirectorySeparatorChar).Replace('/', DirectorySeparatorChar);
	}
}
