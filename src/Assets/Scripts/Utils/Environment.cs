using System.IO;
using UnityEngine;

/// <summary>
/// What the application runs on and where it keeps its documents
/// </summary>
public static class Environment
{
	// The 3110 instrument is the Android platform
	public static bool RunningOn3110 { get { return RunningOnAndroid; } }

	public static bool RunningOnAndroid { get { return Application.platform == RuntimePlatform.Android; } }

	public static bool RunningOnWindows
	{
		get { return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor; }
	}

	// On the instrument itself, or a client of one
	public static bool ConnectedTo3110 { get { return RunningOn3110 || !NetworkInterface.isHost; } }

	// The root of the files window; created when missing
	public static string DocumentsPath
	{
		get
		{
			string path = Path.Combine(Application.persistentDataPath, "Standards Waveform Generator");
			Directory.CreateDirectory(path);
			return path;
		}
	}

	public static string TestReportsPath { get { return Path.Combine(DocumentsPath, "Test Reports"); } }

	public static string ApplicationVersion { get { return Application.version; } }

	public static bool FeatureEnabled(string feature)
	{
		// Licensed features need a licence; none exists on this system, so every feature is refused
		return false;
	}
}
