using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Elvatec.Tests
{
    /// <summary>
    /// The Dev jobs of the plug-in's settings (section Entwicklung), run as their users run them: the example host in a
    /// process of its own, the settings in its .cfg, no input. It ends by itself when the job quits the game.
    /// </summary>
    public class DevJobTests
    {
        /// <summary>Runs the example host with the settings; its BepInEx folder, and whether the game quit in time.</summary>
        private static (string BepInEx, bool Quit) RunExample(string temp, string settings, int seconds)
        {
            string bepInEx = Path.Combine(temp, "Elvatec.Example", "BepInEx");
            Directory.CreateDirectory(Path.Combine(bepInEx, "config"));
            File.WriteAllText(Path.Combine(bepInEx, "config", ElvatecPlugin.PluginGUID + ".cfg"), "[Entwicklung]\n" + settings);
            var start = new ProcessStartInfo("dotnet", "Elvatec.Example.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["TMPDIR"] = temp;   // the host keeps its BepInEx folder under the temp folder
            using Process host = Process.Start(start);
            bool quit = false;
            host.OutputDataReceived += (_, line) => quit |= line.Data == "The game quit.";
            host.ErrorDataReceived += (_, _) => { };
            host.BeginOutputReadLine();
            host.BeginErrorReadLine();
            host.StandardInput.Close();
            bool ended = host.WaitForExit(seconds * 1000);
            if (!ended) host.Kill(true);
            else host.WaitForExit();   // the last lines of output
            return (bepInEx, quit);
        }

        private static string NewTemp() => Path.Combine(Path.GetTempPath(), "Elvatec.DevJob." + Guid.NewGuid().ToString("N"));

        /// <summary>The dump writes its reports, the game's asset names among them, and ends the game.</summary>
        [Fact]
        public void TheMainMenuDumpWritesItsReportsAndEndsTheGame()
        {
            string temp = NewTemp();
            try
            {
                (string bepInEx, bool quit) = RunExample(temp, "DumpBeimStart = true\nDanachBeenden = true\n", 600);
                Assert.True(quit, "the game did not quit");
                string dump = Path.Combine(bepInEx, "Elvatec_Dump");
                foreach (string report in new[] { "selfcheck.txt", "foods.csv", "recipes.csv", "stations.txt", "Inhalte.md" })
                    Assert.True(File.Exists(Path.Combine(dump, report)), report + " missing");
                // The asset names: every prefab of the game, as its bundles list them.
                var assets = new HashSet<string>(File.ReadAllLines(Path.Combine(dump, "assetnames.txt")));
                Assert.Subset(assets, GamePrefabs.List.SelectMany(k => k.Names.Split(' ')).Select(n => n.Split(':')[0]).ToHashSet());
            }
            finally { Directory.Delete(temp, true); }
        }

        [Fact]
        public void TheWorldTestRunsFromTheMenuToItsReportAndEndsTheGame()
        {
            string temp = NewTemp();
            try
            {
                (string bepInEx, bool quit) = RunExample(temp, "WeltTest = true\n", 1500);
                Assert.True(quit, "the game did not quit");
                string report = File.ReadAllText(Path.Combine(bepInEx, "Elvatec_Dump", "welt", "weltcheck.txt"));
                Assert.StartsWith("Welttest: ", report);
                Assert.Contains("Welt 'ElvatecTest'", report);
                Assert.DoesNotContain("abgestürzt", report);
            }
            finally { Directory.Delete(temp, true); }
        }
    }
}
