using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// Three meads: Wild Hunt and Peace change how often creatures spawn near the drinker,
    /// Andvari's Hoard brings extra coins from kills and chests. The spawn factors of all
    /// players nearby are multiplied – never below a quarter and never above double.
    /// </summary>
    [HarmonyPatch]
    internal static class HuntMeads
    {
        public const string WildHunt = "KM_SE_MeadWildHunt";
        public const string Peace = "KM_SE_MeadPeace";
        public const string Andvari = "KM_SE_MeadAndvari";
        public const float CoinChance = 0.5f;
        public const int ChestCoinFactor = 2;

        /// <summary>
        /// A stable hash, so every client computes the same ZDO key.
        /// </summary>
        private static readonly int SpawnKey = StringExtensionMethods.GetStableHashCode(
            "km_spawnrate");
        private static readonly int CoinKey = StringExtensionMethods.GetStableHashCode(
            "km_andvari");
        private static readonly int LootedKey = StringExtensionMethods.GetStableHashCode(
            "km_andvari_looted");

        /// <summary>The coins one kill is worth under Andvari's Hoard, by biome.</summary>
        public static int CoinsFor(Heightmap.Biome biome) => biome switch
        {
            Heightmap.Biome.BlackForest => 3,
            Heightmap.Biome.Swamp or Heightmap.Biome.Ocean => 5,
            Heightmap.Biome.Mountain => 8,
            Heightmap.Biome.Plains => 10,
            Heightmap.Biome.Mistlands => 12,
            Heightmap.Biome.AshLands => 15,
            Heightmap.Biome.DeepNorth => 18,
            _ => 2,
        };

        /// <summary>
        /// The original interval and cap of each spawner ScaleSpawns changes, for RestoreSpawns to
        /// put back. It is shared and static, so prefix and finalizer must stay paired.
        /// </summary>
        private static readonly List<(SpawnSystem.SpawnData Data, float Interval, int Max)>
            Scaled = new List<(SpawnSystem.SpawnData, float, int)>();

        /// <summary>
        /// Time.time before which Publish writes nothing.
        /// </summary>
        private static float nextPublish;

        /// <summary>The spawn factor of this player's meads – 1.0 without one. Other
        /// players' factor is read from their ZDO, because each client only sees its own
        /// status effects.</summary>
        public static float SpawnFactor(Player player)
        {
            if (!player)
            {
                return 1f;
            }
            if (player == Player.m_localPlayer)
            {
                return LocalSpawnFactor(player);
            }
            // 0 or a missing view or ZDO means no mead (1.0), and 150 means 1.5.
            int percent = player.GetComponent<ZNetView>()?.GetZDO()?.GetInt(SpawnKey, 0) ?? 0;
            return percent > 0 ? percent / 100f : 1f;
        }

        /// <summary>Whether this player has the coin luck of Andvari's Hoard.</summary>
        public static bool HasCoinLuck(Player player)
        {
            if (!player)
            {
                return false;
            }
            if (player == Player.m_localPlayer)
            {
                return Patches.ActiveSpecials(player.GetSEMan())
                    .Any(def => def.CoinLuck);
            }
            return player.GetComponent<ZNetView>()?.GetZDO()?.GetInt(CoinKey, 0) == 1;
        }

        private static float LocalSpawnFactor(Player player)
        {
            // The first positive SpawnRate among active specials wins; several meads are not
            // multiplied. With none the factor is 1.
            return Patches.ActiveSpecials(player.GetSEMan())
                .Select(def => def.SpawnRate)
                .Where(f => f > 0f)
                .DefaultIfEmpty(1f)
                .First();
        }

        /// <summary>The product of the spawn factors of all players in the same zone or
        /// within 64 metres, clamped between 0.25 and 2.</summary>
        public static float FactorNear(Vector3 position)
        {
            float product = 1f;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (!other)
                {
                    continue;
                }
                // A player is skipped only when in another zone and also more than 64 m away. The
                // local player counts too.
                if (ZoneSystem.GetZone(other.transform.position) != ZoneSystem.GetZone(position)
                    && Vector3.Distance(other.transform.position, position) > 64f)
                {
                    continue;
                }
                product *= SpawnFactor(other);
            }
            // Example: two drinkers at 2.0 give 4, clamped to 2. Factors of 0.5 and 2 give 1.
            return Mathf.Clamp(product, 0.25f, 2f);
        }

        /// <summary>Writes the local player's spawn factor and coin luck to its ZDO, at most
        /// once a second.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyPostfix]
        private static void Publish(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < nextPublish)
            {
                return;
            }
            // Set before the ZDO check, so a missing ZDO also waits a second.
            nextPublish = Time.time + 1f;
            ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            // 1.5 is stored as 150. Exactly 1.0 is stored as 0, matching the default other clients
            // read.
            int percent = Mathf.RoundToInt(LocalSpawnFactor(__instance) * 100f);
            int encoded = percent == 100 ? 0 : percent;
            // Written only on change, to avoid needless ZDO updates.
            if (zdo.GetInt(SpawnKey, 0) != encoded)
            {
                zdo.Set(SpawnKey, encoded);
            }
            int luck = HasCoinLuck(__instance) ? 1 : 0;
            if (zdo.GetInt(CoinKey, 0) != luck)
            {
                zdo.Set(CoinKey, luck);
            }
        }

        /// <summary>Scales the spawn interval and the cap while the spawn list is updated.
        /// Event spawners and bosses are left alone.</summary>
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
        [HarmonyPrefix]
        private static void ScaleSpawns(SpawnSystem __instance,
            List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
        {
            // Cleared first, so the finalizer restores nothing when this prefix returns early.
            Scaled.Clear();
            if (eventSpawners || spawners == null)
            {
                return;
            }
            float factor = FactorNear(__instance.transform.position);
            if (Mathf.Approximately(factor, 1f))
            {
                return;
            }
            foreach (SpawnSystem.SpawnData data in spawners)
            {
                // Bosses and spawners without a prefab keep their values.
                if (data == null || !data.m_prefab
                    || data.m_prefab.GetComponent<Character>()?.IsBoss() == true)
                {
                    continue;
                }
                // Recorded before the change, so the finalizer can undo it.
                Scaled.Add((data, data.m_spawnInterval, data.m_maxSpawned));
                // Factor 2 turns a 100 s interval into 50 s, and 0.5 turns it into 200 s.
                data.m_spawnInterval /= factor;
                // The cap is only raised and a cap of 0 is left alone. For example, 3 × 1.5 = 4.5
                // becomes 5.
                if (factor > 1f && data.m_maxSpawned > 0)
                {
                    data.m_maxSpawned = Mathf.CeilToInt(data.m_maxSpawned * factor);
                }
            }
        }

        /// <summary>No matter what happens while the list is being built: the values come back.</summary>
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
        [HarmonyFinalizer]
        private static void RestoreSpawns()
        {
            // The finalizer runs even if UpdateSpawnList throws, so scaled values never stay in
            // the spawn data. Being void, it lets the exception go on.
            foreach ((SpawnSystem.SpawnData data, float interval, int max) in Scaled)
            {
                data.m_spawnInterval = interval;
                data.m_maxSpawned = max;
            }
            Scaled.Clear();
        }

        /// <summary>A kill by a player with Andvari's Hoard sometimes drops coins, more in
        /// harder biomes.</summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        [HarmonyPostfix]
        private static void AndvariCoins(CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            Character character = __instance.m_character;
            // Only a kill whose last hit came from a Player counts.
            Player killer = character
                ? character.m_lastHit?.GetAttacker() as Player : null;
            // Player and tamed victims are excluded. The random roll comes last; above 0.5 it
            // skips, so about half of the qualifying kills pay.
            if (__result == null || !killer || character.IsPlayer() || character.IsTamed()
                || !HasCoinLuck(killer) || UnityEngine.Random.value > CoinChance)
            {
                return;
            }
            GameObject coins = ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (coins)
            {
                // A Plains kill adds one more drop entry of 10 coins.
                __result.Add(new KeyValuePair<GameObject, int>(coins,
                    CoinsFor(Heightmap.FindBiome(character.transform.position))));
            }
        }

        /// <summary>Opened chests: with Andvari's Hoard the coins in them are doubled, once
        /// per chest, only for chests with default loot and not for built ones.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
        [HarmonyPostfix]
        private static void AndvariChest(Container __instance, bool granted)
        {
            try
            {
                Player player = Player.m_localPlayer;
                // Only the local player's luck counts, and only when the open was granted.
                if (!granted || !player || !HasCoinLuck(player))
                {
                    return;
                }
                DoubleChestCoins(__instance);
            }
            catch (Exception ex)
            {
                // Only a warning is logged, and the exception does not reach the game.
                Jotunn.Logger.LogWarning($"Andvari-Truhe: {ex.Message}");
            }
        }

        /// <summary>Doubles the coins in one container; returns the number of coins added.</summary>
        public static int DoubleChestCoins(Container container)
        {
            ZNetView netView = container
                ? container.GetComponent<ZNetView>() : null;
            ZDO zdo = container && container.m_defaultItems != null
                && !container.m_defaultItems.IsEmpty() && netView && netView.IsValid()
                ? netView.GetZDO() : null;
            Piece piece = container
                ? container.GetComponent<Piece>() : null;
            // A non-zero creator means a built piece, which is skipped. The looted flag in the ZDO
            // makes the bonus once per chest for all clients.
            if (zdo == null || container.m_defaultItems == null
                || container.m_defaultItems.IsEmpty()
                || (piece && piece.GetCreator() != 0L) || zdo.GetBool(LootedKey, false))
            {
                return 0;
            }
            // The flag is set even when the chest holds no coins, so such a chest never pays
            // later.
            zdo.Set(LootedKey, true);
            Inventory inventory = container.GetInventory();
            // All coin stacks are summed before adding: 12 + 8 gives 20 more, 40 in all.
            int coins = inventory.GetAllItems()
                .Where(i => i.m_dropPrefab && i.m_dropPrefab.name == "Coins")
                .Sum(i => i.m_stack);
            if (coins > 0)
            {
                inventory.AddItem("Coins", coins, 1, 0, 0L, string.Empty);
            }
            return coins;
        }
    }
}
