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
    public static class Program
    {
        private const float Frame = 1f / 30f;

        private static void Main()
        {
            Terminal.OnLineAdded += line => Console.WriteLine("> " + line);
            Start(Path.Combine(Path.GetTempPath(), "Elvatec.Example", "BepInEx"));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("$ " + line);
                GameStart.Console.TryRunCommand(line);
                Steps(5);
            }
        }

        /// <summary>The host's start, also used by the tests: loader, game, world, content, local player.</summary>
        public static void Start(string bepInExRoot)
        {
            // The loader's folder (configs) lives outside the repository, so it stays clean.
            Paths.BepInExRootPath = bepInExRoot;
            Chainloader.LoadPlugin(typeof(ElvatecPlugin));   // Awake: config, content hooks, patches
            GameStart.Prefabs();                              // the game's prefabs, ZNetScene, ObjectDB, Terminal
            GameStart.World();                                // ZoneSystem, EnvMan, spawn system, Game
            Jotunn.Main.GameStarted();                        // the mod's content goes into the game
            GameStart.LocalPlayer();                          // the local player
            Steps(10);
        }

        public static void Steps(int frames)
        {
            for (int i = 0; i < frames; i++) PlayerLoop.Step(Frame);
        }
    }
}
