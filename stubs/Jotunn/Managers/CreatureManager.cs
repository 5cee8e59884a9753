// Stand-in for the modding library's (Jotunn) CreatureManager: only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps the mod's creatures; at the game's start their prefabs go into ZNetScene and their spawn entries into a
    /// spawn list of the mod that every live SpawnSystem gets.
    /// </summary>
    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();

        private readonly List<CustomCreature> creatures = new List<CustomCreature>();
        private SpawnSystemList spawnList;

        private CreatureManager() { }

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature == null || !customCreature.Prefab) return false;
            if (creatures.Any(c => c.Prefab && c.Prefab.name == customCreature.Prefab.name))
            {
                Logger.LogWarning($"CreatureManager: creature {customCreature} was already added");
                return false;
            }
            creatures.Add(customCreature);
            PrefabManager.Instance.AddPrefab(customCreature.Prefab);
            return true;
        }

        /// <summary>A creature prefab by name: the mod's own, else a game prefab with a Character; null if none.</summary>
        public GameObject GetCreaturePrefab(string name)
        {
            var own = creatures.FirstOrDefault(c => c.Prefab && c.Prefab.name == name);
            if (own != null) return own.Prefab;
            var prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab && prefab.GetComponent<Character>() ? prefab : null;
        }

        internal void RegisterAll()
        {
            if (!spawnList)
            {
                var holder = new GameObject("Jotunn spawns");
                holder.transform.SetParent(PrefabManager.Instance.Container, false);
                spawnList = holder.AddComponent<SpawnSystemList>();
                spawnList.m_spawners = new List<SpawnSystem.SpawnData>();
            }
            foreach (var spawn in creatures.SelectMany(c => c.Spawns))
                if (spawn != null && !spawnList.m_spawners.Contains(spawn))
                    spawnList.m_spawners.Add(spawn);
            foreach (var system in SpawnSystem.m_instances)
                if (system && !system.m_spawnLists.Contains(spawnList))
                    system.m_spawnLists.Add(spawnList);
        }
    }
}
