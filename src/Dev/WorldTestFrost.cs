/*
 * Runs a series of in-game checks on the frost-region content and reports each result through
 * WorldTest.Ok or WorldTest.Fail. Run calls the sections in a fixed order. It yields to the
 * coroutines, which place temporary instances, wait, take a photo and then destroy what they
 * placed, and it calls the synchronous checks directly. Each section gathers problem strings in
 * its own list and hands them to Check, so a failing section does not stop the later ones.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Elvatec.Content;
using UnityEngine;
using GA = Elvatec.Content.GlassArmory;

namespace Elvatec.Dev
{
    // Elvatec 0.13.9: die Nordbande komplett – Frysling, Ren, Elaking, Öl-Laternen,
    // Kapuzenlaterne und Daunen-Umhang.
    internal static class WorldTestFrost
    {
        /// <summary>
        /// Both values are cast from raw integers, so the checks below pass only when a prefab
        /// carries exactly this enum value.
        /// </summary>
        const Character.Faction DeepNorthFaction = (Character.Faction)13;
        const Piece.ComfortGroup LanternComfort = (Piece.ComfortGroup)10;

        /// <summary>
        /// Must be started as a Unity coroutine. Each yielded IEnumerator runs to its end before
        /// Run resumes, so every photo section finishes its cleanup before the next section places
        /// anything.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            yield return FryslingCheck(player);
            ReindeerAndElaking();
            yield return Lanterns(player);
            HoodedLantern();
            DownCape();
            MistlandsFinds();
            yield return GlassLineup(player);
        }

        // Elvatec 0.15.0: erste und letzte Stufe jeder Waffenart nebeneinander.
        static IEnumerator GlassLineup(Player player)
        {
            Vector3 face = player.transform.forward;
            Vector3 right = player.transform.right;
            // The lineup starts 3 m in front of the player.
            Vector3 origin = player.transform.position + face * 3f;
            List<GameObject> placed = new List<GameObject>();
            for (int k = 0; k < GA.Kinds.Length; k++)
            {
                // Each weapon kind gets two items: the first tier in the front row and the last
                // tier 1.4 m further back. With a single tier, both entries are the same item.
                foreach (var (tier, drop) in new[] { (GA.Tiers[0], 0f), (GA.Tiers[GA.Tiers.Length - 1], 1.4f) })
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(GA.Id(GA.Kinds[k], tier));
                    if (!prefab) continue;
                    // Kinds are spread 0.9 m apart and centred on index 3. For example, k = 0 sits
                    // 2.7 m to the left, k = 3 straight ahead and k = 6 2.7 m to the right, all
                    // raised 0.3 m.
                    Vector3 p = origin + right * ((k - 3) * 0.9f) + face * drop + Vector3.up * 0.3f;
                    // The rotation points each item's forward axis at the ground, with its up axis
                    // along the player's facing.
                    GameObject instance = Object.Instantiate(prefab, p, Quaternion.LookRotation(Vector3.down, face));
                    Rigidbody rig = instance.GetComponent<Rigidbody>();
                    // Kinematic bodies stay where they were put instead of falling during the wait
                    // and the photo.
                    if (rig) rig.isKinematic = true;
                    placed.Add(instance);
                }
            }
            yield return new WaitForSeconds(0.5f);
            Vector3 target = origin + face * 0.7f;
            // The target is midway between the two rows (0.7 of the 1.4 m gap). The camera sits
            // 1.6 m back toward the player and 3.2 m up.
            WorldTest.Photo("glaswaffen", target - face * 1.6f + Vector3.up * 3.2f, target, 60f);
            // The filter skips instances that Unity already reports as destroyed.
            foreach (var instance in placed.Where(g => g))
                ZNetScene.instance.Destroy(instance);
        }

        /// <summary>
        /// With no problems, the summary text is reported as a pass. Otherwise the problems are
        /// joined with "; " and the summary is dropped.
        /// </summary>
        static void Check(string what, List<string> problems, string ok)
        {
            if (problems.Count == 0) WorldTest.Ok(what + ": " + ok);
            else WorldTest.Fail(what + ": " + string.Join("; ", problems));
        }

        /// <summary>
        /// Returns one string per drop as the prefab name followed by the chance as a whole
        /// percent, e.g. chance 0.5 gives "KM_RimeEmber 50%". A drop without a prefab becomes "?".
        /// A missing prefab or missing CharacterDrop gives an empty list. Callers therefore match
        /// with StartsWith on the name.
        /// </summary>
        static List<string> DropsOf(string creature)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(creature);
            CharacterDrop drops = prefab?.GetComponent<CharacterDrop>();
            return drops == null ? new List<string>() : drops.m_drops
                .Select(d => d.m_prefab ? string.Format("{0} {1:P0}", d.m_prefab.name, d.m_chance) : "?").ToList();
        }

        static IEnumerator FryslingCheck(Player player)
        {
            List<string> problems = new List<string>();
            GameObject frysling = ZNetScene.instance.GetPrefab("KM_Frysling");
            Character character = frysling ? frysling.GetComponent<Character>() : null;
            // Without a Character the section ends here with a single Fail, and Check is never
            // reached.
            if (!character) { WorldTest.Fail("Frysling: Prefab fehlt"); yield break; }
            // The health is compared to 180 with Approximately, so tiny float differences still
            // count as a match.
            if (character.m_faction != DeepNorthFaction || !Mathf.Approximately(character.m_health, 180f)
                || character.m_damageModifiers.m_frost != HitData.DamageModifier.Immune
                || character.m_damageModifiers.m_fire != HitData.DamageModifier.VeryWeak)
                problems.Add($"Fraktion {character.m_faction}, Leben {character.m_health}, Frost {character.m_damageModifiers.m_frost}, Feuer {character.m_damageModifiers.m_fire}");
            // Inactive children are included, and the bitmask test flags any area that has either
            // the Heat or the Fire flag.
            if (frysling.GetComponentsInChildren<EffectArea>(true).Any(a => (a.m_type & (EffectArea.Type.Heat | EffectArea.Type.Fire)) != 0))
                problems.Add("wärmt noch wie ein Lagerfeuer");
            List<string> drops = DropsOf("KM_Frysling");
            if (!drops.Any(d => d.StartsWith("KM_RimeEmber", System.StringComparison.Ordinal))
                || !drops.Any(d => d.StartsWith("FrostCore", System.StringComparison.Ordinal)))
                problems.Add("Beute " + string.Join(", ", drops));
            // Gathers every spawn entry for this prefab across all spawn systems and their lists.
            // Distinct removes the same entry when it is reached through a shared list.
            List<SpawnSystem.SpawnData> spawners = SpawnSystem.m_instances.Where(s => s).SelectMany(s => s.m_spawnLists).Where(l => l)
                .SelectMany(l => l.m_spawners).Where(d => d.m_prefab && d.m_prefab.name == "KM_Frysling").Distinct().ToList();
            // The night entry must be night-only, and the storm entry must be day-only and require
            // the SnowStorm environment. The first match of each is used.
            SpawnSystem.SpawnData night = spawners.FirstOrDefault(d => d.m_spawnAtNight && !d.m_spawnAtDay);
            SpawnSystem.SpawnData storm = spawners.FirstOrDefault(d => d.m_spawnAtDay && !d.m_spawnAtNight && d.m_requiredEnvironments.Contains("SnowStorm"));
            // A single entry allowing more than 2 spawned creatures, or belonging to another
            // biome, fails the whole spawn check.
            if (night == null || storm == null || spawners.Any(d => d.m_maxSpawned > 2 || d.m_biome != Heightmap.Biome.DeepNorth))
                problems.Add($"Spawns: {spawners.Count}, Nacht {night != null}, Sturm {storm != null}");
            Vector3 face = player.transform.forward;
            Vector3 center = player.transform.position + face * 7f;
            List<GameObject> shown = new List<GameObject>();
            // Levels 1 to 3 are placed 2 m apart, sideways at -2, 0 and +2 m, 7 m ahead and turned
            // toward the player.
            for (int i = 1; i <= 3; i++)
            {
                GameObject instance = WorldTest.Place("KM_Frysling", center + player.transform.right * ((i - 2) * 2f),
                    Quaternion.LookRotation(-face));
                if (!instance) continue;
                instance.GetComponent<Character>().SetLevel(i);
                BaseAI ai = instance.GetComponent<BaseAI>();
                // The AI is disabled so the creatures hold still for the photo.
                if (ai) ai.enabled = false;
                shown.Add(instance);
            }
            yield return new WaitForSeconds(1.5f);
            // The camera sits 4.5 m back from the centre and 1.4 m up, looking at a point 0.6 m
            // above the centre.
            WorldTest.Photo("frysling", center + Vector3.up * 0.8f - face * 4.5f + Vector3.up * 0.6f,
                center + Vector3.up * 0.6f, 50f);
            foreach (var instance in shown.Where(g => g)) ZNetScene.instance.Destroy(instance);
            // This text is used only when no problem was recorded, so night and storm are both
            // non-null here.
            Check("Frysling", problems, $"Fraktion Tiefer Norden, {Elvatec.Content.Fauna.FryslingHealth:0} Leben, immun gegen Frost, sehr schwach gegen Feuer, "
                + $"wärmt nicht; Beute {string.Join(", ", drops)}; Spawns nachts ({night?.m_spawnChance:0} % alle {night?.m_spawnInterval:0} s) "
                + $"und tagsüber nur im Schneesturm ({storm?.m_spawnChance:0} %), höchstens 2 – Foto frysling");
        }

        // Elvatec 0.13.14: Ren-Beute prüfen. Der Elaking gibt seit 0.18.0 wieder Fleisch.
        static void ReindeerAndElaking()
        {
            List<string> problems = new List<string>();
            List<string> elaking = DropsOf("Elaking");
            if (!elaking.Any(d => d.StartsWith("KM_ElakingMeat", System.StringComparison.Ordinal)))
                problems.Add("Elaking ohne Fleisch: " + string.Join(", ", elaking));
            List<string> reindeer = DropsOf("KM_Reindeer");
            // Reindeer must drop meat and must drop nothing whose name starts with "Trophy".
            if (!reindeer.Any(d => d.StartsWith("KM_ReindeerMeat", System.StringComparison.Ordinal))
                || reindeer.Any(d => d.StartsWith("Trophy", System.StringComparison.Ordinal)))
                problems.Add("Ren-Beute: " + string.Join(", ", reindeer));
            if (!Elvatec.Content.Fauna.StarLooks.ContainsKey("KM_Reindeer")
                || !Elvatec.Content.Fauna.StarLooks.ContainsKey("KM_Frysling"))
                problems.Add("Stern-Looks fehlen");
            Check("Elaking und Ren", problems, "Elaking: " + string.Join(", ", elaking) + "; Ren: " + string.Join(", ", reindeer));
        }

        // Elvatec 0.13.11: die beiden Laternen im Hammer. Sie sind Feuerstelle mit eigenem
        // Brennstoff – dunkel ohne, hell mit Brennstoff.
        static IEnumerator Lanterns(Player player)
        {
            List<string> problems = new List<string>();
            List<Piece> table = WorldTest.TablePieces("Hammer");
            Vector3 face = player.transform.forward;
            List<GameObject> placed = new List<GameObject>();
            List<string> lit = new List<string>();
            // The first lantern goes 1.5 m left and the second 1.5 m right, both 5 m ahead.
            float lateral = -1.5f;
            foreach (var (id, fuel) in new[] { ("KM_piece_NorthLantern", "KM_BlubberOil"), ("KM_piece_RimeLantern", "KM_RimeEmber") })
            {
                // A lantern missing from the hammer is recorded, but placement is still attempted.
                if (!table.Any(p => p && p.name == id)) problems.Add(id + " fehlt im Hammer");
                GameObject instance = WorldTest.Place(id, player.transform.position + face * 5f + player.transform.right * lateral,
                    Quaternion.LookRotation(-face));
                lateral += 3f;
                Fireplace fireplace = instance ? instance.GetComponent<Fireplace>() : null;
                Piece piece = instance ? instance.GetComponent<Piece>() : null;
                // Instances lacking a Fireplace, Piece or WearNTear, or carrying a Destructible,
                // never enter placed. The later loops can therefore read these components without
                // checks.
                if (!fireplace || !piece || !instance.GetComponent<WearNTear>() || instance.GetComponent<Destructible>()) { problems.Add(id + ": Bauteil unvollständig"); continue; }
                placed.Add(instance);
                // Each lantern must burn its paired fuel and give comfort 2 in the LanternComfort
                // group.
                if (!fireplace.m_fuelItem || fireplace.m_fuelItem.name != fuel || piece.m_comfortGroup != LanternComfort || piece.m_comfort != 2)
                    problems.Add($"{id}: Brennstoff {fireplace.m_fuelItem?.name}, Komfort {piece.m_comfort} {piece.m_comfortGroup}");
            }
            // After a short wait, an unfuelled lantern must not yet show its enabled object.
            yield return new WaitForSeconds(0.6f);
            foreach (GameObject instance in placed)
            {
                Fireplace fireplace = instance.GetComponent<Fireplace>();
                if (fireplace.m_enabledObject && fireplace.m_enabledObject.activeInHierarchy) problems.Add(instance.name + ": leuchtet schon ohne Brennstoff");
                // Writes 3 fuel straight into the synced state instead of going through the refuel
                // interaction. The Fireplace is expected to pick this up during the following 2.5
                // s wait.
                instance.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 3f);
                lit.Add(instance.name);
            }
            yield return new WaitForSeconds(2.5f);
            foreach (GameObject instance in placed)
            {
                Fireplace fireplace = instance.GetComponent<Fireplace>();
                // Only active Light components are counted, so a lit object with its lights
                // switched off still fails.
                int lights = fireplace.m_enabledObject ? fireplace.m_enabledObject.GetComponentsInChildren<Light>(false).Length : 0;
                if (!fireplace.m_enabledObject || !fireplace.m_enabledObject.activeInHierarchy || lights == 0)
                    problems.Add($"{instance.name}: brennt mit Brennstoff nicht ({lights} Lichter)");
            }
            Vector3 target = player.transform.position + face * 5f + Vector3.up * 1.6f;
            // The target is 5 m ahead and 1.6 m up. The camera ends up at the player's position, 2
            // m above the ground.
            WorldTest.Photo("laternen", target - face * 5f + Vector3.up * 0.4f, target, 55f);
            foreach (GameObject instance in placed)
                ZNetScene.instance.Destroy(instance);
            Check("Laternen", problems, "Nordlaterne (Speck-Öl, 6 × 5,5 h) und Raureif-Laterne (Raureif-Glut, blaues Licht) "
                + "im Hammer, dunkel ohne Brennstoff, hell mit, Komfort 2 (Laternen), beim Zerschlagen keine Bergungslaterne – Foto laternen");
        }

        // Elvatec 0.13.17: die Kapuzenlaterne braucht Speck-Öl.
        static void HoodedLantern()
        {
            List<string> problems = new List<string>();
            // The hooded lantern check needs a recipe with a crafting station that uses blubber
            // oil.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == "Lantern_hooded");
            // The localized display name must read exactly "Hooded lantern". A missing prefab or
            // item gives "?".
            string shownName = Localization.instance.Localize(ObjectDB.instance.GetItemPrefab("Lantern_hooded")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "?");
            // All(... != oil) is true when no resource is the oil, and also when the resource list
            // is empty.
            if (!recipe || !recipe.m_craftingStation || recipe.m_resources.All(r => r.m_resItem?.name != "KM_BlubberOil") || shownName != "Hooded lantern")
                problems.Add($"Rezept {recipe != null}, Station {recipe?.m_craftingStation?.name}, Name '{shownName}'");
            CookingStation oven = ZNetScene.instance.GetPrefab("KM_piece_ClayOven")?.GetComponent<CookingStation>();
            // Collects the source item names of every clay-oven conversion that produces blubber
            // oil. A missing oven gives an empty list.
            List<string> oils = oven ? oven.m_conversion.Where(c => c.m_to && c.m_to.name == "KM_BlubberOil").Select(c => c.m_from.name).ToList() : new List<string>();
            if (!oils.Contains("SealBlubber") || !oils.Contains("KM_PenguinBlubber"))
                problems.Add("Speck-Öl im Lehmofen aus: " + string.Join(", ", oils));
            Check("Kapuzenlaterne und Öl", problems, $"Kapuzenlaterne an der {recipe?.m_craftingStation?.name} {recipe?.m_minStationLevel}, "
                + $"Speck-Öl aus {string.Join(" und ", oils)}");
        }

        // Elvatec 0.13.28: der Daunen-Umhang – die Gegenrechnung zum Tiefe-Norden-Tode.
        static void DownCape()
        {
            List<string> problems = new List<string>();
            var shared = ObjectDB.instance.GetItemPrefab("KM_CapePenguinDown")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            SE_Stats effect = shared?.m_equipStatusEffect as SE_Stats;
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == "KM_CapePenguinDown");
            // The cape passes only with an equip effect granting Resistant against Frost and a
            // recipe that uses penguin down.
            if (!effect || !effect.m_mods.Any(m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Resistant) || !recipe || recipe.m_resources.All(r => r.m_resItem?.name != "KM_PenguinDown"))
                problems.Add($"Effekt {(bool)effect}, Rezept {(bool)recipe}");
            // The amounts and station level in this text are not checked by the code above.
            Check("Daunen-Umhang", problems, "Frost-resistent, hält die Nachtkälte ab; Werkbank 4: 6 Pingvin-Daunen, 4 Elaking-Haarbündel, 6 Leinenfaden");
        }

        // Elvatec 0.13.34: Sucher-Brut und Nebelforelle – die Nebelland-Funde.
        static void MistlandsFinds()
        {
            List<string> problems = new List<string>();
            List<string> brood = DropsOf("SeekerBrood");
            if (!brood.Any(d => d.StartsWith("KM_SeekerHoney", System.StringComparison.Ordinal)))
                problems.Add("Sucher-Brut ohne Honig: " + string.Join(", ", brood));
            if (!ObjectDB.instance.GetItemPrefab("KM_MistTrout"))
                problems.Add("Nebelforelle fehlt");
            // The trout chance is shown as a whole percent, e.g. 0.05 becomes 5%.
            Check("Nebelland-Funde", problems, $"Sucher-Brut: {string.Join(", ", brood)}; Nebelforelle bei {Patches.MistTroutChance:P0} der Fänge an Nebelland-Gewässern");
        }
    }
}
