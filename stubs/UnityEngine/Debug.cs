// Stands in for UnityEngine.Debug: writes to the console and raises Application.logMessageReceivedThreaded.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object gate = new object();

        public static void Log(object message) { Write(message?.ToString() ?? "Null", "", LogType.Log); }
        public static void LogWarning(object message) { Write(message?.ToString() ?? "Null", "", LogType.Warning); }
        public static void LogError(object message) { Write(message?.ToString() ?? "Null", "", LogType.Error); }
        public static void LogException(Exception exception) { Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception); }

        static void Write(string condition, string stackTrace, LogType type)
        {
            lock (gate)
            {
                // Output goes to standard output here, not to Unity's Console window or player
                // log.
                Console.WriteLine(type == LogType.Log ? condition : type + ": " + condition);
                if (type == LogType.Exception) Console.WriteLine(stackTrace);
            }
            Application.Log(condition, stackTrace, type);
        }
    }
}
