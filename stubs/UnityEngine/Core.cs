// Stand-in for the Unity engine's Application, Debug (log to the console), SystemInfo, layers (LayerMask) and
// scenes (UnityEngine.SceneManagement): only what the plug-in and the other stand-ins call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>Set by <see cref="Quit()"/>; the host program ends its frame loop when it is true.</summary>
        public static bool isQuitting { get; private set; }
        /// <summary>
        /// Only the flag is set, and the calling code keeps running, unlike Unity, where Quit ends
        /// the player.
        /// </summary>
        public static void Quit() => isQuitting = true;

        /// <summary>
        /// Always true, where Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handler = logMessageReceived;
            if (handler == null) return;
            foreach (LogCallback cb in handler.GetInvocationList())
            {
                try { cb(condition, stackTrace, type); }
                catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }
    }

    public static class Debug
    {
        private static void Write(LogType type, string text, string stack, string shown = null)
        {
            var writer = type == LogType.Log ? Console.Out : Console.Error;
            writer.WriteLine(shown ?? text);
            Application.RaiseLog(text, stack ?? "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogException(Exception exception)
            => Write(LogType.Exception, exception == null ? "Null" : $"{exception.GetType().Name}: {exception.Message}", exception?.StackTrace, exception?.ToString());
    }

    public static class SystemInfo
    {
        /// <summary>The stand-in keeps textures in memory, so it reports a working graphics device.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.OpenGLCore;
    }

    /// <summary>
    /// Layers: the project's named layers (the names the code asks for, and "character" for the bodies of creatures and
    /// players, which the code's solid masks leave out; layer 0 is "Default").
    /// </summary>
    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            int slot = 0;
            foreach (var n in new[] { "Default", "item", "piece", "piece_nonsolid", "static_solid", "Default_small", "terrain", "viewblock", "vehicle", "WaterVolume", "blocker", "character" })
                s_names[slot++] = n;
        }

        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new() { m_Mask = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal string m_Name;
        public string name => m_Name;
        public bool IsValid() => m_Handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        private static readonly Scene s_main = new() { m_Handle = 1, m_Name = "main" };
        internal static readonly Scene DontDestroyScene = new() { m_Handle = 2, m_Name = "DontDestroyOnLoad" };
        /// <summary>
        /// Always the same scene, named main, where Unity returns whichever scene is active.
        /// </summary>
        public static Scene GetActiveScene() => s_main;
    }
}
