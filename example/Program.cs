// The host of the stand-in game: loads the plug-in as the loader does, starts the game at its main menu, and loads
// the world with a local player when the menu asks for it. Then it runs the console: every line of standard input
// goes to the game's Terminal (the first line starts the world from the menu, as a player would), and what the
// console writes is printed (the logs print themselves). At the end of input, frames go on while the plug-in's
// coroutines run (the Dev dump, the world test); the host ends when the game quits or nothing runs any more.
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
            while (!Application.isQuitting && (line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Play();
                Console.WriteLine("$ " + line);
                GameStart.Console.TryRunCommand(line);
                Steps(5);
            }
            while (!Application.isQuitting && PlayerLoop.Busy) Steps(1);
            if (Application.isQuitting) Console.WriteLine("The game quit.");
        }

        /// <summary>The host's start, also used by the tests: loader, game, the main menu, content.</summary>
        public static void Start(string bepInExRoot)
        {
            // The loader's folder (configs) lives outside the repository, so it stays clean.
            Paths.BepInExRootPath = bepInExRoot;
            Chainloader.LoadPlugin(typeof(ElvatecPlugin));   // Awake: config, content hooks, patches
            GameStart.Prefabs();                              // the game's prefabs, ZNetScene, ObjectDB, Terminal
            GameStart.Menu();                                 // the main menu, as at boot
            Jotunn.Main.GameStarted();                        // the mod's content goes into the game
            FejdStartup.OnLoadMainScene += LoadWorld;         // the menu's start button loads the world
            Steps(10);
        }

        /// <summary>Starts the world from the main menu, as a player does, unless it is there already.</summary>
        public static void Play()
        {
            if (Player.m_localPlayer) return;
            FejdStartup.instance.LoadMainScene();
            Steps(10);
        }

        private static void LoadWorld()
        {
            GameStart.World();                                // ZoneSystem, EnvMan, spawn system, Game
            Jotunn.Main.GameStarted();                        // the mod's vegetation and spawns into the live world
            GameStart.LocalPlayer();                          // the local player
        }

        public static void Steps(int frames)
        {
            for (int i = 0; i < frames; i++) PlayerLoop.Step(Frame);
        }
    }
}
