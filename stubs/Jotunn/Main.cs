// Stand-in for the modding library's (Jotunn) main class: its GUID and the stand-in's game-start entry.
//
// Game-start entry: Jotunn.Main.GameStarted() — the stand-in game calls it at its start, once its prefabs exist and
// ObjectDB.instance and ZNetScene.instance are awake (Localization.instance, ZoneSystem.instance and a Terminal may
// exist; what is missing is skipped). It does, in the game's order:
//   1. the first time only: raises PrefabManager.OnVanillaPrefabsAvailable (the plug-in adds its content there);
//   2. registers every prefab that the managers keep with ZNetScene;
//   3. puts items, status effects and recipes into ObjectDB and conversions into the station prefabs, then
//      ObjectDB.UpdateRegisters();
//   4. puts pieces into their piece tables (station and ingredients looked up now);
//   5. creatures' spawn entries into the live spawn systems, vegetation into the ZoneSystem;
//   6. translations into the game's Localization (they also go in as soon as they are added), console commands into
//      the game's Terminal (after the first start, they go in as soon as they are added);
//   7. raises ItemManager.OnItemsRegistered, ItemManager.OnItemsRegisteredFejd, PrefabManager.OnPrefabsRegistered.
// It may be called again (e.g. when a world with its ZoneSystem and SpawnSystems is made after the first call): steps 2–7
// run again and skip what is already in; only spawn systems and a ZoneSystem alive at a call get the mod's entries.
// An exception in one step or one event handler is logged and does not stop the others.
using System;
using Jotunn.Managers;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn.standin";

        private static bool vanillaPrefabsRaised;

        /// <summary>True once GameStarted ran; console commands added later go in at once.</summary>
        internal static bool Started { get; private set; }

        /// <summary>The stand-in game calls this at its start (see the top of this file).</summary>
        public static void GameStarted()
        {
            if (!vanillaPrefabsRaised)
            {
                vanillaPrefabsRaised = true;
                PrefabManager.RaiseVanillaPrefabsAvailable();
            }
            Step("prefabs", PrefabManager.Instance.RegisterAll);
            Step("items", ItemManager.Instance.RegisterAll);
            Step("pieces", PieceManager.Instance.RegisterAll);
            Step("creatures", CreatureManager.Instance.RegisterAll);
            Step("vegetation", ZoneManager.Instance.RegisterAll);
            Started = true;
            Step("translations", LocalizationManager.Instance.RegisterAll);
            Step("commands", CommandManager.Instance.RegisterAll);
            ItemManager.RaiseItemsRegistered();
            PrefabManager.RaisePrefabsRegistered();
        }

        private static void Step(string what, Action step)
        {
            try { step(); }
            catch (Exception e) { Logger.LogError($"Jotunn: registering {what} failed: {e}"); }
        }

        /// <summary>Calls each handler of the event; one that throws is logged and the others still run.</summary>
        internal static void SafeInvoke(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Logger.LogError($"Jotunn: a handler of {name} failed: {e}"); }
            }
        }
    }
}
