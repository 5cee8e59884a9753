/*
 * Builds one old orchard tree per orchard wood by cloning the birch template, its log and its
 * sub-log, then retuning their health, tool tier and drops, putting fruit in the crown and adding
 * a Pickable for harvesting. The clones take their look, weather entry and spawn rules from the
 * small tree of the same wood, and they spawn as rare single vegetation. Register builds every
 * variant, and each wood fails on its own without stopping the others. Later, GrowOld swaps a
 * standing orchard tree for this prefab. It does so only when the fate roll stored in the tree's
 * ZDO says old, enough game time has passed and HasRoom finds no WearNTear piece close by.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Elvatec.Content
{
    /// <summary>Alte Obstbäume: je Holzart eine geklonte Birke mit eigenem Stamm, halbem Stamm
    /// und Früchten. Wild gestreut als seltene Vegetation; ein Teil der Obstbäume wird nach
    /// einiger Zeit zu einem alten Baum, wenn um ihn herum Platz ist.</summary>
    internal static class OrchardGiants
    {
        /// <summary>
        /// The template's m_logPrefab and that log's m_subLogPrefab are cloned too, so none of the
        /// edits below reach the shared birch prefabs.
        /// </summary>
        public const string Template = "Birch1";

        /// <summary>
        /// Amount of fruit each pick gives through Pickable.m_amount.
        /// </summary>
        public const int FruitPerHarvest = 8;
        /// <summary>
        /// Fruit dropped when the standing tree is felled. The root log drops nothing, and each
        /// half log drops WoodPerHalf of the wood's item.
        /// </summary>
        public const int FruitOnFelling = 3;
        public const int WoodPerHalf = 8;

        /// <summary>
        /// Number of fruit models placed in the crown and hidden together after a pick.
        /// </summary>
        public const int FruitCount = 30;

        /// <summary>
        /// Passed as VegetationConfig.Max, which makes it rarer than the small tree it copies its
        /// other rules from.
        /// </summary>
        public const float SpawnMax = 0.12f;
        /// <summary>
        /// Multiplies the wood's health. For example, a wood with health 100 gives an old tree with
        /// 250.
        /// </summary>
        public const float HealthFactor = 2.5f;
        /// <summary>
        /// Rolled once per tree in GrowOld, so on average about one tree in three gets FateOld.
        /// </summary>
        public const float GrowChance = 1f / 3f;
        /// <summary>
        /// Compared with elapsed ZNet time in seconds, which is 9000 here.
        /// </summary>
        public const float GrowAfterSeconds = 150f * 60f; // zweieinhalb Stunden Spielzeit

        /// <summary>Kein Bauteil mit WearNTear in diesem Abstand, sonst wird der Baum nicht alt.</summary>
        public const float RoomRadius = 6f;

        /// <summary>Das Los, je Baum einmal geworfen und im ZDO gespeichert.</summary>
        public const int FateSmall = 1;
        /// <summary>
        /// A stored fate of 0 means the tree has not been rolled yet.
        /// </summary>
        public const int FateOld = 2;

        /// <summary>
        /// One name that serves as the prefab name, the base for the log and half-log names, the
        /// translation token and the weather table key.
        /// </summary>
        public static string Id(OrchardWood wood)
        {
            return "KM_OldTree_" + wood.Key;
        }

        private static string LogId(OrchardWood wood)
        {
            return Id(wood) + "_log";
        }

        private static string HalfId(OrchardWood wood)
        {
            return Id(wood) + "_log_half";
        }

        /// <summary>
        /// Applied to the standing tree and to both logs. For example, wood tier 0 or 1 gives 2,
        /// and wood tier 3 gives 4.
        /// </summary>
        public static int ToolTier(OrchardWood wood)
        {
            // je eine Stufe über den Obstbäumen, mindestens 2
            return Math.Max(2, wood.ToolTier + 1);
        }

        /// <summary>
        /// Lazily mapped, in the same order as Orchard.Woods.
        /// </summary>
        public static IEnumerable<string> Ids
        {
            get { return Orchard.Woods.Select(Id); }
        }

        /// <summary>
        /// Builds the name from the small tree's English name, falling back to the wood's name when
        /// no TreeDef matches. For example, "Plum tree" becomes "Old plum tree".
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (var wood in Orchard.Woods)
            {
                var tree = SmallTree(wood);
                english[ContentLoader.Token(Id(wood))] = "Old " + (tree?.NameEn ?? wood.NameEn).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Each wood is wrapped in its own try, so one broken definition only logs an error and the
        /// rest still register.
        /// </summary>
        public static void Register()
        {
            foreach (var wood in Orchard.Woods)
            {
                try
                {
                    Add(wood);
                }
                catch (Exception e)
                {
                    Logger.LogError("Alte Obstbäume: " + Id(wood) + ": " + e);
                }
            }
        }

        /// <summary>
        /// Returns the first TreeDef whose Id equals wood.Tree, or null when none matches.
        /// </summary>
        private static TreeDef SmallTree(OrchardWood wood)
        {
            return ContentLoader.Trees.FirstOrDefault(t => t.Id == wood.Tree);
        }

        private static void Add(OrchardWood wood)
        {
            var tree = SmallTree(wood);
            var item = PrefabManager.Instance.GetPrefab(wood.Item);
            var fruit = PrefabManager.Instance.GetPrefab(wood.Fruit);
            var berry = PrefabManager.Instance.GetPrefab("RaspberryBush")?.GetComponent<Pickable>();
            // Each clone below depends on the one before it. A missing template, log or sub-log
            // turns every later value to null, and the completeness check then catches it.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(Id(wood), Template);
            var birch = prefab ? prefab.GetComponent<TreeBase>() : null;
            var rootLog = birch && birch.m_logPrefab
                ? PrefabManager.Instance.CreateClonedPrefab(LogId(wood), birch.m_logPrefab)
                : null;
            var rootBase = rootLog ? rootLog.GetComponent<TreeLog>() : null;
            var lyingLog = rootBase && rootBase.m_subLogPrefab
                ? PrefabManager.Instance.CreateClonedPrefab(HalfId(wood), rootBase.m_subLogPrefab)
                : null;
            var lyingBase = lyingLog ? lyingLog.GetComponent<TreeLog>() : null;
            // Logs which pieces were found as true/false flags and stops without registering
            // anything for this wood.
            if (tree == null || !item || !fruit || !berry || !birch || !rootBase || !lyingBase)
            {
                Logger.LogError("Alte Obstbäume: " + Id(wood) + " unvollständig (kleiner Baum "
                    + (tree != null) + ", Holz " + (bool)item + ", Frucht " + (bool)fruit + ", "
                    + "Birke " + (bool)birch + ", Stamm " + (bool)rootBase + ", halber Stamm "
                    + (bool)lyingBase + ")");
                return;
            }

            birch.m_health = wood.Health * HealthFactor;
            birch.m_minToolTier = ToolTier(wood);

            // Points the tree at its own cloned log instead of the birch's.
            birch.m_logPrefab = rootLog;
            birch.m_dropWhenDestroyed = Drops(fruit, FruitOnFelling);

            rootBase.m_minToolTier = ToolTier(wood);
            rootBase.m_subLogPrefab = lyingLog;
            // An empty table means the root log yields nothing itself. Its only output is the half
            // log it turns into.
            rootBase.m_dropWhenDestroyed = new DropTable();

            lyingBase.m_minToolTier = ToolTier(wood);
            // No sub-log here, so the chain ends with the half log and its wood drop.
            lyingBase.m_subLogPrefab = null;
            lyingBase.m_dropWhenDestroyed = Drops(item, WoodPerHalf);

            // Belaubung und Rinde passend zum kleinen Baum der Sorte
            foreach (var part in new[] { prefab, rootLog, lyingLog })
            {
                if (tree.LeafTint.HasValue) Visuals.TintMatching(part, "leaf", tree.LeafTint.Value);
                ContentLoader.RepaintMatching(part, "leaf", Id(wood) + "_leaf", tree.LeafPaint);
                if (tree.BarkPaint != null) ContentLoader.RepaintMatching(part, "bark", Id(wood) + "_bark", tree.BarkPaint);
                else Visuals.TintMatching(part, "bark", wood.ItemTint);
            }

            // Removes the HoverText component carried over from the birch template.
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<HoverText>());

            // With a crown, FruitCount fruits at half scale are placed under it. Without one, an
            // empty "fruits" object is parented to the prefab so m_hideWhenPicked still has a
            // target.
            var crown = ContentLoader.CrownOf(prefab);
            var fruits = crown
                ? ContentLoader.PlaceFruits(
                    new TreeDef { Id = Id(wood), FruitModel = tree.FruitModel, FruitCount = FruitCount, Scale = 0.5f },
                    crown, prefab.layer)
                : new GameObject("fruits") { layer = prefab.layer };
            if (!crown) Logger.LogError("Alte Obstbäume: " + Id(wood) + " ohne Krone, keine Früchte");
            if (!crown) fruits.transform.SetParent(prefab.transform, false);
            ContentLoader.AddToFirstLod(prefab, fruits.GetComponent<Renderer>());

            // Erntegeräusch, Fertigkeit und Statistik wie beim Himbeerstrauch
            var pick = prefab.AddComponent<Pickable>();
            pick.m_itemPrefab = fruit;
            pick.m_amount = FruitPerHarvest;
            pick.m_respawnTimeMinutes = tree.RespawnMinutes;
            // Uses the same token that AddTranslations fills.
            pick.m_overrideName = "$" + ContentLoader.Token(Id(wood));
            // Hides the whole fruit group after a pick until the respawn time from the small tree
            // has passed.
            pick.m_hideWhenPicked = fruits;
            pick.m_pickEffector = berry.m_pickEffector;
            pick.m_pickRaiseSkill = berry.m_pickRaiseSkill;
            pick.m_harvestStat = berry.m_harvestStat;

            // Wetterverhalten des kleinen Baums übernehmen
            Weather.Entry plant;
            // Copies the small tree's weather entry only if it exists and the old tree has none
            // yet. A WeatherPlant is added only when the entry has a group or night behaviour, and
            // only if none is already there.
            if (Weather.Table.TryGetValue(wood.Tree, out plant) && !Weather.Table.ContainsKey(Id(wood)))
            {
                Weather.Table[Id(wood)] = plant;
                if (plant.Group != Weather.Limp.None || plant.Night)
                    if (!prefab.GetComponent<WeatherPlant>()) prefab.AddComponent<WeatherPlant>();
            }

            // Only the logs are registered as prefabs here; the tree prefab itself goes in through
            // the custom vegetation below.
            PrefabManager.Instance.AddPrefab(rootLog);
            PrefabManager.Instance.AddPrefab(lyingLog);

            // Spawnregeln des kleinen Baums, seltener; GroupSize 1
            var rules = tree.Spawn;
            var config = new VegetationConfig
            {
                Biome = rules.Biome,
                BiomeArea = rules.BiomeArea,
                Max = SpawnMax,
                GroupSizeMin = 1,
                GroupSizeMax = 1,
                MinAltitude = rules.MinAltitude,
                MaxAltitude = rules.MaxAltitude,
                MaxTilt = rules.MaxTilt,
                InForest = rules.InForest,
                ForestThresholdMin = rules.ForestThresholdMin,
                ForestThresholdMax = rules.ForestThresholdMax,
                ScaleMin = 0.9f,
                ScaleMax = 1.1f,
            };
            ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(prefab, false, config));
        }

        /// <summary>Ersetzt einen Obstbaum durch den alten Baum seiner Sorte, wenn das Los es will,
        /// genug Zeit vergangen ist und kein Bauteil im Weg steht.</summary>
        public static GameObject GrowOld(ZNetView view, OrchardWood wood)
        {
            // Only the valid owner acts, so the fate roll and the ZDO writes happen in one place.
            // Every early exit returns null and leaves the tree as it is.
            if (!view || !view.IsValid() || !view.IsOwner() || wood == null
                || !ZNet.instance || !ZNetScene.instance)
            {
                return null;
            }

            var zdo = view.GetZDO();
            var fate = zdo.GetInt(Orchard.FateKey, 0);
            if (fate == 0)
            {
                // The roll is written straight back, so later calls on this tree read the same
                // fate and never roll again.
                fate = UnityEngine.Random.value < GrowChance ? FateOld : FateSmall;
                zdo.Set(Orchard.FateKey, fate);
            }
            if (fate != FateOld) return null;

            var now = ZNet.instance.GetTime();
            // gepflanzte Bäume zählen ab einer Stunde nach dem Pflanzen, wilde ab dem ersten Blick
            var planted = zdo.GetLong(Orchard.PlantedKey, 0L);
            // For a planted tree, the start is the planted ticks plus one hour. For a wild tree,
            // it is the stored WildSince ticks, which is 0 until the first call.
            var since = planted == 0L
                ? zdo.GetLong(Orchard.WildSinceKey, 0L)
                : new DateTime(planted).AddSeconds(3600d).Ticks;
            if (since == 0L)
            {
                // On the first call for a wild tree, this only stores the current time and does
                // not grow. Counting starts from this moment.
                zdo.Set(Orchard.WildSinceKey, now.Ticks);
                return null;
            }

            var position = view.transform.position;
            var prefab = ZNetScene.instance.GetPrefab(Id(wood));
            // For example, a wild tree first seen at time T can grow on the first call after T +
            // 9000 s. A planted tree can grow 3.5 hours after planting. It also needs the prefab
            // to be registered and free room around it.
            if ((now - new DateTime(since)).TotalSeconds < GrowAfterSeconds || !prefab || !HasRoom(position))
            {
                return null;
            }

            // Places the old tree at the same position and rotation, then destroys the orchard
            // tree through ZNetScene. Only the new object is returned.
            var old = UnityEngine.Object.Instantiate(prefab, position, view.transform.rotation);
            Logger.LogInfo(string.Format("Alte Obstbäume: {0} bei {1:0}/{2:0} ist alt geworden",
                Utils.GetPrefabName(view.gameObject), position.x, position.z));
            ZNetScene.instance.Destroy(view.gameObject);
            return old;
        }

        /// <summary>
        /// Collects pieces within four times RoomRadius, then counts only those with WearNTear that
        /// lie closer than RoomRadius on the horizontal plane. Height is ignored.
        /// </summary>
        public static bool HasRoom(Vector3 position)
        {
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(position, RoomRadius * 4f, pieces);
            return !pieces.Any(p => p && p.GetComponent<WearNTear>()
                && Utils.DistanceXZ(p.transform.position, position) < RoomRadius);
        }

        /// <summary>
        /// Always produces exactly one stack of exactly amount items at full chance. For example,
        /// Drops(item, 8) always gives 8.
        /// </summary>
        private static DropTable Drops(GameObject item, int amount)
        {
            return new DropTable
            {
                m_dropMin = 1,
                m_dropMax = 1,
                m_dropChance = 1f,
                m_oneOfEach = true,
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = item, m_stackMin = amount, m_stackMax = amount, m_weight = 1f },
                },
            };
        }
    }
}
