/*
 * Hooks world generation so habitat finds are placed along with it. Around
 * ZoneSystem.PlaceVegetation, a prefix opens the habitat pass and a postfix settles pending snaps
 * with a seed for each zone. A finalizer closes the pass even when an exception is thrown.
 * DungeonGenerator.Generate arms a flag and records the spawn mode, which the Save prefix consumes
 * to place dungeon finds. SpawnLocation places a larder in troll caves.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Elvatec.Content;

[HarmonyPatch]
internal static class HabitatPatches
{
    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    [HarmonyPrefix]
    private static void VegetationStart()
    {
        Habitat.BeginPass();
    }

    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    [HarmonyPostfix]
    private static void VegetationPlaced(Vector2s zoneID)
    {
        // Seed je Zone, nicht je Welt: derselbe Anlass erzeugt in jeder Zone ein
        // eigenes Ergebnis.
        int worldSeed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
        // Example: world seed 1000 and zone (2, −1) give 1000 + 8542 − 9187 + 77123 = 77478. The
        // int sum wraps on overflow in the default unchecked context.
        Habitat.SettlePending(
            worldSeed + zoneID.x * 4271 + zoneID.y * 9187 + 77123);
    }

    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    [HarmonyFinalizer]
    private static void VegetationEnd()
    {
        Habitat.EndPass();
    }

    [HarmonyPatch(typeof(DungeonGenerator), "Generate", typeof(int), typeof(ZoneSystem.SpawnMode))]
    [HarmonyPrefix]
    private static void DungeonStart(ZoneSystem.SpawnMode mode)
    {
        generating = true;
        dungeonMode = mode;
    }

    [HarmonyPatch(typeof(DungeonGenerator), "Generate", typeof(int), typeof(ZoneSystem.SpawnMode))]
    [HarmonyFinalizer]
    private static void DungeonEnd()
    {
        generating = false;
    }

    [HarmonyPatch(typeof(DungeonGenerator), "Save")]
    [HarmonyPrefix]
    private static void DungeonRoomsPlaced(DungeonGenerator __instance)
    {
        // Only the first Save after a Generate acts, because clearing the flag stops any repeat
        // placement.
        if (!generating)
        {
            return;
        }

        generating = false;
        try
        {
            // Only the Dungeon algorithm passes its themes. Other algorithms pass theme 0.
            Room.Theme theme = __instance.m_algorithm == DungeonGenerator.Algorithm.Dungeon
                ? __instance.m_themes
                : (Room.Theme)0;
            HabitatFinds.PlaceInDungeon(theme, DungeonGenerator.m_placedRooms, dungeonMode);
        }
        catch (Exception exception)
        {
            Jotunn.Logger.LogWarning($"Gewölbe-Funde fehlgeschlagen: {exception}");
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
    [HarmonyPostfix]
    private static void LocationSpawned(ZoneSystem.ZoneLocation location,
        int seed, Vector3 pos, Quaternion rot, ZoneSystem.SpawnMode mode)
    {
        // Skipped in Client spawn mode, for a null location and for anything other than a troll
        // cave.
        if (mode == ZoneSystem.SpawnMode.Client || location == null || !HabitatFinds.IsTrollCave(location))
        {
            return;
        }

        UnityEngine.Random.State before = UnityEngine.Random.state;
        // Reseeding from the location seed makes the larder repeatable for the same seed. The
        // caller's Random state is restored in finally.
        UnityEngine.Random.InitState(seed + 7919);
        try
        {
            HabitatFinds.PlaceLarder(location, pos, rot, mode);
        }
        catch (Exception exception)
        {
            Jotunn.Logger.LogWarning($"Troll-Vorrat fehlgeschlagen: {exception}");
        }
        finally
        {
            UnityEngine.Random.state = before;
        }
    }

    /// <summary>
    /// Set by the Generate prefix and cleared by the first Save or by the finalizer.
    /// </summary>
    private static bool generating;
    private static ZoneSystem.SpawnMode dungeonMode;
}
