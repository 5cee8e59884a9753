// Stand-in for the game's start (its boot scene and world load): the stand-in's host hook.
//
// HOST HOOK, four entries, called by the host program (the example, the tests) in this order:
//   1. GameStart.Prefabs(): the game's own prefabs (GamePrefabs, B_Prefabs.cs) are made under an inactive holder; then
//      one object "_GameMain" wakes with ZNet, ZNetScene (m_prefabs: every prefab with a ZNetView, the others in
//      m_nonNetViewPrefabs), ObjectDB (m_items: every prefab with an ItemDrop, m_StatusEffects: the game's status
//      effects, m_recipes: the game's recipes) and the console (Terminal); the asset bundle runtime lists each prefab
//      under its path ("Assets/Prefabs/<name>.prefab", SoftReferenceableAssets.Runtime.s_assetPaths).
//   2. GameStart.Menu(): the main menu as the game shows it at boot ("_Menu" with FejdStartup).
//   -- the host then calls Jotunn.Main.GameStarted() (the modding library's start; the game cannot name it) --
//   3. GameStart.World(), when the menu asks for the main scene (FejdStartup.OnLoadMainScene, the host loads it): the
//      world the menu chose (ZNet.SetServer), else one named "StandIn"; WorldGenerator.instance for it; the menu goes;
//      the world's clock (ZNet) starts at the beginning of day 1, as a new world's;
//      "_World" wakes with ZoneSystem (m_locations: the game's locations), EnvMan (with the game's weathers,
//      GameEnvironments in B_Env.cs), RandEventSystem, MessageHud and Game (Game.instance), and the game's screens:
//      InventoryGui (crafting), StoreGui (the shop), Minimap (pins), Chat (speech bubbles), Hud (build menu) and
//      Tutorial (with the raven prefab "Ravens"); ZoneSystem's m_vegetation holds the game's trees and rocks
//      (GameVegetation in B_World.cs); its child "_Ground" is the flat ground as physics queries meet it (a wide box on
//      the "terrain" layer, its top at the ground level), west of the coast "_SeaFloor" below the water level, in the
//      far north "_Plateau" above the ground (ZoneSystem.m_plateauZ, m_plateauLevel), on the Mountain a "_Terrace" for
//      each of ZoneSystem.m_terraces; its child "_Spawns" holds the SpawnSystem with the world's spawn list (the game's
//      creatures in their biomes, GameSpawns in B_World.cs).
//   4. GameStart.LocalPlayer(): the local player (Player.m_localPlayer), a copy of the "Player" prefab with its
//      Inventory, SEMan and Skills, standing on the ground at the world's origin.
// The biomes: the Meadows around the origin (|x|, |z| below 20 km); a row of blocks 4 km wide from x = 20 km eastwards,
// each from z = -20 km to 20 km: Black Forest, Swamp, Mountain (two terraces: x 28–30 km 75 m above the water, 30–32 km
// 120 m), Plains, Mistlands; the Ashlands south of z = -30 km, the Deep North north of z = 30 km (a shore 1 km wide, then
// a plateau 20 m higher); the Ocean west of the coast.
// The sea: "_Ground" reaches east from the coast (ZoneSystem.m_coastX); west of it lies the sea, its floor "_SeaFloor" (a
// box like the ground, its top below the water level), its biome Ocean; FishSpawner (A_Fishing.cs) on "_World" keeps
// fish in the water near the players.
// Game.Start and the Start of every object run on the first UnityEngine.PlayerLoop.Step(...) the host makes.
// Each entry runs once; a second call returns what the first made.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The start of the stand-in game (see the top of this file).</summary>
public static class GameStart
{
    /// <summary>The object with ZNet, ZNetScene, ObjectDB and the Terminal.</summary>
    public static GameObject Main { get; private set; }

    /// <summary>The object with the world's systems and Game.</summary>
    public static GameObject WorldObject { get; private set; }

    /// <summary>The console that typed lines go to.</summary>
    public static Terminal Console => Main ? Main.GetComponent<Terminal>() : null;

    /// <summary>Makes the game's prefabs and wakes ZNet, ZNetScene, ObjectDB and the Terminal.</summary>
    public static GameObject Prefabs()
    {
        if (Main)
        {
            return Main;
        }
        List<GameObject> prefabs = GamePrefabs.Make();
        Main = new GameObject("_GameMain");
        Main.SetActive(false);
        Object.DontDestroyOnLoad(Main);
        Main.AddComponent<ZNet>();
        ZNetScene scene = Main.AddComponent<ZNetScene>();
        ObjectDB db = Main.AddComponent<ObjectDB>();
        Main.AddComponent<Terminal>();
        foreach (GameObject prefab in prefabs)
        {
            (prefab.GetComponent<ZNetView>() ? scene.m_prefabs : scene.m_nonNetViewPrefabs).Add(prefab);
            if (prefab.GetComponent<ItemDrop>())
            {
                db.m_items.Add(prefab);
            }
            SoftReferenceableAssets.Runtime.s_assetPaths["Assets/Prefabs/" + prefab.name + ".prefab"] =
                new SoftReferenceableAssets.SoftReference<GameObject>(prefab).m_assetID;
        }
        db.m_StatusEffects.AddRange(GamePrefabs.StatusEffects);
        db.m_recipes.AddRange(GamePrefabs.Recipes);
        Main.SetActive(true);
        return Main;
    }

