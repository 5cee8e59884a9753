// Stand-in for the plug-in loader's (BepInEx) Paths: only what the plug-in calls.
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// Folders of the loader. The root is settable (tests and the example point it at a folder of their own); by default
    /// it is a folder "BepInEx" under the current directory. Config files live in its sub-folder "config".
    /// </summary>
    public static class Paths
    {
        private static string root;

        public static string BepInExRootPath
        {
            get => root ??= Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => root = value;
        }

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
