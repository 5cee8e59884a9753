using UnityEngine;

namespace Elvatec.Content
{
    // Places a detail by its habitat rule once it has spawned:
    //  - trunk rules: moved onto a tree and bound to it; when the tree is gone, the detail
    //    drops what it holds and removes itself
    //  - otherwise: moved onto its ground spot
    // When no spot is found, the detail is kept where it is with the rule's KeepChance, or
    // removed. The state rides on the KM_habitat ZDO integer.

    internal sealed class HabitatSnap : MonoBehaviour
    {
        /// <summary>
        /// 0, the ZDO default, means not yet settled.
        /// </summary>
        public const int Ground = 1, Trunk = 2;
        private const float TreeCheckSeconds = 5f;
        private static readonly int StateKey = "KM_habitat".GetStableHashCode();

        private ZNetView nview;
        private TreeBase tree;
        private int misses;

        public static int StateOf(GameObject go)
        {
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            return view && view.IsValid() ? view.GetZDO().GetInt(StateKey) : 0;
        }

        private void Awake()
        {
            // Only details spawned during the vegetation pass are queued for settling.
            if (Habitat.InVegetationPass) Habitat.Pending.Add(this);
        }

        private void Start()
        {
            nview = GetComponent<ZNetView>();
            // A trunk state survives reloads; the tree watch starts again from the saved state.
            if (nview && nview.IsValid() && nview.GetZDO().GetInt(StateKey) == Trunk)
                WatchTree();
        }

        // Owner only, and only once: a detail that already has a state is left alone.
        internal void Settle()
        {
            nview = GetComponent<ZNetView>();
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            string name = Utils.GetPrefabName(gameObject);
            if (zdo.GetInt(StateKey) != 0 || !Habitat.TryGetRule(name, out HabitatRule rule)) return;

            if (HabitatPlacer.TryPlace(rule, transform.position,
                out Vector3 position, out Quaternion rotation, out TreeBase bond))
            {
                transform.SetPositionAndRotation(position, rotation);
                zdo.SetPosition(position);
                zdo.SetRotation(rotation);
                bool onTree = rule.Kind == HabitatKind.TreeTrunk;
                zdo.Set(StateKey, onTree ? Trunk : Ground);
                // The bond found here saves the first search; after a reload CheckTree searches
                // again.
                tree = onTree ? bond : null; // re-resolved in CheckTree
                // The second argument is the outcome: 0 placed, 1 kept in place, 2 removed.
                Habitat.Count(name, 0);
                return;
            }
            if (Random.value < rule.KeepChance)
            {
                zdo.Set(StateKey, Ground);
                Habitat.Count(name, 1);
                return;
            }
            Habitat.Count(name, 2);
            ZNetScene.instance.Destroy(gameObject);
        }

        private void WatchTree()
        {
            StaticPhysics physics = GetComponent<StaticPhysics>();
            // Held on the trunk; falling would pull it off the tree.
            if (physics) physics.m_fall = false;
            Pickable pickable = GetComponent<Pickable>();
            if (pickable) pickable.m_spawnOffsetLocalTransform = true;
            InvokeRepeating(nameof(CheckTree), Random.Range(5f, 10f), TreeCheckSeconds);
        }

        // The bond is a live radius search, not a stored reference. Two failed searches in a row
        // with the area loaded mean the tree is gone.
        internal void CheckTree()
        {
            // While the found tree exists no further searches run; once it is destroyed, the
            // Unity null check fails and the search runs again.
            if (tree || !nview || !nview.IsValid() || !nview.IsOwner()) return;
            if (!ZNetScene.instance || !ZNetScene.instance.IsAreaReady(transform.position))
            {
                misses = 0; // earlier misses prove nothing about an area that was not loaded
                return;
            }
            tree = HabitatPlacer.TreeAt(transform.position);
            if (tree)
            {
                misses = 0;
                return;
            }
            if (++misses >= 2) Fall();
        }

        // Drops what it holds where it stands and removes itself.
        private void Fall()
        {
            CancelInvoke(nameof(CheckTree));
            Pickable pickable = GetComponent<Pickable>();
            // Only an unpicked, enabled pickable drops its items, at least one of them.
            if (pickable && pickable.m_itemPrefab && !pickable.GetPicked() && pickable.GetEnabled == 1)
                pickable.Drop(pickable.m_itemPrefab, 0, Mathf.Max(1, pickable.m_amount));
            Container container = GetComponent<Container>();
            if (container && container.GetInventory() != null) container.DropAllItems();
            nview.Destroy();
        }
    }
}
