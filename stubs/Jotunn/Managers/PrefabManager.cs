// Stand-in for the modding library's (Jotunn) PrefabManager: only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps the mod's prefabs (added directly or through the other managers) and finds prefabs by name: the mod's own
    /// first, then the game's (ZNetScene, ObjectDB, loaded objects). Clones live under an inactive holder object, so
    /// they stay prefabs (no Awake) until the game instantiates them. At the game's start (Main.GameStarted) every
    /// kept prefab is registered with ZNetScene.
    /// </summary>
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once, when the game's prefabs exist and before the managers put the mod's content in.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Raised at each game start after the mod's prefabs were registered with ZNetScene.</summary>
        public static event Action OnPrefabsRegistered;

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private readonly List<GameObject> order = new List<GameObject>();
        private GameObject holder;

        private PrefabManager() { }

        /// <summary>Inactive parent of the clones and the mod's own prefab objects.</summary>
        internal Transform Container
        {
            get
            {
                if (!holder)
                {
                    holder = new GameObject("Jotunn prefabs");
                    holder.SetActive(false);
                    Object.DontDestroyOnLoad(holder);
                }
                return holder.transform;
            }
        }

        /// <summary>A prefab by name: the mod's own, else the game's; null if none.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (prefabs.TryGetValue(name, out var own) && own) return own;
            return Cache.GetPrefab<GameObject>(name);
        }

        /// <summary>A copy of the named prefab, renamed; null if there is no such prefab. The copy is not added.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            return CreateClonedPrefab(name, GetPrefab(baseName));
        }

        /// <summary>A copy of the prefab, renamed; null if the prefab is null. The copy is not added.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab || string.IsNullOrEmpty(name)) return null;
            var clone = Object.Instantiate(prefab, Container);
            clone.name = name;
            return clone;
        }

        /// <summary>Keeps a prefab of the mod; it is registered with ZNetScene at the game's start.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (!prefab)
            {
                Logger.LogWarning("PrefabManager: null prefab not added");
                return;
            }
            if (prefabs.TryGetValue(prefab.name, out var existing) && existing)
            {
                if (existing != prefab) Logger.LogWarning($"PrefabManager: a prefab named {prefab.name} was already added");
                return;
            }
            prefabs[prefab.name] = prefab;
            order.Add(prefab);
        }

        /// <summary>Registers a prefab with the live ZNetScene at once (nothing without one).</summary>
        public void RegisterToZNetScene(GameObject gameObject)
        {
            var scene = ZNetScene.instance;
            if (!scene || !gameObject) return;
            var existing = scene.GetPrefab(gameObject.name);
            if (existing == gameObject) return;
            if (existing)
            {
                Logger.LogWarning($"PrefabManager: ZNetScene already has a prefab named {gameObject.name}");
                return;
            }
            scene.AddPrefab(gameObject);
        }

        internal void RegisterAll()
        {
            foreach (var prefab in order.ToList())
                if (prefab) RegisterToZNetScene(prefab);
        }

        internal static void RaiseVanillaPrefabsAvailable() => Main.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        internal static void RaisePrefabsRegistered() => Main.SafeInvoke(OnPrefabsRegistered, nameof(OnPrefabsRegistered));

        /// <summary>
        /// Finds the game's objects by name: ZNetScene's prefabs, ObjectDB's items, then every loaded object (top-level
        /// objects first).
        /// </summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                if (string.IsNullOrEmpty(name)) return null;
                if (typeof(T) == typeof(GameObject) || typeof(Component).IsAssignableFrom(typeof(T)))
                {
                    var found = FindGameObject(name);
                    if (found)
                    {
                        if (found is T asT) return asT;
                        var component = found.GetComponent(typeof(T)) as T;
                        if (component) return component;
                    }
                }
                T any = null;
                foreach (var candidate in Resources.FindObjectsOfTypeAll<T>())
                {
                    if (!candidate || candidate.name != name) continue;
                    if (IsTopLevel(candidate)) return candidate;
                    if (!any) any = candidate;
                }
                return any;
            }

            /// <summary>A root object or a direct child of an inactive root (a prefab holder), not a part of a prefab.</summary>
            private static bool IsTopLevel(Object candidate)
            {
                var go = candidate as GameObject ?? (candidate as Component)?.gameObject;
                if (!go) return true;
                var parent = go.transform.parent;
                return !parent || (!parent.parent && !parent.gameObject.activeSelf);
            }

            private static GameObject FindGameObject(string name)
            {
                var scene = ZNetScene.instance;
                var prefab = scene ? scene.GetPrefab(name) : null;
                if (prefab) return prefab;
                var db = ObjectDB.instance;
                return db ? db.GetItemPrefab(name) : null;
            }
        }
    }
}
