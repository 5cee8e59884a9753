using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elvatec.Tests
{
    /// <summary>
    /// The little world state a rules test sets up, undone in reverse order when the test ends. What a started game
    /// already holds (the zone system, the object database, the clock) is used and put back as it was, not replaced,
    /// so these tests run alike with and without the shared game start.
    /// </summary>
    internal sealed class RulesStage : IDisposable
    {
        private readonly List<Action> undo = new List<Action>();

        public RulesStage() => Host.Start();

        /// <summary>Runs <paramref name="action"/> when the stage is torn down.</summary>
        public void Later(Action action) => undo.Add(action);

        /// <summary>A new object with the component; Awake runs, and the object goes again at the end.</summary>
        public T Make<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            undo.Add(() => Object.DestroyImmediate(go));
            return go.AddComponent<T>();
        }

        public ZoneSystem Zones() => ZoneSystem.instance ? ZoneSystem.instance : Make<ZoneSystem>("rules zones");

        public ObjectDB Db() => ObjectDB.instance ? ObjectDB.instance : Make<ObjectDB>("rules objectdb");

        public ZNet Net() => ZNet.instance ? ZNet.instance : Make<ZNet>("rules znet");

        /// <summary>Sets or clears a global key for the test and restores its old state afterwards.</summary>
        public void GlobalKey(string key, bool on)
        {
            ZoneSystem zones = Zones();
            bool was = zones.GetGlobalKey(key);
            undo.Add(() =>
            {
                if (!ZoneSystem.instance) return;
                if (was) ZoneSystem.instance.SetGlobalKey(key);
                else ZoneSystem.instance.RemoveGlobalKey(key);
            });
            if (on) zones.SetGlobalKey(key);
            else zones.RemoveGlobalKey(key);
        }

        /// <summary>A world generator of the test's own, with the given biome areas; the old one comes back after.</summary>
        public WorldGenerator World(params WorldGenerator.BiomeArea[] areas)
        {
            WorldGenerator before = WorldGenerator.instance;
            var world = new WorldGenerator(0);
            world.m_areas.AddRange(areas);
            WorldGenerator.instance = world;
            undo.Add(() => WorldGenerator.instance = before);
            return world;
        }

        public static WorldGenerator.BiomeArea Area(Heightmap.Biome biome, float minX, float minZ, float maxX, float maxZ) =>
            new WorldGenerator.BiomeArea { m_biome = biome, m_minX = minX, m_minZ = minZ, m_maxX = maxX, m_maxZ = maxZ };

        /// <summary>An item prefab (not registered anywhere) with its shared name.</summary>
        public ItemDrop Item(string name)
        {
            ItemDrop drop = Make<ItemDrop>(name);
            drop.m_itemData.m_shared.m_name = "$" + name.ToLowerInvariant();
            return drop;
        }

        public void Dispose()
        {
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            undo.Clear();
        }
    }
}
