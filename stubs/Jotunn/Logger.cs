// Stand-in for the modding library's (Jotunn) Logger: only what the plug-in calls. Writes each line to the console.
using System;

namespace Jotunn
{
    public static class Logger
    {
        private static readonly object Gate = new object();

        public static void LogDebug(object data) => Write("Debug", data);
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);

        private static void Write(string level, object data)
        {
            lock (Gate) Console.WriteLine($"[{level}] {data}");
        }
    }
}
