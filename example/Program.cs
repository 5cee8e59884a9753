// The host of the stand-in game: loads the plug-in as the loader does, starts the game and a world with a local
// player, then runs the console: every line of standard input goes to the game's Terminal, and what the console
// writes is printed (the logs print themselves). Ends at the end of input.
// Start: printf 'km_hugin\ndevcommands\nkm_secrets list\n' | dotnet run --project example
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Elvatec.Example
{
    internal static class Program
    {
        private const float Frame = 1f / 30f;

        private static void Main()
        {
            // The loader's folder (configs) lives in the temp folder, so the repository stays clean.
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "Elvatec.Example", "BepInEx");
            Terminal.OnLineAdded += line => Console.WriteLine("> " + line);

            Chainloader.LoadPlugin(typeof(ElvatecPlugin));   // Awake: config, content hooks, patches
            GameStart.Prefabs();                              // the game's prefabs, ZNetScene, ObjectDB, Terminal
            GameStart.World();                                // ZoneSystem, EnvMan, spawn system, Game
            Jotunn.Main.GameStarted();                        // the mod's content goes into the game
            GameStart.LocalPlayer();                          // the local player
            Steps(10);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("$ " + line);
                GameStart.Console.TryRunCommand(line);
                Steps(5);
            }
        }

        private static void Steps(int frames)
        {
            for (int i = 0; i < frames; i++) PlayerLoop.Step(Frame);
        }
    }
}
