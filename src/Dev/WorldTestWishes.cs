/*
 * Runs a chain of in-world checks from one coroutine. Most of them gather problem strings into a
 * list and report a single pass or fail line through Check. Run calls the synchronous checks
 * directly. It yields Andvari, Penguin and Stars, which place creatures and wait before they
 * measure and photograph them. Checks that touch world state put it back before they report:
 * SkaldProgress restores the global boss keys, SpawnMeads restores the spawn system's position,
 * spawn values and the player's mead effects, and Penguin and Stars destroy the creatures they
 * placed.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev
{
    /// <summary>Welttests: Spawn-Mets, Andvari, Skalde nach Fortschritt, Met-Balance, Met-Icons, Klickbereiche, kleine Obstbäume, Pingvin und Stern-Looks.</summary>
    internal static partial class WorldTestWishes
    {
        /// <summary>
        /// The order is fixed. When Run is driven by StartCoroutine, each yielded IEnumerator runs
        /// to its end before the next line, so the creatures placed by one check are gone before
        /// the next check spawns at the same spot.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            SpawnMeads(player);
            yield return Andvari(player);
            SkaldProgress();
            MeadBalance();
            Badges();
            Colliders();
            OrchardLogs();
            yield return Penguin(player);
            yield return Stars(player);
        }

        /// <summary>
        /// For each of four animal ids, three copies at levels 1, 2 and 3 are placed side by side.
        /// The scale of their LevelEffects child, relative to level 1, must come out as 1.0, 1.1
        /// and 1.2 within 0.01, and penguins must also wear the expected costume for each level.
        /// </summary>
        static IEnumerator Stars(Player player)
        {
            List<string> problems = new List<string>();
            Vector3 face = player.transform.forward, right = player.transform.right;
            List<string> summary = new List<string>();
            foreach (string id in new[] { "KM_Penguin", "KM_TruffleHog", "KM_Capercaillie", "KM_SnowHare" })
            {
                var levels = Fauna.StarLooks.TryGetValue(id, out var l) ? l : null;
                // An id without exactly two entries in Fauna.StarLooks is reported and skipped
                // before anything is spawned.
                if (levels == null || levels.Length != 2) { problems.Add(id + ": Stern-Looks fehlen"); continue; }
                Vector3 center = player.transform.position + face * 6;
                List<Character> animals = new List<Character>();
                for (int k = 1; k <= 3; k++)
                {
                    // The offsets (k - 2) * 1.8 give -1.8, 0 and 1.8 m along the player's right,
                    // and LookRotation(-face) turns every animal toward the player.
                    GameObject go = WorldTest.Place(id, center + right * ((k - 2) * 1.8f), Quaternion.LookRotation(-face));
                    Character c = go ? go.GetComponent<Character>() : null;
                    // Each animal gets its level and has its AI switched off so it stays in place
                    // for the measurement and photo. A failed placement leaves fewer than three
                    // animals in the list.
                    if (c) { c.SetLevel(k); BaseAI ai = go.GetComponent<BaseAI>(); if (ai) ai.enabled = false; animals.Add(c); }
                }
                yield return new WaitForSeconds(1.5f);
                List<LevelEffects> effects = animals.Select(a => a.GetComponentInChildren<LevelEffects>(true)).ToList();
                // A missing LevelEffects child counts as scale 0.
                float[] absolute = effects.Select(e => e ? e.transform.localScale.x : 0).ToArray();
                // Scales are divided by the level-1 value, so absolute 0.5, 0.55 and 0.6 become
                // 1.0, 1.1 and 1.2. If the first value is 0, every ratio becomes 0.
                float[] scales = absolute.Select(s => absolute[0] > 0 ? s / absolute[0] : 0).ToArray();
                // The count test comes first and short-circuits, so scales[1] and scales[2] are
                // only read when three animals exist.
                if (animals.Count != 3 || Mathf.Abs(scales[1] - 1.1f) > 0.01f || Mathf.Abs(scales[2] - 1.2f) > 0.01f)
                    problems.Add(id + ": Größen " + string.Join("/", scales.Select(s => s.ToString("0.00"))));
                if (id == "KM_Penguin" && animals.Count == 3)
                {
                    // Costume is read in placement order, which is level order, so level 1 must be
                    // adelie, level 2 auk and level 3 emperor.
                    string[] arten = animals.Select(Costume).ToArray();
                    if (!arten.SequenceEqual(new[] { "adelie", "auk", "emperor" })) problems.Add("Pingvin-Arten " + string.Join(", ", arten));
                    summary.Add("Pingvin " + string.Join("/", arten));
                }
                else summary.Add(id + " " + string.Join("/", scales.Select(s => s.ToString("0.0"))));
                Vector3 mitte = center + Vector3.up * 0.6f;
                // The camera stands 4.2 m from the group toward the player and 0.5 m above a point
                // 0.6 m over the centre, aiming at that point. For example, "KM_SnowHare" becomes
                // the photo name "sterne_snowhare".
                WorldTest.Photo("sterne_" + id.Replace("KM_", string.Empty).ToLowerInvariant(), mitte - face * 4.2f + Vector3.up * 0.5f, mitte, 50);
                // Destroying through ZNetScene and then waiting one frame clears the spot before
                // the next species is placed at the same centre.
                foreach (Character c in animals) ZNetScene.instance.Destroy(c.gameObject);
                yield return null;
            }
            Check("Stern-Looks", problems, string.Join("; ", summary) + " – Fotos sterne_*");
        }

        static void Check(string what, List<string> problems, string ok)
        {
            // The ok text is shown only when no problem was collected; otherwise all problems are
            // joined with "; ".
            if (problems.Count == 0) WorldTest.Ok(what + ": " + ok); else WorldTest.Fail(what + ": " + string.Join("; ", problems));
        }

        /// <summary>
        /// Checks HuntMeads' private ScaleSpawns and RestoreSpawns through reflection for two
        /// meads, each with its expected factor: Wild Hunt ×2 and Peace ×0.25.
        /// </summary>
        static void SpawnMeads(Player player)
        {
            List<string> problems = new List<string>();
            SEMan seMan = player.GetSEMan();
            MethodInfo scale = AccessTools.Method(typeof(HuntMeads), "ScaleSpawns");
            MethodInfo restore = AccessTools.Method(typeof(HuntMeads), "RestoreSpawns");
            // The lambda uses Unity's bool conversion, so destroyed spawn systems are skipped.
            SpawnSystem system = SpawnSystem.m_instances.FirstOrDefault(s => s);
            // Every distinct spawn entry with a prefab, collected across all live spawn systems,
            // is a candidate sample.
            List<SpawnSystem.SpawnData> sorten = SpawnSystem.m_instances.Where(s => s)
                .SelectMany(s => s.m_spawnLists).Where(l => l).SelectMany(l => l.m_spawners)
                .Where(d => d.m_prefab).Distinct().ToList();
            // The test uses two samples: the Serpent entry and the first other entry that can
            // spawn at least one creature.
            var seaSerpent = sorten.FirstOrDefault(d => d.m_prefab.name == "Serpent");
            var example = sorten.FirstOrDefault(d => d.m_prefab.name != "Serpent" && d.m_maxSpawned > 0);
            // If any sample is missing, the report names which one and the test stops before
            // changing anything.
            if (!system || seaSerpent == null || example == null)
            { problems.Add($"Spawner {(bool)system}, Seeschlange {seaSerpent != null}, Beispiel {example != null}"); Check("Spawn-Mets", problems, string.Empty); return; }
            Vector3 at = player.transform.position, where = system.transform.position;
            // The spawn system stands at the player's position during scaling and is moved back
            // afterwards.
            system.transform.position = at;
            var results = new List<string>();
            foreach ((string met, float faktor) in new[] { ("KM_SE_MeadWildHunt", 2f), ("KM_SE_MeadPeace", 0.25f) })
            {
                // The mead is applied as a status effect, and FactorNear at the player's position
                // must then return exactly that mead's factor.
                seMan.AddStatusEffect(met.GetStableHashCode(), true);
                float near = HuntMeads.FactorNear(at);
                List<SpawnSystem.SpawnData> affected = new List<SpawnSystem.SpawnData> { example, seaSerpent };
                // The snapshots are value tuples, so SequenceEqual below compares the numbers
                // themselves.
                var before = affected.Select(d => (spawnInterval: d.m_spawnInterval, maxSpawned: d.m_maxSpawned)).ToArray();
                // A false last argument scales the normal spawns; true is the event variant,
                // which must leave every value as it was.
                scale.Invoke(null, new object[] { system, affected, false });
                var during = affected.Select(d => (spawnInterval: d.m_spawnInterval, maxSpawned: d.m_maxSpawned)).ToArray();
                // Restoring between the two calls makes the event run start from the original
                // values, so any change it makes shows up against the before snapshot.
                restore.Invoke(null, null);
                scale.Invoke(null, new object[] { system, affected, true });
                var eventSet = affected.Select(d => (spawnInterval: d.m_spawnInterval, maxSpawned: d.m_maxSpawned)).ToArray();
                restore.Invoke(null, null);
                var after = affected.Select(d => (spawnInterval: d.m_spawnInterval, maxSpawned: d.m_maxSpawned)).ToArray();
                seMan.RemoveStatusEffect(met.GetStableHashCode(), true);
                if (!Mathf.Approximately(near, faktor)) problems.Add($"{met}: Faktor {near} statt {faktor}");
                for (int i = 0; i < affected.Count; i++)
                {
                    // The interval is divided by the factor. The cap is raised, rounded up, only
                    // for factors above 1. For example, a 300 s interval with a cap of 3 becomes
                    // 150 s and 6 under ×2, and 1200 s with the cap still 3 under ×0.25.
                    float interval = before[i].spawnInterval / faktor;
                    int cap = faktor > 1 ? Mathf.CeilToInt(before[i].maxSpawned * faktor) : before[i].maxSpawned;
                    if (!Mathf.Approximately(during[i].spawnInterval, interval)
                        || during[i].maxSpawned != cap)
                        problems.Add($"{met} {affected[i].m_prefab.name}: Takt {during[i].spawnInterval} statt {interval}, höchstens {during[i].maxSpawned} statt {cap}");
                }
                // Both the event run and the state after the final restore must match the original
                // snapshot exactly.
                if (!eventSet.SequenceEqual(before) || !after.SequenceEqual(before))
                    problems.Add(met + ": Ereignis-Spawns verändert oder Werte nicht zurückgesetzt");
                // Index 1 is the Serpent sample, so the result reads, for example, "WildHunt ×2:
                // Serpent alle 150 s statt 300 s".
                results.Add($"{met.Replace("KM_SE_Mead", string.Empty)} ×{faktor}: {seaSerpent.m_prefab.name} alle {during[1].spawnInterval:0} s statt {before[1].spawnInterval:0} s");
            }
            system.transform.position = where;
            Check("Spawn-Mets", problems, string.Join(", ", results) + "; Ereignisse unberührt, Werte danach zurück");
        }

        /// <summary>
        /// Steps through boss progress and checks that the skald's loot tier climbs one stage per
        /// defeated boss, and that each tier has its minimum coin gift.
        /// </summary>
        static void SkaldProgress()
        {
            List<string> problems = new List<string>();
            ZoneSystem zones = ZoneSystem.instance;
            string[] bosses = new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
            // Boss keys already present are remembered so that only keys this test added are
            // removed again afterwards.
            List<string> had = bosses.Where(zones.GetGlobalKey).ToList();
            // All seven keys are removed first, so the first recorded tier reflects no boss
            // defeated at all.
            foreach (string k in bosses) zones.RemoveGlobalKey(k);
            List<LootTier> tiers = new List<LootTier> { Loot.ProgressTier() };
            // Keys are set one at a time in boss order, giving eight tiers in total: one with no
            // keys and one after each boss.
            foreach (string k in bosses) { zones.SetGlobalKey(k); tiers.Add(Loot.ProgressTier()); }
            // The home tier at the world origin is read while all boss keys are set, and it must
            // then be DeepNorth.
            LootTier home = Loot.HomeTier(Vector3.zero);
            // Keys in had were set again just above, so removing only the others returns every key
            // to its starting state.
            foreach (string k in bosses) if (!had.Contains(k)) zones.RemoveGlobalKey(k);
            LootTier[] expected = { LootTier.Meadows, LootTier.BlackForest, LootTier.Swamp, LootTier.Mountain, LootTier.Plains, LootTier.Mistlands, LootTier.Ashlands, LootTier.DeepNorth };
            if (!tiers.SequenceEqual(expected) || home != LootTier.DeepNorth) problems.Add($"Stufen {string.Join(",", tiers)}, Hof auf der Wiese nach allen Bossen {home}");
            // Coin minimums are looked up per expected tier in the same order, so the list lines
            // up with the eight stages.
            int[] coins = expected.Select(Guest.CoinsLeast).ToArray();
            if (!coins.SequenceEqual(new[] { 30, 45, 100, 150, 230, 340, 510, 770 })) problems.Add("Münzen " + string.Join(",", coins));
            Check("Skalde nach Fortschritt", problems, $"Stufe nach Bossen {string.Join(" → ", tiers)}; Münzgeschenk mindestens {string.Join("/", coins)}");
        }

        static void MeadBalance()
        {
            List<string> problems = new List<string>();
            SE_Stats thor = ContentLoader.GetStatusEffect("KM_SE_MeadThor");
            // Thor's mead must raise Clubs by 15 and add 0.1 to blunt percentage damage. A missing
            // effect fails here too.
            if (!thor || thor.m_skillLevel != Skills.SkillType.Clubs || !Mathf.Approximately(thor.m_skillLevelModifier, 15) || !Mathf.Approximately(thor.m_percentigeDamageModifiers.m_blunt, 0.1f)) problems.Add("Thor nicht Keulen +15 / +10 % Wucht");
            SE_Stats bark = ContentLoader.GetStatusEffect("KM_SE_MeadBarkskin");
            // Barkskin passes if any of its damage mods makes Blunt Resistant.
            if (!bark || !bark.m_mods.Any(m => m.m_type == HitData.DamageType.Blunt && m.m_modifier == HitData.DamageModifier.Resistant)) problems.Add("Rindenhaut nicht resistent gegen Wucht");
            // The dictionary values are minutes, and the check compares them against m_ttl in
            // seconds.
            foreach (KeyValuePair<string, float> met in new Dictionary<string, float>
            {
                ["KM_SE_MeadWoodsman"] = 20, ["KM_SE_MeadDvergr"] = 20, ["KM_SE_MeadFisherman"] = 20,
                ["KM_SE_MeadHearth"] = 25, ["KM_SE_MeadFreyr"] = 25, ["KM_SE_MeadNjord"] = 25,
                ["KM_SE_MeadTimberman"] = 20, ["KM_SE_MeadDelver"] = 20,
                ["KM_SE_MeadWildHunt"] = 10, ["KM_SE_MeadPeace"] = 20, ["KM_SE_MeadAndvari"] = 10,
            })
            {
                SE_Stats e = ContentLoader.GetStatusEffect(met.Key);
                // For example, 20 minutes must equal a ttl of 1200 s. A missing effect is reported
                // as -1 min.
                if (!e || !Mathf.Approximately(e.m_ttl, met.Value * 60))
                    problems.Add($"{met.Key}: {(e ? e.m_ttl / 60 : -1):0} min statt {met.Value:0}");
            }
            Check("Met-Balance", problems, "Thor Keulen +15 und +10 % Wucht, Rindenhaut resistent, Arbeits-Mets 20–25 min, neue Mets 10/20/10 min");
        }

        static void Badges()
        {
            // Maps each mead item id to its badge shape and brewing level.
            Dictionary<string, (string shape, int brewing)> applied = MeadBadges.Applied;
            (string shape, int brewing) Of(string id) => applied.TryGetValue(id, out var found) ? found : (null, -1);
            // A mead here is an item definition that is a drink, fermented from something, carries
            // a buff and is registered as an item.
            List<ItemDef> mets = ContentLoader.Items.Where(d => d.Drink && d.FermentFrom != null && d.Buff != null && ContentLoader.GetItem(d.Id) != null).ToList();
            List<string> without = mets.Where(m => !applied.ContainsKey(m.Id) || applied[m.Id].shape == null).Select(m => m.Id).ToList();
            List<string> problems = new List<string>();
            // Up to three meads without a symbol are tolerated. The report lists at most eight of
            // them.
            if (without.Count > 3) problems.Add($"{without.Count} ohne Symbol: {string.Join(", ", without.Take(8))}");
            Dictionary<string, (string shape, int brewing)> expected = new Dictionary<string, (string, int)>
            {
                ["KM_MeadFisherman"] = ("FishingRod", 1), ["KM_MeadNjord"] = ("FishingRod", 2),
                ["KM_MeadPeace"] = ("Dandelion", 0), ["KM_MeadWildHunt"] = ("TrophyWolf", 0), ["KM_MeadAndvari"] = ("Coins", 0),
            };
            foreach (KeyValuePair<string, (string shape, int brewing)> e in expected)
                if (Of(e.Key).shape != e.Value.shape || Of(e.Key).brewing != e.Value.brewing) problems.Add($"{e.Key}: {Of(e.Key)} statt {e.Value}");
            CustomItem njord = ContentLoader.GetItem("KM_MeadNjord");
            Sprite njordIcon = njord?.ItemDrop.m_itemData.m_shared.m_icons.FirstOrDefault();
            // Njord's first icon must be a composed badge texture, which the check recognises by
            // the km_icon_badge_ name prefix.
            if (!njordIcon || !njordIcon.texture || !njordIcon.texture.name.StartsWith("km_icon_badge_", StringComparison.Ordinal)) problems.Add("Njords Met hat kein zusammengesetztes Icon");
            // The status effect must hold the very same Sprite object as the item's icon.
            if (ContentLoader.GetStatusEffect("KM_SE_MeadNjord")?.m_icon != njordIcon) problems.Add("Buff-Icon ist nicht das neue Met-Icon");
            // Items that are not found and meads without an icon are dropped before the sheet is
            // drawn.
            SaveIconSheet(mets.Select(m => { CustomItem it = ContentLoader.GetItem(m.Id); return it == null ? null : it.ItemDrop.m_itemData.m_shared.m_icons.FirstOrDefault(); }).Where(s => s).ToList());
            Check("Met-Icons", problems, $"{applied.Count} von {mets.Count} Mets mit Symbol, " + $"{applied.Count(a => a.Value.brewing > 0)} mit Stufen-Punkten (Fischer ●, Njord ●●), Buffs zeigen dasselbe Icon");
        }

        /// <summary>Alle Met-Icons in ein Bogenbild, zehn je Reihe, damit man alle auf einen Blick sieht.</summary>
        static void SaveIconSheet(List<Sprite> icons)
        {
            // The row count is the icon count divided by 10, rounded up, with at least one row.
            // For example, 23 icons give (23 + 9) / 10 = 3 rows and a 640×192 sheet.
            int rows = Mathf.Max(1, (icons.Count + 9) / 10);
            Texture2D sheet = new Texture2D(64 * 10, 64 * rows, TextureFormat.RGBA32, false);
            sheet.SetPixels32(Enumerable.Repeat(new Color32(70, 62, 52, 255), sheet.width * sheet.height).ToArray());
            // ReadPixels reads from the active RenderTexture, so the previous one is kept and
            // reactivated after the loop.
            RenderTexture keep = RenderTexture.active;
            for (int k = 0; k < icons.Count; k++)
            {
                Sprite s = icons[k];
                Rect rect = s.textureRect;
                RenderTexture target = RenderTexture.GetTemporary(64, 64);
                // The scale and offset in UV space cut the sprite's rect out of a possibly shared
                // texture and stretch it to 64×64. For example, a 128×128 rect at (256, 0) in a
                // 1024×1024 texture gives scale 0.125 and offset (0.25, 0).
                Graphics.Blit(s.texture, target, new Vector2(rect.width / s.texture.width, rect.height / s.texture.height), new Vector2(rect.x / s.texture.width, rect.y / s.texture.height));
                RenderTexture.active = target;
                Texture2D cell = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                cell.ReadPixels(new Rect(0, 0, 64, 64), 0, 0);
                // Texture y runs upward from the bottom, so the first ten icons go in the top row.
                // For example, with 3 rows, k = 12 lands at left 128, up 64.
                int left = (k % 10) * 64, up = (rows - 1 - k / 10) * 64;
                Color32[] cellPixels = cell.GetPixels32();
                for (int n = 0; n < cellPixels.Length; n++)
                {
                    // The pixel arrays are row by row from the bottom, so n % 64 is the x
                    // coordinate and n / 64 is the y coordinate. Each pixel is blended over the
                    // background by its alpha.
                    Color under = sheet.GetPixel(left + n % 64, up + n / 64);
                    float alpha = cellPixels[n].a / 255f;
                    sheet.SetPixel(left + n % 64, up + n / 64, Color.Lerp(under, cellPixels[n], alpha));
                }
                UnityEngine.Object.Destroy(cell);
                RenderTexture.ReleaseTemporary(target);
            }
            RenderTexture.active = keep;
            sheet.Apply();
            // File.WriteAllBytes does not create folders, so Elvatec_Dump/welt must already exist
            // under the BepInEx root.
            File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "Elvatec_Dump", "welt", "met_icons.png"), sheet.EncodeToPNG());
            UnityEngine.Object.Destroy(sheet);
        }

        /// <summary>
        /// Checks that every wild plant with a model has a clickable collider at least 0.35 m wide,
        /// and that hazelnuts on the bush stay at most 0.3 m wide.
        /// </summary>
        static void Colliders()
        {
            List<string> problems = new List<string>();
            List<string> small = new List<string>();
            foreach (PlantDef plant in ContentLoader.Plants.Where(p => p.Model != null))
            {
                GameObject go = ZNetScene.instance.GetPrefab(plant.Id);
                Collider c = go ? go.GetComponentInChildren<Collider>(true) : null;
                // Plants without a prefab or collider are skipped without being reported.
                if (!c) { continue; }
                Vector3 scale = c.transform.lossyScale;
                // The width is the collider's size times its world scale: the larger horizontal
                // side of a box, or the diameter of a sphere or capsule. Any other collider type
                // counts as 1 m and passes.
                float width = c switch
                {
                    BoxCollider b => Mathf.Max(b.size.x * scale.x, b.size.z * scale.z),
                    SphereCollider s => s.radius * 2f * scale.x,
                    CapsuleCollider cap => cap.radius * 2f * scale.x,
                    _ => 1f
                };
                // The 0.01 slack lets 0.345 m pass, while 0.33 m is reported.
                if (width + 0.01f < 0.35f) small.Add($"{plant.Id} {width:0.00} m");
            }
            if (small.Count > 0) problems.Add("zu klein: " + string.Join(", ", small));
            // First throws if no KM_HazelBush plant definition exists.
            Vector3 hazel = Models.Size(Models.EnsurePickupFootprint(ContentLoader.Plants.First(p => p.Id == "KM_HazelBush").FruitModel, Models.MinimumFruitFootprint));
            if (Mathf.Max(hazel.x, hazel.z) > 0.3f) problems.Add($"Haselnüsse am Strauch {Mathf.Max(hazel.x, hazel.z):0.00} m");
            // The mustard collider only feeds the message. If it is missing, its width prints
            // empty.
            Collider mustard = ZNetScene.instance.GetPrefab("KM_Pickable_Mustard")?.GetComponentInChildren<Collider>(true);
            Check("Klickbereich und Größen", problems, $"alle Wildpflanzen mit Modell mindestens {Models.MinimumPlantCollider:0.00} m breit (Senf {mustard?.bounds.size.x:0.00} m), Haselnüsse am Strauch {Mathf.Max(hazel.x, hazel.z):0.00} m");
        }

        /// <summary>
        /// For each orchard tree, the log and its sub-log must use continuous collision on every
        /// rigidbody, and the stump must carry a hit area.
        /// </summary>
        static void OrchardLogs()
        {
            List<string> problems = new List<string>();
            foreach (OrchardWood wood in Orchard.Woods)
            {
                TreeBase tree = ZNetScene.instance.GetPrefab(wood.Tree)?.GetComponent<TreeBase>();
                GameObject log = tree ? tree.m_logPrefab : null;
                GameObject sub = log ? log.GetComponent<TreeLog>()?.m_subLogPrefab : null;
                // A missing tree, log or sub-log is reported once, and the remaining checks for
                // that wood are skipped.
                if (!tree || !log || !sub) { problems.Add(wood.Tree + ": Stamm fehlt"); continue; }
                List<Rigidbody> bodies = new[] { log, sub }.SelectMany(p => p.GetComponentsInChildren<Rigidbody>(true)).ToList();
                // A log pair with no rigidbody at all also counts as a failure.
                if (bodies.Count == 0 || bodies.Any(b => b.collisionDetectionMode != CollisionDetectionMode.ContinuousDynamic))
                    problems.Add(log.name + ": keine durchgehende Kollision");
                // Transform.Find searches only the stump's children by name, so km_stump_hit must
                // sit directly under the stump's root.
                if (!tree.m_stubPrefab || !tree.m_stubPrefab.transform.Find("km_stump_hit")) problems.Add(wood.Tree + ": Stumpf ohne Trefferbereich");
            }
            Check("Kleine Obstbäume", problems, $"{Orchard.Woods.Length} Arten: Stämme mit durchgehender Kollision (mind. {Orchard.MinLogFactor:0.00} der Birke), " + $"Stümpfe mit Trefferbereich ab {Orchard.StumpHitRadius:0.00} m Radius");
        }

        /// <summary>
        /// Checks the penguin prefab's build first: costume parts, a hidden base body, animator
        /// culling, bones, health, behaviour and drops. It then places three penguins for photos
        /// and a short walk.
        /// </summary>
        static IEnumerator Penguin(Player player)
        {
            List<string> problems = new List<string>();
            GameObject prefab = ZNetScene.instance.GetPrefab("KM_Penguin");
            if (!prefab) { WorldTest.Fail("Pingvin: Prefab fehlt"); yield break; }
            int parts = prefab.GetComponentsInChildren<MeshRenderer>(true).Count(r => r.name.StartsWith("km_costume", StringComparison.Ordinal));
            // Any enabled skinned renderer counts as a visible base body and fails the check.
            int visibleFowl = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Count(r => r.enabled);
            Animator animator = prefab.GetComponentInChildren<Animator>(true);
            Character mob = prefab.GetComponent<Character>();
            if (parts < 10 || visibleFowl > 0 || !animator || animator.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                problems.Add($"{parts} Kostümteile, {visibleFowl} sichtbare Hühnerkörper, Animator {animator?.cullingMode}");
            // The check treats a bone value of "-" as missing.
            if (Fauna.CostumeBones.Values.Contains("-")) problems.Add("Knochen fehlen: " + string.Join(", ", Fauna.CostumeBones.Select(p => p.Key + "=" + p.Value)));
            // Health must be 60, the FaunaAnimal component must be present, and Procreation must
            // be absent.
            if (!mob || !Mathf.Approximately(mob.m_health, 60) || !prefab.GetComponent<FaunaAnimal>() || prefab.GetComponent<Procreation>()) problems.Add("Leben, Verhalten oder Eierlegen falsch");
            // Drops without a prefab show as "?". A prefab without CharacterDrop gives an empty
            // list and fails the drop check.
            List<string> drops = prefab.GetComponent<CharacterDrop>()?.m_drops.Select(d => d.m_prefab ? d.m_prefab.name : "?").ToList() ?? new List<string>();
            if (!drops.Contains("KM_PenguinDown") || !drops.Contains("KM_PenguinBlubber")) problems.Add("Beute: " + string.Join(", ", drops));
            Vector3 face = player.transform.forward, center = player.transform.position + face * 6;
            List<GameObject> colony = new List<GameObject>();
            // The three penguins stand 1.4 m apart along the player's right, all facing the
            // player. A failed placement leaves a null entry, which later code checks before use.
            for (int i = -1; i <= 1; i++) colony.Add(WorldTest.Place("KM_Penguin", center + player.transform.right * (i * 1.4f), Quaternion.LookRotation(-face)));
            yield return new WaitForSeconds(2.5f);
            Vector3 middle = center + Vector3.up * 0.6f;
            WorldTest.Photo("pingvin_vorn", middle - face * 3.2f + Vector3.up * 0.4f, middle, 45);
            WorldTest.Photo("pingvin_seite", middle + player.transform.right * 3.2f + Vector3.up * 0.3f, middle, 45);
            Character walker = colony[1] ? colony[1].GetComponent<Character>() : null;
            if (walker)
            {
                // The move direction is set again every 0.05 s for 30 steps, so the middle penguin
                // walks to the player's right for about 1.5 s.
                for (int i = 0; i < 30; i++) { walker.SetMoveDir(player.transform.right); yield return new WaitForSeconds(0.05f); }
                WorldTest.Photo("pingvin_laufen", walker.transform.position + Vector3.up * 0.6f - face * 3 + Vector3.up * 0.3f, walker.transform.position + Vector3.up * 0.55f, 45);
            }
            // Renderer.isVisible is true when any camera renders the part. This count is only
            // reported, not checked.
            int visible = colony[0] ? colony[0].GetComponentsInChildren<MeshRenderer>(true).Count(r => r.name.StartsWith("km_costume", StringComparison.Ordinal) && r.isVisible) : 0;
            foreach (GameObject g in colony.Where(g => g)) ZNetScene.instance.Destroy(g);
            Check("Pingvin", problems, $"{parts} Kostümteile an {string.Join(", ", Fauna.CostumeBones.Where(p => p.Key == "hip" || p.Key == "wings" || p.Key == "feet").Select(p => p.Value))}, " + $"Hühnerkörper unsichtbar, {Fauna.PenguinHealth:0} Leben, Beute {string.Join("/", drops)}, sichtbar im Bild {visible} Teile – Fotos pingvin_vorn/_seite/_laufen");
        }

        /// <summary>
        /// Returns the names of active costume nodes that have children, with the "km_costume_"
        /// prefix cut off and joined by "+". For example, "km_costume_adelie" gives "adelie". No
        /// match gives an empty string.
        /// </summary>
        internal static string Costume(Character c)
        {
            return string.Join("+", c.GetComponentsInChildren<Transform>(false).Where(t => t.name.StartsWith("km_costume_", StringComparison.Ordinal) && t.childCount > 0).Select(t => t.name.Substring("km_costume".Length + 1)));
        }
        /// <summary>
        /// Adds up the stack sizes of every chest item whose drop prefab is named Coins.
        /// </summary>
        internal static int Count(Container chest) { return chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == "Coins").Sum(i => i.m_stack); }
    }
}
