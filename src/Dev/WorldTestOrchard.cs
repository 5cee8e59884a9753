/*
 * Builds a temporary test stage in the loaded world and checks orchard content against it.
 * ChooseSite must run first because it sets the static deck centre, which Put, PlantTree,
 * StageFree, Park and CleanUp all use as their origin. FaceTheSun sets flip, which PutF, PhotoF
 * and Park read to mirror offsets through that centre. Every object made by Put or PlantTree is
 * recorded in Spawned; CleanUp destroys those objects and nearby test drops. CheckWoodAndTrees and
 * CheckGiants read prefabs only and each report a single Ok or Fail line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elvatec.Dev
{
    internal static partial class WorldTestOrchard
    {
        /// <summary>
        /// Half extents of the deck, so the stage spans 26 m along x and 18 m along z around deck.
        /// </summary>
        private const float DeckHalfX = 13f;
        private const float DeckHalfZ = 9f;
        private const float FloorTop = 0.097f;
        /// <summary>
        /// Centre of the stage in world space, set by ChooseSite; y is already lifted 0.4 m above
        /// the highest sampled ground.
        /// </summary>
        private static Vector3 deck;
        /// <summary>
        /// When true, Turned rotates every local offset 180° about the vertical axis through deck.
        /// </summary>
        private static bool flip;

        /// <summary>
        /// Turns an exception into a WorldTest failure that names the step, so one crashing step
        /// does not stop the steps after it.
        /// </summary>
        private static void Step(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                WorldTest.Fail($"Obstholz, Schritt '{name}' abgestürzt: {e}");
            }
        }

        /// <summary>
        /// Tries 12 headings (every 30°) at 45, 70 and 95 m, 36 candidates in all, and keeps the
        /// one whose sampled ground varies least.
        /// </summary>
        private static void ChooseSite(Player player)
        {
            Vector3 home = player.transform.position;
            Vector3 best = home;
            float fewest = float.MaxValue;
            float bestTop = home.y;
            for (int angle = 0; angle < 360; angle += 30)
            {
                foreach (float distance in new[] { 45f, 70f, 95f })
                {
                    Vector3 candidate = home + Quaternion.Euler(0f, angle, 0f)
                                               * Vector3.forward * distance;
                    float lowest = float.MaxValue, highest = float.MinValue;
                    // The grid gives 5 x values (-13, -6.5, 0, 6.5, 13) and 4 z values (-9, -3, 3,
                    // 9), so 20 height samples reach the deck's edges.
                    for (float x = -DeckHalfX; x <= DeckHalfX; x += 6.5f)
                    for (float z = -DeckHalfZ; z <= DeckHalfZ; z += 6f)
                    {
                        float ground =
                            ZoneSystem.instance.GetGroundHeight(
                                candidate + new Vector3(x, 0f, z));
                        lowest = Mathf.Min(lowest, ground);
                        highest = Mathf.Max(highest, ground);
                    }
                    // A candidate counts only if every sample lies above 31.5 m. If none does,
                    // best stays at the player's position, bestTop at the player's height and
                    // fewest at float.MaxValue.
                    if (lowest > 31.5f && highest - lowest < fewest)
                    {
                        fewest = highest - lowest;
                        best = candidate;
                        bestTop = highest;
                    }
                }
            }
            // x and z are rounded to whole metres. y sits 0.4 m above the highest sample, so with
            // samples from 33.0 to 34.2 the deck is at 34.6.
            deck = new Vector3(Mathf.Round(best.x), bestTop + 0.4f,
                               Mathf.Round(best.z));
            // The ± figure is half the height spread, so a 1.2 m spread prints ±0.6.
            WorldTest.Info($"Obstholz: Bühne bei {deck} (Gelände dort ±{fewest / 2f:0.0} m)");
        }

        private static void LayDeck(Player player)
        {
            // Offsets start 1 m in from each edge and step by 2 m, giving 13 × 9 = 117 wood_floor
            // pieces with centres from -12 to 12 and -8 to 8.
            for (float x = -DeckHalfX + 1f; x < DeckHalfX; x += 2f)
            for (float z = -DeckHalfZ + 1f; z < DeckHalfZ; z += 2f)
                Put("wood_floor", new Vector3(x, 0f, z));
            // Puts the player 0.3 m above deck level and 1.5 m inside the +z edge.
            Move(player, deck + new Vector3(0f, 0.3f, DeckHalfZ - 1.5f));
            StageFree("nach dem Aufbau");
        }

        /// <summary>
        /// Reports, without failing, any networked object in the deck volume that the test did not
        /// spawn and that is none of the listed natural or loose kinds.
        /// </summary>
        private static void StageFree(string when)
        {
            WorldTest.Clear(deck, 24f);
            // The box is centred 1.6 m above deck with a half height of 1.2 m, so it checks the
            // band from 0.4 to 2.8 m above deck over the full deck area.
            List<string> stray = Physics
                .OverlapBox(deck + Vector3.up * 1.6f,
                            new Vector3(DeckHalfX, 1.2f, DeckHalfZ))
                .Select(c => c ? c.GetComponentInParent<ZNetView>() : null)
                .Where(v => v && !Spawned.Contains(v.gameObject)
                         && !v.GetComponent<Character>()
                         && !v.GetComponent<ItemDrop>()
                         && !v.GetComponent<TreeBase>()
                         && !v.GetComponent<Destructible>()
                         && !v.GetComponent<MineRock5>()
                         && !v.GetComponent<Pickable>()
                         && !v.GetComponent<TreeLog>()
                         && !v.GetComponent<MineRock>())
                .Select(v => Utils.GetPrefabName(v.gameObject))
                .Distinct().ToList();
            // Names are reduced to distinct prefab names, so ten leftover stones of one kind make
            // a single entry.
            if (stray.Count > 0)
                WorldTest.Info($"Obstholz: Bühne {when} nicht frei – " + string.Join(", ", stray));
        }

        /// <summary>
        /// Places a prefab at deck plus local with a yaw about the y axis and adds it to Spawned.
        /// If the prefab is not registered it records a failure and returns null.
        /// </summary>
        private static GameObject Put(string prefabName, Vector3 local, float yaw = 0f)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (!prefab) { WorldTest.Fail($"Obstholz: Prefab {prefabName} fehlt"); return null; }
            GameObject built = Object.Instantiate(prefab, deck + local,
                                                  Quaternion.Euler(0f, yaw, 0f));
            // Clears m_noSupportWear on every WearNTear in the new object's hierarchy, including
            // nested pieces.
            foreach (WearNTear piece in built.GetComponentsInChildren<WearNTear>())
                piece.m_noSupportWear = false;
            Spawned.Add(built);
            return built;
        }

        /// <summary>
        /// Negating both x and z equals a 180° turn, so (3, 0, 5) becomes (-3, 0, -5) while height
        /// is kept.
        /// </summary>
        private static Vector3 Turned(Vector3 local) => flip
            ? new Vector3(-local.x, local.y, -local.z) : local;

        /// <summary>
        /// Adds 180° to the yaw along with the mirrored position, so a flipped piece keeps the same
        /// facing relative to the stage layout.
        /// </summary>
        private static GameObject PutF(string prefabName, Vector3 local, float yaw = 0f) =>
            Put(prefabName, Turned(local), flip ? yaw + 180f : yaw);

        /// <summary>
        /// Turns camera and target alike, so the photo frames the same part of the flipped stage.
        /// </summary>
        private static void PhotoF(string name, Vector3 camera, Vector3 target, float fov) =>
            WorldTest.Photo(name, deck + Turned(camera), deck + Turned(target), fov);

        private static void FaceTheSun()
        {
            // flip is false when EnvMan has no instance; otherwise it is true when the sun
            // direction has a positive z component.
            flip = EnvMan.instance
                && EnvMan.instance.GetSunDirection().z > 0f;
        }

        private static void Park(Player walker)
        {
            // The post is 23 m along +z from the centre, or along -z when flipped, which is well
            // beyond the deck's 9 m half depth. Its height comes from the terrain there, not from
            // the deck.
            Vector3 post = deck + Turned(new Vector3(0f, 0f, 23f));
            post.y = ZoneSystem.instance.GetGroundHeight(post) + 0.3f;
            Move(walker, post);
        }

        private static void Remove(IEnumerable<GameObject> objects)
        {
            // Skips objects Unity already treats as destroyed, and copies to a list first so
            // Spawned.Remove below cannot change the sequence being looped, even when Spawned
            // itself is passed in.
            foreach (GameObject piece in objects.Where(go => go).ToList())
            {
                ZNetView view = piece.GetComponent<ZNetView>();
                // Valid networked objects go through ZNetScene.Destroy; everything else is removed
                // locally with Object.Destroy.
                if (view && view.IsValid()) ZNetScene.instance.Destroy(piece);
                else Object.Destroy(piece);
                Spawned.Remove(piece);
            }
        }

        private static void CleanUp()
        {
            // Passes a copy of Spawned. The following Clear also drops entries that Remove skipped
            // because they were already destroyed.
            Remove(Spawned.ToList());
            Spawned.Clear();
            // Test drops are cleared in a 60 m radius, much wider than the deck, to catch items
            // that rolled or were thrown off the stage.
            RemoveDrops(deck, 60f);
        }

        private static void RemoveDrops(Vector3 centre, float radius)
        {
            // Loops over a snapshot because destroying drops can change ItemDrop.s_instances while
            // the loop runs.
            foreach (ItemDrop drop in ItemDrop.s_instances.ToList())
            {
                if (!drop || !drop.m_nview || !drop.m_nview.IsValid()) continue;
                if (Vector3.Distance(drop.transform.position, centre) > radius) continue;
                string prefabName = Utils.GetPrefabName(drop.gameObject);
                // Only drops whose prefab starts with KM_, or that have one of the five listed
                // names, are removed; all other drops in range are left alone.
                if (!prefabName.StartsWith("KM_", StringComparison.Ordinal)
                    && prefabName != "YggdrasilPorridge"
                    && prefabName != "ArrowWood"
                    && prefabName != "RawMeat" && prefabName != "CookedMeat"
                    && prefabName != "LeatherScraps")
                    continue;
                // Takes ownership of the drop's network object before asking ZNetScene to destroy
                // it.
                drop.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(drop.gameObject);
            }
        }

        /// <summary>
        /// Teleports the character by setting transform and rigidbody together and clearing any
        /// movement, so nothing carries over from before the jump.
        /// </summary>
        private static void Move(Player walker, Vector3 position)
        {
            walker.m_autoRun = false;
            walker.m_moveDir = Vector3.zero;
            walker.transform.position = position;
            walker.m_body.position = position;
            walker.m_body.linearVelocity = Vector3.zero;
            // Resets m_maxAirAltitude to the new height.
            walker.m_maxAirAltitude = position.y;
            // Pushes the transform changes to the physics engine, so physics queries made straight
            // after the move see the new position.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Coroutine that teleports the walker to from and then auto-runs it along the level line
        /// towards to until it arrives or seconds have passed. It reports the outcome through done.
        /// </summary>
        private static IEnumerator Walk(Player walker, Vector3 from, Vector3 to, float seconds,
                                        Action<bool> done)
        {
            Move(walker, from);
            yield return new WaitForSeconds(0.4f);
            Vector3 direction = to - from;
            direction.y = 0f;
            // The direction is made level, so a target 2 m higher still gives a heading with no
            // vertical part.
            direction.Normalize();
            walker.transform.rotation = Quaternion.LookRotation(direction);
            walker.SetLookDir(direction);
            float end = Time.time + seconds;
            bool arrived = false;
            while (Time.time < end)
            {
                walker.SetLookDir(direction);
                walker.m_moveDir = direction;
                walker.m_autoRun = true;
                Vector3 left = to - walker.transform.position;
                left.y = 0f;
                // The walker has arrived when it is within 0.45 m horizontally or has passed the
                // target. For from (0,0,0) to (10,0,0), a walker at x = 10.6 has left = (-0.6,0,0)
                // and a negative dot product.
                if (left.magnitude < 0.45f || Vector3.Dot(left, direction) < 0f)
                { arrived = true; break; }
                // Input is renewed every physics step because movement is applied during fixed
                // updates.
                yield return new WaitForFixedUpdate();
            }
            walker.m_autoRun = false;
            walker.m_moveDir = Vector3.zero;
            // Waits 0.5 s after stopping so the character comes to rest before the caller reads
            // its position.
            yield return new WaitForSeconds(0.5f);
            done(arrived);
        }

        /// <summary>
        /// Gives null when the item prefab or its ItemDrop is missing, because of the ?. chain.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string id) =>
            ObjectDB.instance.GetItemPrefab(id)
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared;

        /// <summary>
        /// A prefab counts as unresolved when it is missing or its name starts with JVLmock.
        /// </summary>
        private static bool Unresolved(GameObject prefab) =>
            !prefab || prefab.name.StartsWith("JVLmock", StringComparison.Ordinal);

        /// <summary>
        /// Sums stack sizes rather than counting drops, so two drops of 3 within the radius give 6.
        /// The distance test is strict.
        /// </summary>
        private static int OnGround(string prefab, Vector3 centre, float radius) =>
            ItemDrop.s_instances.Where(d => d
                && Utils.GetPrefabName(d.gameObject) == prefab
                && Vector3.Distance(d.transform.position, centre) < radius)
                .Sum(d => d.m_itemData.m_stack);

        /// <summary>
        /// Returns enabled effect prefab names, without duplicates and sorted by ordinal order, so
        /// two lists can be compared with SequenceEqual. A null list or a null array gives an empty
        /// list.
        /// </summary>
        private static List<string> EffectNames(EffectList list) =>
            list?.m_effectPrefabs == null
                ? new List<string>()
                : list.m_effectPrefabs.Where(e => e != null && e.m_enabled && e.m_prefab)
                      .Select(e => e.m_prefab.name).Distinct()
                      .OrderBy(n => n, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Checks each orchard wood's item, tree prefab, damage modifiers, drop tables, log and
        /// stub variants, effects and forge-axe yield. Every problem found is gathered into one
        /// Fail message.
        /// </summary>
        private static void CheckWoodAndTrees()
        {
            List<string> problems = new List<string>();
            List<string> fells = new List<string>();
            List<string> beeches =
                EffectNames(ZNetScene.instance.GetPrefab("Beech1")
                                ?.GetComponent<TreeBase>()?.m_destroyedEffect);
            // Without Beech1's felling effects, borrowed would always be empty, so the check
            // against beech effects could not find anything.
            if (beeches.Count == 0)
                problems.Add("Beech1: Fäll-Effekt der Buche nicht lesbar, Vergleich nicht möglich");
            foreach (OrchardWood wood in Orchard.Woods)
            {
                ItemDrop.ItemData.SharedData item = Shared(wood.Item);
                GameObject prefab = ZNetScene.instance.GetPrefab(wood.Tree);
                Destructible destructible = prefab ? prefab.GetComponent<Destructible>() : null;
                DropOnDestroyed dropper = prefab ? prefab.GetComponent<DropOnDestroyed>() : null;
                // The checks are chained with else, so a wood whose item is broken gets only that
                // one problem and its tree is not examined.
                if (item == null || item.m_icons.Length == 0
                    || item.m_itemType != ItemDrop.ItemData.ItemType.Material)
                    problems.Add(wood.Item + ": Item fehlt oder ohne Icon");
                else if (!destructible || !dropper || !prefab.GetComponent<OrchardTree>()
                         || !prefab.GetComponent<Pickable>())
                    problems.Add(wood.Tree + ": Baum unvollständig");
                else
                {
                    HitData.DamageModifiers m = destructible.m_damages;
                    TreeBase treeBase = prefab.GetComponent<TreeBase>();
                    // Counts as axe only when chop is Normal and blunt, slash, pierce and fire are
                    // all Immune.
                    bool axeOnly = m.m_chop == HitData.DamageModifier.Normal
                                   && m.m_blunt == HitData.DamageModifier.Immune
                                   && m.m_slash  == HitData.DamageModifier.Immune
                                   && m.m_pierce == HitData.DamageModifier.Immune
                                   && m.m_fire   == HitData.DamageModifier.Immune;
                    DropTable table = dropper.m_dropWhenDestroyed;
                    DropTable fromTree = treeBase ? treeBase.m_dropWhenDestroyed : null;
                    // The DropOnDestroyed table must hold exactly two entries and drop exactly two
                    // rolls with one of each entry: wood with a stack of exactly WoodPerTree, and
                    // fruit with a minimum of 1. The TreeBase table must also hold exactly the
                    // wood and the fruit, with stacks unchecked.
                    bool drops =
                        table.m_drops.Count == 2 && table.m_oneOfEach
                        && table.m_dropMin == 2 && table.m_dropMax == 2
                        && table.m_drops.Any(d => d.m_item && d.m_item.name == wood.Item
                                                  && d.m_stackMin == Orchard.WoodPerTree && d.m_stackMax == Orchard.WoodPerTree)
                        && table.m_drops.Any(d => d.m_item && d.m_item.name == wood.Fruit
                                                  && d.m_stackMin == 1)
                        && fromTree != null && fromTree.m_drops.Count == 2
                        && fromTree.m_drops.Any(d => d.m_item && d.m_item.name == wood.Item)
                        && fromTree.m_drops.Any(d => d.m_item && d.m_item.name == wood.Fruit);
                    if (!axeOnly || !drops || !treeBase
                        || !treeBase.m_trunk || !treeBase.m_logSpawnPoint
                        || destructible.m_destructibleType != DestructibleType.Tree)
                        problems.Add($"{wood.Tree}: nur Axt {axeOnly}, TreeBase {(bool)treeBase},"
                                     + $" Drop-Tabellen {drops}, Typ {destructible.m_destructibleType}");
                    // First throws InvalidOperationException when no tree definition has this id.
                    string templateId = ContentLoader.Trees
                        .First(t => t.Id == wood.Tree).CloneFrom;
                    TreeBase beech = ZNetScene.instance.GetPrefab("Beech1")
                        ?.GetComponent<TreeBase>();
                    TreeLog trunk = treeBase && treeBase.m_logPrefab
                        ? treeBase.m_logPrefab.GetComponent<TreeLog>() : null;
                    TreeLog beechTrunk = beech && beech.m_logPrefab
                        ? beech.m_logPrefab.GetComponent<TreeLog>() : null;
                    // The falling log, its half log and the stump must all exist, and each must be
                    // a different object from Beech1's counterpart.
                    if (!treeBase || !beech || !treeBase.m_logPrefab || !treeBase.m_stubPrefab
                        || !trunk || !trunk.m_subLogPrefab || !beechTrunk
                        || !beechTrunk.m_subLogPrefab
                        || treeBase.m_logPrefab == beech.m_logPrefab
                        || trunk.m_subLogPrefab == beechTrunk.m_subLogPrefab
                        || treeBase.m_stubPrefab == beech.m_stubPrefab)
                        problems.Add(wood.Tree + ": Fallstamm, halber Stamm oder"
                                     + " Stumpf ist nicht als eigene Obstholz-Variante gesetzt");
                    Destructible clone = ZNetScene.instance.GetPrefab(templateId)
                        ?.GetComponent<Destructible>();
                    List<string> planted = clone
                        ? EffectNames(clone.m_destroyedEffect) : null;
                    List<string> orchard = EffectNames(destructible.m_destroyedEffect);
                    List<string> borrowed = orchard.Intersect(beeches).ToList();
                    List<string> struck = EffectNames(destructible.m_hitEffect);
                    // The felling effects must be non-empty, equal the template's sorted names and
                    // share nothing with Beech1's.
                    bool rightFelling = planted != null && orchard.Count > 0
                        && orchard.SequenceEqual(planted)
                        && borrowed.Count == 0;
                    bool rightStrike = struck.Contains("sfx_tree_hit")
                        && struck.Contains("vfx_SawDust");
                    if (!rightFelling || !rightStrike)
                        problems.Add($"{wood.Tree}: Fällen [{string.Join(", ", orchard)}] statt wie "
                                     + $"{templateId} [{(planted != null ? string.Join(", ", planted) : "Vorlage fehlt")}]"
                                     + $", davon von der Buche [{string.Join(", ", borrowed)}]"
                                     + $"; Treffer [{string.Join(", ", struck)}]"
                                     + $" mit Axthieb und Sägemehl {rightStrike}");
                    fells.Add(string.Join(" + ", orchard));
                    ForgeYield.Tally yield = ForgeYield.Simulate(
                        ForgeKind.Axe, 5f, 20, () => table.GetDropList());
                    int wood5 = yield.RolledOf(new[] { wood.Item });
                    int bonus = yield.Bonus.Values.Sum();
                    // The rolled wood is compared with the expected value only when the resource
                    // rate is 1; at rate 1.5 the expected value would be 300 but is not checked. A
                    // non-zero bonus fails at any rate.
                    int plain = Mathf.RoundToInt(200f * Game.m_resourceRate);
                    if (bonus != 0 || (Mathf.Approximately(Game.m_resourceRate, 1f)
                                       && wood5 != plain))
                        problems.Add(
                            $"{wood.Tree}: Schmiede-Axt ×5 würfelt {wood5} Holz (soll {plain})"
                            + $" mit Zuschlag {bonus} (soll 0)");
                }
            }
            if (problems.Count == 0)
                WorldTest.Ok($"Obstholz: {Orchard.Woods.Length} Hölzer, {Orchard.Woods.Length} Bäume nur mit der Axt fällbar,"
                   + $" je {Orchard.WoodPerTree} Holz + {Orchard.FruitPerTree} Frucht; "
                   + "eigene gefärbte Fallstämme und Stümpfe; Schmiede-Äxte (×5) geben keinen Zuschlag;"
                   + " gefällt mit dem Effekt des Bäumchens (" + string.Join(" / ", fells.Distinct())
                   + "), nichts von der großen Buche ("
                   + string.Join(", ", beeches) + "), Treffer mit Axthieb und Sägemehl");
            else WorldTest.Fail("Obstholz, Bäume: " + string.Join("; ", problems));
        }

        /// <summary>
        /// Builds a player hit with only chop and blunt damage, a fixed forward direction and the
        /// given tool tier stored as a short.
        /// </summary>
        private static HitData Blow(Player player, Vector3 point, float chop, float blunt, int tier)
        {
            HitData hit = new HitData
            {
                m_point = point,
                m_dir = Vector3.forward,
                m_toolTier = (short)tier,
                m_hitType = HitData.HitType.PlayerHit
            };
            hit.m_damage.m_chop = chop;
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(player);
            return hit;
        }

        private static GameObject PlantTree(TreeDef def, Vector3 local)
        {
            Vector3 spot = deck + local;
            // The tree stands on the terrain under deck plus local, not on the deck height.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            GameObject planted = Object.Instantiate(
                ZNetScene.instance.GetPrefab(def.Id), spot, Quaternion.identity);
            // Scales through ZNetView.SetLocalScale with the definition's Scale.
            planted.GetComponent<ZNetView>().SetLocalScale(Vector3.one * def.Scale);
            Spawned.Add(planted);
            return planted;
        }

        private static void CheckGiants()
        {
            // Gemessen wird am Prefab.
            List<string> problems = new List<string>();
            // Entries are added only for giants that pass, and the list is printed only when no
            // giant has a problem.
            List<string> summaries = new List<string>();
            foreach (OrchardWood wood in Orchard.Woods)
            {
                string id = OrchardGiants.Id(wood);
                GameObject prefab = ZNetScene.instance.GetPrefab(id);
                TreeBase trunk = prefab ? prefab.GetComponent<TreeBase>() : null;
                Pickable picked = prefab ? prefab.GetComponent<Pickable>() : null;
                TreeLog log = trunk && trunk.m_logPrefab
                    ? trunk.m_logPrefab.GetComponent<TreeLog>() : null;
                TreeLog half = log && log.m_subLogPrefab
                    ? log.m_subLogPrefab.GetComponent<TreeLog>() : null;
                // A giant needs a TreeBase, a Pickable, a log with a TreeLog and a half log with a
                // TreeLog, and both logs must be registered in ZNetScene under their names.
                if (!trunk || !picked || !log || !half
                    || !ZNetScene.instance.GetPrefab(log.name)
                    || !ZNetScene.instance.GetPrefab(half.name))
                {
                    problems.Add($"{id}: Baum {(bool)trunk}, Pflücken {(bool)picked}"
                                 + $", Stamm {(bool)log}, Hälfte {(bool)half}");
                }
                else
                {
                    // Wood per giant is the number of half-log points times the wood stackMin per
                    // half log; 3 points with 4 wood each give 12, which passes the check of more
                    // than 10.
                    int points = log.m_subLogPoints?.Length ?? 0;
                    int each = half.m_dropWhenDestroyed.m_drops
                        .Where(d => d.m_item && d.m_item.name == wood.Item)
                        .Sum(d => d.m_stackMin);
                    // Any drop of a different item in the log or half-log tables counts as foreign
                    // wood.
                    bool foreign = half.m_dropWhenDestroyed.m_drops.Concat(
                                       log.m_dropWhenDestroyed.m_drops)
                                   .Any(d => d.m_item && d.m_item.name != wood.Item);
                    bool gift = trunk.m_dropWhenDestroyed.m_drops.Any(
                        d => d.m_item && d.m_item.name == wood.Fruit);
                    int budded = ContentLoader.Hung.TryGetValue(id,
                        out ContentLoader.HungFruits hung) ? hung.Count : 0;
                    int yield = points * each;
                    // A localized name that still starts with '[' is treated as untranslated and
                    // counts as a problem.
                    if (picked.m_amount != OrchardGiants.FruitPerHarvest
                        || !picked.m_itemPrefab
                        || picked.m_itemPrefab.name != wood.Fruit
                        || trunk.m_minToolTier != OrchardGiants.ToolTier(wood)
                        || yield <= 10
                        || foreign || !gift || budded < 10
                        || Localization.instance.Localize(picked.m_overrideName)
                               .StartsWith("[", StringComparison.Ordinal))
                        problems.Add($"{id}: Ernte {picked.m_amount}, Axt {trunk.m_minToolTier}"
                                     + $" (soll {OrchardGiants.ToolTier(wood)}), Holz {points}×{each}, "
                                     + $"fremdes Holz {foreign}, Frucht beim Fällen {gift}"
                                     + $", Früchte in der Krone {budded}");
                    else summaries.Add($"{Localization.instance.Localize(picked.m_overrideName)}"
                                       + $" {yield} Holz/Stufe {trunk.m_minToolTier}/{budded} Früchte");
                }
            }
            if (problems.Count == 0)
                WorldTest.Ok($"Alte Obstbäume: {Orchard.Woods.Length} Arten aus der Birke, "
                   + $"{OrchardGiants.FruitPerHarvest} Früchte pro Ernte, {OrchardGiants.FruitOnFelling} beim Fällen – {string.Join("; ", summaries)}");
            else WorldTest.Fail("Alte Obstbäume: " + string.Join("; ", problems));
        }
    }
}