    /// <summary>The main menu (FejdStartup) as the game shows it at boot, before any world.</summary>
    public static FejdStartup Menu()
    {
        return FejdStartup.instance ? FejdStartup.instance : new GameObject("_Menu").AddComponent<FejdStartup>();
    }

    /// <summary>How far the ground reaches (across, and down from its top).</summary>
    public const float GroundWidth = 100000f, GroundDepth = 100f;

    /// <summary>Makes the world's systems, the ground and Game.</summary>
    public static GameObject World()
    {
        if (WorldObject)
        {
            return WorldObject;
        }
        // The world the menu chose (SetServer), else the stand-in's own; the menu scene goes.
        World world = ZNet.ChosenWorld ?? new World("StandIn", "StandIn");
        ZNet.SetServer(true, false, false, world.m_name, string.Empty, world);
        if (FejdStartup.instance)
        {
            Object.Destroy(FejdStartup.instance.gameObject);
        }
        WorldGenerator.instance = new WorldGenerator(world);
        WorldObject = new GameObject("_World");
        WorldObject.SetActive(false);
        ZoneSystem zones = WorldObject.AddComponent<ZoneSystem>();
        zones.m_locations.AddRange(GamePrefabs.Locations);
        GameVegetation.Fill(zones);
        Ground("_Ground", zones.m_coastX, GroundWidth / 2f, zones.m_groundLevel);
        Ground("_SeaFloor", -GroundWidth / 2f, zones.m_coastX, zones.m_seaFloor);
        Ground("_Plateau", zones.m_coastX, GroundWidth / 2f, zones.m_plateauLevel, zones.m_plateauZ);
        foreach (var terrace in zones.m_terraces)
        {
            Ground("_Terrace", terrace.MinX, terrace.MaxX, terrace.Top, terrace.MinZ, terrace.MaxZ);
        }
        // The biomes (the last area that holds a point wins; elsewhere the Meadows, around the origin): a row of blocks
        // east of the Meadows, the Ashlands far south, the Deep North far north, the Ocean west of the coast.
        const float edge = GroundWidth / 2f;
        Area(Heightmap.Biome.BlackForest, 20000f, -20000f, 24000f, 20000f);
        Area(Heightmap.Biome.Swamp, 24000f, -20000f, 28000f, 20000f);
        Area(Heightmap.Biome.Mountain, 28000f, -20000f, 32000f, 20000f);
        Area(Heightmap.Biome.Plains, 32000f, -20000f, 36000f, 20000f);
        Area(Heightmap.Biome.Mistlands, 36000f, -20000f, 40000f, 20000f);
        Area(Heightmap.Biome.AshLands, -edge, -edge, edge, WorldGenerator.AshlandsNorthEdge);
        Area(Heightmap.Biome.DeepNorth, -edge, WorldGenerator.DeepNorthSouthEdge, edge, edge);
        Area(Heightmap.Biome.Ocean, -edge, -edge, zones.m_coastX, edge);
        WorldObject.AddComponent<FishSpawner>();
        EnvMan env = WorldObject.AddComponent<EnvMan>();
        GameEnvironments.Fill(env);
        // The world's clock: a new world begins with its day 1 (the days count from 0), whatever time the menu took.
        ZNet.instance.SetNetTime(env.m_dayLengthSec);
        WorldObject.AddComponent<RandEventSystem>();
        var spawns = new GameObject("_Spawns");
        spawns.transform.SetParent(WorldObject.transform, false);
        spawns.AddComponent<SpawnSystem>().m_spawnLists.Add(GameSpawns.Make(spawns));
        WorldObject.AddComponent<MessageHud>();
        WorldObject.AddComponent<InventoryGui>();
        WorldObject.AddComponent<StoreGui>();
        WorldObject.AddComponent<Minimap>();
        WorldObject.AddComponent<Chat>();
        WorldObject.AddComponent<Hud>();
        WorldObject.AddComponent<Tutorial>().m_ravenPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Ravens") : null;
        WorldObject.AddComponent<Game>();
        WorldObject.SetActive(true);
        return WorldObject;
    }

    /// <summary>A rectangle of the world (x and z from min to max) in the biome.</summary>
    private static void Area(Heightmap.Biome biome, float minX, float minZ, float maxX, float maxZ)
    {
        WorldGenerator.instance.m_areas.Add(new WorldGenerator.BiomeArea
        {
            m_biome = biome, m_minX = minX, m_minZ = minZ, m_maxX = maxX, m_maxZ = maxZ
        });
    }

    /// <summary>A stretch of ground from west to east (x), from south to north (z, else from the world's southern edge to
    /// its northern edge), its top at the height.</summary>
    private static void Ground(string name, float fromX, float toX, float top, float fromZ = -GroundWidth / 2f,
        float toZ = GroundWidth / 2f)
    {
        var ground = new GameObject(name) { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.SetParent(WorldObject.transform, false);
        ground.AddComponent<Heightmap>();
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(toX - fromX, GroundDepth, toZ - fromZ);
        box.center = new Vector3((fromX + toX) / 2f, top - GroundDepth / 2f, (fromZ + toZ) / 2f);
    }

    /// <summary>Makes the local player (after the modding library's start).</summary>
    public static Player LocalPlayer()
    {
        if (Player.m_localPlayer)
        {
            return Player.m_localPlayer;
        }
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        GameObject go = Object.Instantiate(prefab, new Vector3(0f, ZoneSystem.instance.m_groundLevel, 0f), Quaternion.identity);
        Player.m_localPlayer = go.GetComponent<Player>();
        return Player.m_localPlayer;
    }
}
