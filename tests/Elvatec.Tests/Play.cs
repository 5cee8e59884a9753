using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Elvatec.Tests
{
    /// <summary>
    /// What the tests that play the game do again and again: move the local player, place the game's prefabs, give and
    /// hold items, aim, let time pass; each undone (through the stage) when the test ends. The test classes take these
    /// in with <c>using static</c>; a class's own helper of the same name comes first.
    /// </summary>
    internal static class Play
    {
        public static Player Me => Player.m_localPlayer;

        // ---- Where the player stands ----

        /// <summary>Moves the local player to an empty spot of the test's own (back afterwards).</summary>
        public static Vector3 Spot(RulesStage stage, float x, float z = 9000f)
        {
            Vector3 before = Me.transform.position;
            stage.Later(() => Me.transform.position = before);
            var spot = new Vector3(x, before.y, z);
            Me.transform.position = spot;
            return spot;
        }

        /// <summary>Moves the local player to an empty spot of the test's own, looking along +z (both back afterwards).</summary>
        public static Vector3 SpotLookingAhead(RulesStage stage, float x, float z)
        {
            Vector3 before = Me.transform.position;
            Vector3 look = Me.m_lookDir;
            stage.Later(() =>
            {
                Me.transform.position = before;
                Me.SetLookDir(look);
            });
            var spot = new Vector3(x, before.y, z);
            Me.transform.position = spot;
            Me.SetLookDir(Vector3.forward);
            // A while to catch breath after what the tests before did.
            PlayerLoop.Step(10f);
            return spot;
        }

        /// <summary>Moves the local player to a spot of the test's own, looking along the direction (back afterwards).</summary>
        public static Vector3 Spot(RulesStage stage, Vector3 spot, Vector3 look)
        {
            Vector3 before = Me.transform.position;
            Quaternion turned = Me.transform.rotation;
            Vector3 looked = Me.m_lookDir;
            stage.Later(() =>
            {
                Me.transform.position = before;
                Me.transform.rotation = turned;
                Me.SetLookDir(looked);
            });
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            Me.transform.position = spot;
            Me.transform.rotation = Quaternion.LookRotation(look);
            Me.SetLookDir(look);
            return spot;
        }

        /// <summary>The player turns to look at the object (at the near side of its body) and a frame passes, so it
        /// aims at it; it looks back again when the stage ends.</summary>
        public static void LookAt(RulesStage stage, GameObject go)
        {
            Vector3 before = Me.m_lookDir;
            stage.Later(() => Me.SetLookDir(before));
            Vector3 eye = Me.GetEyePoint();
            Bounds body = go.GetComponentsInChildren<Collider>().First(c => !c.isTrigger).bounds;
            Vector3 near = Vector3.Max(body.min, Vector3.Min(body.max, eye));
            Me.SetLookDir(Vector3.MoveTowards(near, body.center, 0.05f) - eye);
            PlayerLoop.Step(0.02f);
        }

        // ---- What the player has and knows ----

        /// <summary>Takes the named statuses off the player now and when the stage ends.</summary>
        public static void ClearStatuses(RulesStage stage, params string[] names)
        {
            void Clear()
            {
                foreach (string name in names) Me.GetSEMan().RemoveStatusEffect(name.GetStableHashCode(), true);
            }
            Clear();
            stage.Later(Clear);
        }

        /// <summary>What the player knows (recipes and pieces, materials) is as before when the stage ends.</summary>
        public static void KnownAsBefore(RulesStage stage)
        {
            var recipes = new HashSet<string>(Me.m_knownRecipes);
            var materials = new HashSet<string>(Me.m_knownMaterial);
            stage.Later(() =>
            {
                Me.m_knownRecipes.Clear();
                Me.m_knownRecipes.UnionWith(recipes);
                Me.m_knownMaterial.Clear();
                Me.m_knownMaterial.UnionWith(materials);
            });
        }

        // ---- What stands around ----

        /// <summary>An instance of a prefab the game knows (ZNetScene), destroyed when the stage ends.</summary>
        public static GameObject Place(RulesStage stage, string prefab, Vector3 at)
        {
            GameObject template = ZNetScene.instance.GetPrefab(prefab);
            Assert.True(template, prefab + " is not in ZNetScene");
            GameObject go = Object.Instantiate(template, at, Quaternion.identity);
            stage.Later(() => { if (go) Object.DestroyImmediate(go); });
            return go;
        }

        /// <summary>Whatever the test leaves around the point (logs, stumps, drops, effects) goes when the stage ends.</summary>
        public static void CleanUpAround(RulesStage stage, Vector3 center, float radius)
        {
            var before = new HashSet<Transform>(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None));
            stage.Later(() =>
            {
                foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (t && t.parent == null && !before.Contains(t) && Vector3.Distance(t.position, center) < radius)
                        Object.DestroyImmediate(t.gameObject);
            });
        }

        /// <summary>Items the test's own actions left in the world go again when the stage ends.</summary>
        public static void SweepLater(RulesStage stage)
        {
            var before = new HashSet<ItemDrop>(ItemDrop.s_instances);
            stage.Later(() =>
            {
                foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d && !before.Contains(d)).ToList())
                    Object.DestroyImmediate(drop.gameObject);
            });
        }

        // ---- Items ----

        public static ItemDrop GameItem(string id)
        {
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>();
            Assert.True(drop, id + " is not in ObjectDB");
            return drop;
        }

        public static string NameOf(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

        public static int Count(string name) => Me.GetInventory().CountItems(name);

        /// <summary>One of the item into the player's inventory, taken off and out again when the stage ends.</summary>
        public static ItemDrop.ItemData Give(RulesStage stage, string id)
        {
            ItemDrop.ItemData item = Me.GetInventory().AddItem(id, 1, 1, 0, 0L, string.Empty);
            Assert.NotNull(item);
            stage.Later(() =>
            {
                Me.UnequipItem(item, false);
                Me.GetInventory().RemoveItem(item);
            });
            return item;
        }

        /// <summary>Gives the player exactly this many of the item for the test; what they had comes back after.</summary>
        public static void Give(RulesStage stage, string id, int amount)
        {
            ItemDrop drop = GameItem(id);
            ClearFromInventory(stage, id);
            if (amount > 0) Me.GetInventory().AddItem(drop.gameObject, amount);
        }

        /// <summary>Items of the kind put into the player's inventory on top of what it carries; taken off and out
        /// again when the stage ends.</summary>
        public static ItemDrop.ItemData GiveMore(RulesStage stage, string id, int stack = 1, int quality = 1)
        {
            ItemDrop.ItemData item = Me.GetInventory().AddItem(id, stack, quality, 0, 0L, string.Empty);
            Assert.NotNull(item);
            string name = item.m_shared.m_name;
            int had = Count(name) - stack;
            stage.Later(() =>
            {
                Me.UnequipItem(item, false);
                int extra = Count(name) - had;
                if (extra > 0) Me.GetInventory().RemoveItem(name, extra);
            });
            return item;
        }

        /// <summary>Takes every item of the name out of the player's inventory for the test and gives it back after.</summary>
        public static void ClearFromInventory(RulesStage stage, string id)
        {
            Inventory inventory = Me.GetInventory();
            ItemDrop drop = GameItem(id);
            string name = drop.m_itemData.m_shared.m_name;
            int had = inventory.CountItems(name);
            inventory.RemoveItem(name, had);
            stage.Later(() =>
            {
                inventory.RemoveItem(name, inventory.CountItems(name));
                if (had > 0) inventory.AddItem(drop.gameObject, had);
            });
        }

        /// <summary>The player's stack of the item.</summary>
        public static ItemDrop.ItemData Held(string id)
        {
            string name = GameItem(id).m_itemData.m_shared.m_name;
            return Me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == name);
        }

        /// <summary>Takes up the item and holds it, as a player does from the inventory.</summary>
        public static void Hold(ItemDrop.ItemData item)
        {
            Me.UseItem(null, item, true);
            Assert.Same(item, Me.GetCurrentWeapon());
        }

        /// <summary>A blow of the held item on a collider, as a swing makes it: the item's damage, tier, level and skill.</summary>
        public static HitData Blow(ItemDrop.ItemData item, Collider at, Vector3 dir)
        {
            var hit = new HitData
            {
                m_point = at.bounds.center,
                m_dir = dir,
                m_toolTier = (short)item.m_shared.m_toolTier,
                m_itemLevel = (short)item.m_quality,
                m_hitType = HitData.HitType.PlayerHit,
                m_skill = item.m_shared.m_skillType,
                m_hitCollider = at,
            };
            hit.m_damage.Add(item.GetDamage());
            hit.SetAttacker(Me);
            return hit;
        }

        // ---- Time ----

        /// <summary>Game time passes in steps of a second until the condition holds or the time is up.</summary>
        public static void Seconds(float seconds, Func<bool> until = null)
        {
            for (float t = 0f; t < seconds && (until == null || !until()); t += 1f) PlayerLoop.Step(1f);
        }

        /// <summary>Game time passes in frames of the given length.</summary>
        public static void Seconds(float seconds, float frame)
        {
            for (float t = 0f; t < seconds; t += frame) PlayerLoop.Step(frame);
        }
    }
}
