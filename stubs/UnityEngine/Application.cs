// Stands in for UnityEngine.Application (settable platform and paths), RuntimePlatform and Time.
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer, WindowsEditor, LinuxPlayer, OSXPlayer, Android }

    public enum LogType { Log, Warning, Error, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>
        /// Settable in this stub, unlike Unity, where platform, persistentDataPath and version are
        /// read-only.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SWG");
        public static string streamingAssetsPath { get; set; } = System.IO.Path.Combine(System.AppContext.BaseDirectory, "StreamingAssets");
        public static string version { get; set; } = "1.0";

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Time
    {
        // Real seconds since start, taken at the beginning of each frame.
        public static float time { get; internal set; }
    }
}
