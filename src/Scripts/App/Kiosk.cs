using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Debug = UnityEngine.Debug;

/// <summary>
/// The instrument's system commands: USB storage, network shares and app updates. A failure is logged.
/// </summary>
public static class Kiosk {
	// Where the USB drive, or a network share in its place, is mounted
	public const string MountPoint = "/storage/usb3host";

	public static void StartUnmount() {
		Run("umount", MountPoint);
	}

	public static void StartMount(string networkPath, string username, string password) {
		// Backslashes become slashes, so \\server\share is passed as //server/share.
		Run("mount", "-t", "cifs", networkPath.Replace('\\', '/'), MountPoint, "-o", "username=" + username + ",password=" + password);
	}

	// Installs the given update package, else the newest one on the USB storage
	public static void LaunchAndroidAppUpdater(string apkPath = null) {
		if (apkPath == null && Directory.Exists(MountPoint))
			apkPath = Directory.GetFiles(MountPoint, "*.apk").OrderBy(File.GetLastWriteTime).LastOrDefault();
		if (apkPath == null)
			Debug.LogWarning("No update package (.apk) found on the USB storage.");
		else
			Run("pm", "install", "-r", apkPath);
	}

	private static void Run(string command, params string[] arguments) {
		// ArgumentList passes each argument unchanged, without shell quoting. Standard error is
		// redirected so the Exited handler can read it.
		ProcessStartInfo startInfo = new ProcessStartInfo(command) { UseShellExecute = false, RedirectStandardError = true };
		foreach (string argument in arguments)
			startInfo.ArgumentList.Add(argument);
		try {
			Process process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
			// Run returns without waiting; the exit is only reported through Exited, which needs
			// EnableRaisingEvents.
			process.Exited += (sender, e) => {
				if (process.ExitCode != 0)
					Debug.LogWarning(command + " failed (" + process.ExitCode + "): " + process.StandardError.ReadToEnd().Trim());
			};
			process.Start();
		} catch (Exception e) {
			Debug.LogWarning(command + " failed: " + e.Message);
		}
	}
}
