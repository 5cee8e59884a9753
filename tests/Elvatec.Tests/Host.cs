using System;
using System.IO;
using System.Text;

namespace Elvatec.Tests
{
    /// <summary>Starts the plug-in once per test run, the way the example host does, and keeps what the start logged.</summary>
    internal static class Host
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "Elvatec.Tests." + Environment.ProcessId, "BepInEx");
        private static readonly Lazy<string> started = new Lazy<string>(() =>
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { Example.Program.Start(Root); Example.Program.Play(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        });

        /// <summary>What the plug-in and the host logged during the start.</summary>
        public static string StartLog => started.Value;

        public static void Start() => _ = started.Value;
    }
}
