using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// The Standards Library bundled with the application, installed read-only into the documents
/// </summary>
public static class StreamingAssets {
	private const string VersionFile = "v.txt";

	private static string StandardsLibraryPath;

	// Installs the bundled library on the host when the installed version differs from it
	public static IEnumerator Initialize(string standardsLibraryPath) {
		StandardsLibraryPath = standardsLibraryPath;
		string bundledPath = Path.Combine(Application.streamingAssetsPath, "Standards Library");
		if (!NetworkInterface.isHost || Version(standardsLibraryPath) == Version(bundledPath))
			yield break;

		UninstallStandardsLibrary();
		foreach (string file in Directory.GetFiles(bundledPath, "*", SearchOption.AllDirectories)) {
			string relativePath = System.IO.Path.GetRelativePath(bundledPath, file);
			if (relativePath == VersionFile)
				continue;
			string target = Path.Combine(standardsLibraryPath, relativePath);
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
			File.Copy(file, target);
			yield return null;
		}
		// The version goes last: an interrupted installation is repeated
		Directory.CreateDirectory(standardsLibraryPath);
		File.Copy(Path.Combine(bundledPath, VersionFile), Path.Combine(standardsLibraryPath, VersionFile));
	}

	private static string Version(string libraryPath) {
		string versionPath = Path.Combine(libraryPath, VersionFile);
		return File.Exists(versionPath) ? File.ReadAllText(versionPath) : null;
	}

	public static bool inStandardsLibrary(string path) {
		return StandardsLibraryPath != null && path.StartsWith(StandardsLibraryPath) &&
			(path.Length == StandardsLibraryPath.Length || path[StandardsLibraryPath.Length] == '/' || path[StandardsLibraryPath.Length] == '\\');
	}

	public static void UninstallStandardsLibrary() {
		if (StandardsLibraryPath != null && Directory.Exists(StandardsLibraryPath))
			Directory.Delete(StandardsLibraryPath, true);
	}
}
