/*
 * Registers, for each orchard wood, an "old" fruit tree cloned from a birch, with its own log,
 * half-log and stub prefabs, fruit in the crown, a Pickable and a world spawn entry. It can later
 * replace a grown fruit tree with that clone. GrowOld rolls a fate once, stores it in the tree's
 * ZDO, and swaps the tree after GrowAfterSeconds if there is room and no player is watching. The
 * Harmony patches send Destructible damage on orchard trees to TreeBase. They also block the grow
 * animation, logs and drops for immature trees, and add a status line to the pickable hover text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// Alte Obstbäume: ein Obstbaum kann nach einer Weile durch eine größere,
    /// zähere Fassung auf Birkenbasis ersetzt werden, die mehr Früchte trägt.
    /// </summary>
    static class OrchardGiants
    {
        /// <summary>Vorlage, aus der der alte Baum geklont wird.</summary>
        public const string Template = "Birch1";
        /// <summary>
        /// Fruit per pick of the old tree, fruit dropped when the old tree itself is felled, and
        /// wood dropped by each destroyed half log.
        /// </summary>
        public const int FruitPerHarvest = 8;
        public const int FruitOnFelling = 3;
        public const int WoodPerHalf = 8;
        /// <summary>Sichtbare Früchte in der Krone.</summary>
        public const int FruitCount = 30;
        /// <summary>
        /// SpawnMax becomes the vegetation Max with group size fixed at 1. HealthFactor scales the
        /// wood's health, so a health of 100 gives 250.
        /// </summary>
        public const float SpawnMax = 0.12f;
        public const float HealthFactor = 2.5f;
        /// <summary>
        /// One tree in three is destined to age. 9000 seconds is two and a half hours of world
        /// time.
        /// </summary>
        public const float GrowChance = 1f / 3f;
        public const float GrowAfterSeconds = 9000f;
        /// <summary>
        /// RoomRadius is measured horizontally to building pieces. WatchedRadius is the player
        /// distance that postpones the swap.
        /// </summary>
        public const float RoomRadius = 6f;
        public const float WatchedRadius = 30f;

        /// <summary>Umgeht die Abfrage, ob ein Spieler zusieht.</summary>
        internal static bool IgnoreWatchers;

        /// <summary>
        /// These are the values stored under Orchard.FateKey. Zero means "not rolled yet", so both
        /// must stay nonzero and distinct.
        /// </summary>
        public const int FateSmall = 1;
        public const int FateOld = 2;

        /// <summary>
        /// Every derived prefab name and the translation token hang off this id, so wood.Key must
        /// be unique per wood.
        /// </summary>
        public static string Id(OrchardWood wood) => "KM_OldTree_" + wood.Key;
        static string LogId(OrchardWood wood) => Id(wood) + "_log";
        static string HalfId(OrchardWood wood) => Id(wood) + "_log_half";
        static string StubId(OrchardWood wood) => Id(wood) + "_stub";

        /// <summary>Mindestens Werkzeugstufe 2, sonst eine über der des Holzes.</summary>
        public static int ToolTier(OrchardWood wood) => Math.Max(2, wood.ToolTier + 1);

        /// <summary>
        /// Yields one old-tree id per entry of Orchard.Woods, in the same order.
        /// </summary>
        public static IEnumerable<string> Ids => Orchard.Woods.Select(Id);

        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (OrchardWood wood in Orchard.Woods)
            {
                TreeDef small = SmallTree(wood);
                // Only the prefix stays capitalised, since ToLowerInvariant applies to the
                // bracketed name. "Apple Tree" becomes "Old apple tree". The wood's own name is
                // used when no small tree matches.
                english[ContentLoader.Token(Id(wood))] = "Old " + (small?.NameEn ?? wood.NameEn)
                    .ToLowerInvariant();
            }
        }

        public static void Register()
        {
            foreach (OrchardWood wood in Orchard.Woods)
            {
                // Each wood is isolated, so an exception in one is logged and the remaining woods
                // still register.
                try { Add(wood); }
                catch (Exception e) { Jotunn.Logger.LogError("Alte Obstbäume: " + Id(wood) + ": " + e); }
            }
        }

        static TreeDef SmallTree(OrchardWood wood) =>
            ContentLoader.Trees.FirstOrDefault(t => t.Id == wood.Tree);

        static void Add(OrchardWood wood)
        {
            TreeDef small = SmallTree(wood);
            GameObject item = PrefabManager.Instance.GetPrefab(wood.Item);
            GameObject prefab = PrefabManager.Instance.GetPrefab(wood.Fruit);
            var sample = PrefabManager.Instance.GetPrefab("RaspberryBush")?.GetComponent<Pickable>();
            // The clones form a chain: tree from Template, log from the tree's log, half log from
            // the log's sub-log, stub from the tree's stub. A missing link nulls every part after
            // it.
            GameObject treePrefab = PrefabManager.Instance.CreateClonedPrefab(Id(wood), Template);
            TreeBase tree = treePrefab ? treePrefab.GetComponent<TreeBase>() : null;
            GameObject log = tree && tree.m_logPrefab
                ? PrefabManager.Instance.CreateClonedPrefab(LogId(wood), tree.m_logPrefab) : null;
            TreeLog logPart = log ? log.GetComponent<TreeLog>() : null;
            GameObject half = logPart && logPart.m_subLogPrefab
                ? PrefabManager.Instance.CreateClonedPrefab(HalfId(wood), logPart.m_subLogPrefab) : null;
            TreeLog halfPart = half ? half.GetComponent<TreeLog>() : null;
            GameObject stub = tree && tree.m_stubPrefab
                ? PrefabManager.Instance.CreateClonedPrefab(StubId(wood), tree.m_stubPrefab) : null;
            // When any part is missing, the log line shows which ones were found as true/false,
            // and nothing is edited or registered.
            if (small == null || !item || !prefab || !sample || !tree
                || !logPart || !halfPart || !stub)
            {
                Jotunn.Logger.LogError("Alte Obstbäume: " + Id(wood) + " unvollständig (kleiner Baum "
                    + (small != null) + ", Holz " + (bool)item + ", Frucht " + (bool)prefab
                    + ", " + "Birke " + (bool)tree + ", Stamm " + (bool)logPart + ", halber Stamm " + (bool)halfPart + ", Stumpf " + (bool)stub + ")");
                return;
            }
            // The felling chain becomes tree, then log, then half log. Every stage needs the same
            // tool tier, so a stronger axe is required throughout.
            tree.m_health = wood.Health * HealthFactor;
            tree.m_minToolTier = ToolTier(wood);
            tree.m_logPrefab = log;
            tree.m_stubPrefab = stub;
            tree.m_dropWhenDestroyed = Drops(prefab, FruitOnFelling);
            logPart.m_minToolTier = ToolTier(wood);
            logPart.m_subLogPrefab = half;
            // The whole log drops nothing itself. Wood only comes from the halves.
            logPart.m_dropWhenDestroyed = new DropTable();
            halfPart.m_minToolTier = ToolTier(wood);
            // With no sub-log the half log is the last stage, and each one drops exactly
            // WoodPerHalf of the wood item.
            halfPart.m_subLogPrefab = null;
            halfPart.m_dropWhenDestroyed = Drops(item, WoodPerHalf);

            // Laub wie beim kleinen Baum, Rinde in der Sortenfarbe
            if (small.LeafTint.HasValue) Visuals.TintMatching(treePrefab, "leaf", small.LeafTint.Value);
            // Leaves take the small tree's paint. Bark takes its paint if set, otherwise the
            // wood's item tint.
            ContentLoader.RepaintMatching(treePrefab, "leaf", Id(wood) + "_leaf", small.LeafPaint);
            if (small.BarkPaint != null)
                ContentLoader.RepaintMatching(treePrefab, "bark", Id(wood) + "_bark", small.BarkPaint);
            else Visuals.TintMatching(treePrefab, "bark", wood.ItemTint);
            Orchard.PaintFelling(wood, Id(wood) + "_felling", log, half, stub);

            // The cloned hover text is removed so the name comes from the Pickable's
            // m_overrideName set below.
            UnityEngine.Object.DestroyImmediate(treePrefab.GetComponent<HoverText>());

            // Früchte in die Krone, in die erste LOD-Gruppe
            MeshFilter crown = ContentLoader.CrownOf(treePrefab);
            GameObject fruits;
            // With a crown, 30 fruits at half scale are placed from a temporary TreeDef. Without
            // one, an empty "fruits" child is made so m_hideWhenPicked still has a target.
            if (crown)
                fruits = ContentLoader.PlaceFruits(new TreeDef
                {
                    Id = Id(wood), FruitModel = small.FruitModel, FruitCount = FruitCount, Scale = 0.5f
                }, crown, treePrefab.layer);
            else
            {
                Jotunn.Logger.LogError("Alte Obstbäume: " + Id(wood) + " ohne Krone, keine Früchte");
                fruits = new GameObject("fruits") { layer = treePrefab.layer };
                fruits.transform.SetParent(treePrefab.transform, false);
            }
            ContentLoader.AddToFirstLod(treePrefab, fruits.GetComponent<Renderer>());

            Pickable pick = treePrefab.AddComponent<Pickable>();
            pick.m_itemPrefab = prefab;
            pick.m_amount = FruitPerHarvest;
            pick.m_respawnTimeMinutes = small.RespawnMinutes;
            pick.m_overrideName = "$" + ContentLoader.Token(Id(wood));
            // The fruit object is hidden after picking until the small tree's respawn time has
            // passed.
            pick.m_hideWhenPicked = fruits;
            // Pick effect, skill gain and harvest stat are copied from the raspberry bush.
            pick.m_pickEffector = sample.m_pickEffector;
            pick.m_pickRaiseSkill = sample.m_pickRaiseSkill;
            pick.m_harvestStat = sample.m_harvestStat;

            // The small tree's weather entry is copied only if the old tree has none yet. A
            // WeatherPlant is added only when the entry has a group or the night flag, and never
            // twice.
            if (Weather.Table.TryGetValue(wood.Tree, out var wet) && !Weather.Table.ContainsKey(Id(wood)))
            {
                Weather.Table[Id(wood)] = wet;
                if (wet.Group != WeatherGroup.None || wet.Night)
                    if (!treePrefab.GetComponent<WeatherPlant>()) treePrefab.AddComponent<WeatherPlant>();
            }
            // The felling prefabs are registered here. The tree prefab itself goes in through
            // AddCustomVegetation below.
            PrefabManager.Instance.AddPrefab(log);
            PrefabManager.Instance.AddPrefab(half);
            PrefabManager.Instance.AddPrefab(stub);
            // Biome, altitude, tilt and forest filters follow the small tree. Density is capped at
            // SpawnMax, trees spawn singly, and scale varies from 0.9 to 1.1.
            VegetationConfig smallSpawn = small.Spawn;
            var spawn = new VegetationConfig
            {
                Biome = smallSpawn.Biome, BiomeArea = smallSpawn.BiomeArea,
                Max = SpawnMax, GroupSizeMin = 1, GroupSizeMax = 1,
                MinAltitude = smallSpawn.MinAltitude, MaxAltitude = smallSpawn.MaxAltitude, MaxTilt = smallSpawn.MaxTilt,
                InForest = smallSpawn.InForest, ForestThresholdMin = smallSpawn.ForestThresholdMin,
                ForestThresholdMax = smallSpawn.ForestThresholdMax,
                ScaleMin = 0.9f, ScaleMax = 1.1f
            };
            ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(treePrefab, false, spawn));
        }

        /// <summary>Würfelt einmal das Schicksal eines Baums aus und hält es im ZDO fest. Ist er
        /// zum Altern bestimmt, lange genug gestanden, hat Platz und sieht niemand zu, wird er
        /// durch den alten Baum ersetzt.</summary>
        public static GameObject GrowOld(ZNetView view, OrchardWood wood)
        {
            // Only the owning peer decides, and every path that does not replace the tree returns
            // null.
            if (!view || !view.IsValid() || !view.IsOwner() || wood == null
                || !ZNet.instance || !ZNetScene.instance) return null;
            ZDO zdo = view.GetZDO();
            // A fate of 0 means unrolled. Random.value below 1/3 gives FateOld, otherwise
            // FateSmall. Storing it keeps the outcome fixed for later calls.
            int fate = zdo.GetInt(Orchard.FateKey, 0);
            if (fate == 0)
            {
                fate = UnityEngine.Random.value < GrowChance ? FateOld : FateSmall;
                zdo.Set(Orchard.FateKey, fate, false);
            }
            if (fate != FateOld) return null;
            DateTime now = ZNet.instance.GetTime();
            // Gepflanzte Bäume zählen ab eine Stunde nach der Pflanzung, wilde ab dem ersten Durchlauf
            long planted = zdo.GetLong(Orchard.PlantedKey, 0L);
            // A planted tree starts counting one hour after its planting ticks. Planted at time T,
            // it becomes eligible at T plus 3600 plus 9000 seconds, three and a half hours later.
            long started = planted != 0L
                ? new DateTime(planted).AddSeconds(3600).Ticks
                : zdo.GetLong(Orchard.WildSinceKey, 0L);
            // A wild tree with no stamp gets the current time on this first call and can age 9000
            // seconds later.
            if (started == 0L) { zdo.Set(Orchard.WildSinceKey, now.Ticks); return null; }
            Vector3 here = view.transform.position;
            GameObject giant = ZNetScene.instance.GetPrefab(Id(wood));
            // The wait must be over, the old-tree prefab must exist in the scene, and no WearNTear
            // piece may stand within RoomRadius.
            if ((now - new DateTime(started)).TotalSeconds < GrowAfterSeconds || !giant || !HasRoom(here))
                return null;
            // A player within 30 m postpones the swap unless IgnoreWatchers is set.
            if (!IgnoreWatchers && Player.IsPlayerInRange(here, WatchedRadius))
                return null;
            // The new tree is created at the same position and rotation before the old one is
            // destroyed through ZNetScene.
            GameObject migrated = UnityEngine.Object.Instantiate(giant, here, view.transform.rotation);
            Jotunn.Logger.LogInfo("Alte Obstbäume: " + Utils.GetPrefabName(view.gameObject)
                + " bei " + here.x.ToString("0") + "/" + here.z.ToString("0") + " ist alt geworden");
            ZNetScene.instance.Destroy(view.gameObject);
            return migrated;
        }

        /// <summary>Kein Bauteil mit WearNTear näher als RoomRadius.</summary>
        public static bool HasRoom(Vector3 position)
        {
            // Pieces are gathered within 24 m, then filtered by horizontal distance under 6 m.
            // Height differences and pieces without WearNTear are ignored.
            var found = new List<Piece>();
            Piece.GetAllPiecesInRadius(position, 24f, found);
            return !found.Any(p => p && p.GetComponent<WearNTear>()
                && Utils.DistanceXZ(p.transform.position, position) < RoomRadius);
        }

        /// <summary>
        /// One guaranteed roll over a single entry with a fixed stack, so Drops(item, 8) always
        /// yields exactly 8 of the item.
        /// </summary>
        static DropTable Drops(GameObject item, int amount) => new DropTable
        {
            m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f, m_oneOfEach = true,
            m_drops = new List<DropTable.DropData> { new DropTable.DropData
            {
                m_item = item, m_stackMin = amount, m_stackMax = amount, m_weight = 1f
            } }
        };
    }

    /// <summary>
    /// Harmony-Patches für die Obstbäume: Schaden, Wachsen, Stämme, Beute und Hover-Text.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    static class OrchardPatches
    {
        /// <summary>
        /// This flag is shared by all patches, so only the first exception from any of them is
        /// logged and later ones stay silent.
        /// </summary>
        static bool errorLogged;

        static void Report(string where, Exception e)
        {
            if (errorLogged) return;
            errorLogged = true;
            Jotunn.Logger.LogWarning("Obstholz (" + where + "): " + e);
        }

        /// <summary>
        /// A prefix returning false skips the original Awake for every object that has an
        /// OrchardTree.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Destructible), "Awake")]
        [HarmonyLib.HarmonyPrefix]
        static bool SkipFruitTreeDestructibleAwake(Destructible __instance) =>
            !__instance || !__instance.GetComponent<OrchardTree>();

        /// <summary>
        /// TreeBase.Grow is skipped the same way for orchard trees.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(TreeBase), "Grow")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoGrowAnimation(TreeBase __instance) =>
            !__instance || !__instance.GetComponent<OrchardTree>();

        /// <summary>
        /// A log is blocked only when an OrchardTree exists and reports not mature. Trees without
        /// the component spawn logs normally.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(TreeBase), "SpawnLog")]
        [HarmonyLib.HarmonyPrefix]
        static bool NoLogFromYoungTree(TreeBase __instance) =>
            !__instance || (__instance.GetComponent<OrchardTree>()?.IsMature() != false);

        /// <summary>Schaden am Obstbaum geht an TreeBase statt an Destructible.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Destructible), "Damage")]
        [HarmonyLib.HarmonyPrefix]
        static bool RouteFruitTreeDamage(Destructible __instance, HitData hit)
        {
            // Non-orchard objects take the original path. Orchard trees pass the hit to TreeBase
            // and skip Destructible. A missing TreeBase or an exception falls back to the
            // original.
            if (!__instance || __instance.GetComponent<OrchardTree>() == null) return true;
            try
            {
                var tree = __instance.GetComponent<TreeBase>();
                if (!tree) { Report("Fällen", new InvalidOperationException("Obstbaum ohne TreeBase")); return true; }
                tree.Damage(hit);
                return false;
            }
            catch (Exception e) { Report("Fällen", e); return true; }
        }

        /// <summary>Inaktive Obstbäume werden nicht geschüttelt.</summary>
        [HarmonyLib.HarmonyPatch(typeof(TreeBase), "RPC_Shake")]
        [HarmonyLib.HarmonyPrefix]
        static bool SkipInactiveFruitTreeShake(TreeBase __instance) =>
            !__instance || __instance.GetComponent<OrchardTree>() == null
            || __instance.gameObject.activeInHierarchy;

        /// <summary>Ein gewachsener Setzling merkt sich seine Pflanzung.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Plant), "Grow")]
        [HarmonyLib.HarmonyPostfix]
        static void SaplingGrown(GameObject __result)
        {
            // After a sapling grows, MarkPlanted is called on the result if it carries an
            // OrchardTree.
            try { if (__result) __result.GetComponent<OrchardTree>()?.MarkPlanted(); }
            catch (Exception e) { Report("Setzling", e); }
        }

        /// <summary>Junge Obstbäume werfen beim Zerstören nichts ab.</summary>
        [HarmonyLib.HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
        [HarmonyLib.HarmonyPrefix]
        static bool YoungTreesDropNothing(DropOnDestroyed __instance)
        {
            // Same maturity rule as for logs: only an OrchardTree that is not mature suppresses
            // the drop.
            try { return !__instance || __instance.GetComponent<OrchardTree>()?.IsMature() != false; }
            catch (Exception e) { Report("Fällen", e); return true; }
        }

        [HarmonyLib.HarmonyPatch(typeof(Pickable), "GetHoverText")]
        [HarmonyLib.HarmonyPostfix]
        static void YoungTreeHover(Pickable __instance, ref string __result)
        {
            try
            {
                var tree = __instance ? __instance.GetComponent<OrchardTree>() : null;
                // The hover text stays untouched without an OrchardTree, its wood, or
                // localisation.
                if (tree == null || tree.Wood == null || Localization.instance == null) return;
                string extra;
                // Young trees always get the grey "young" line, whatever the player holds.
                if (!tree.IsMature()) extra = Localization.instance.Localize("<color=#aaaaaa>$km_orchard_young</color>");
                else
                {
                    var weapon = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentWeapon() : null;
                    // Mature trees only get a line while the player holds an axe with chop damage.
                    if (weapon == null || weapon.m_shared.m_skillType != Skills.SkillType.Axes
                        || weapon.m_shared.m_damages.m_chop <= 0f) return;
                    OrchardWood wood = tree.Wood;
                    // A weapon tier below the wood's tool tier shows the orange "too hard" text.
                    // Otherwise the line shows Orchard.WoodPerTree and the wood item's name token.
                    extra = weapon.m_shared.m_toolTier < wood.ToolTier
                        ? Localization.instance.Localize("<color=orange>$km_orchard_toohard</color>")
                        : Localization.instance.Localize("<color=#aaaaaa>$km_orchard_fell: "
                            + Orchard.WoodPerTree + " $" + ContentLoader.Token(wood.Item) + "</color>");
                }
                // Name und Zusatz je einzeln lokalisieren, \n bleibt Zeilenumbruch
                __result = string.IsNullOrEmpty(__result)
                    ? Localization.instance.Localize(__instance.GetHoverName()) + "\n" + extra
                    : __result + "\n" + extra;
            }
            catch (Exception e) { Report("Hover", e); }
        }
    }
}
