/*
 * Runs an in-world check pass as a coroutine: with a live player it equips, places, eats and
 * spawns things and reports each finding through WorldTest.Ok, Fail or Info. Run first makes sure
 * the player and the game singletons exist. It then runs the seed pouch check, three synchronous
 * data checks wrapped by Step, and four coroutine checks for eating effects, the toast, a tame
 * animal and traders. The coroutines change shared state such as EasterEggs.Today,
 * EasterEggs.Drinkers, the environment debug settings, player custom data and the inventory, and
 * undo those changes in finally blocks. Consume is the shared helper that resets food and effect
 * state before eating one freshly added item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev;

/// <summary>
/// Feinschliff-Runde: Icons ohne Rand, Saatbeutel-Haltung, Ostereier,
/// Festtags-Sonderessen, Essbares für Tiere und Händler-Hinweise.
/// </summary>
internal static class WorldTestPolish
{
    /// <summary>
    /// Item id of the drink that must not trigger the thunderstorm effect, and the drink swallowed
    /// in every toast scenario.
    /// </summary>
    private const string Mead = "KM_KitchenMead";

    /// <summary>
    /// Nested checks are yielded one after another, so each one finishes before the next starts
    /// changing the same player.
    /// </summary>
    public static IEnumerator Run(Player player)
    {
        // One failure ends the run here, because every later step uses these objects without
        // checking them again.
        if (!player || !ObjectDB.instance || !ZNetScene.instance || !ZoneSystem.instance) { WorldTest.Fail("Feinschliff: Spieler oder Welt fehlt"); yield break; }
        yield return SeedPouch(player);
        Step("Icons", CheckIcons);
        Step("Ostereier-Daten", CheckEggData);
        Step("Festtage", CheckFeastDays);
        yield return CheckEating(player);
        yield return CheckSkal(player);
        yield return CheckAnimals(player);
        yield return CheckTraders(player);
    }

    /// <summary>
    /// Turns an exception in a synchronous check into a failure that names the step, so the
    /// remaining steps of Run still execute.
    /// </summary>
    private static void Step(string name, Action action)
    {
        try { action(); }
        catch (Exception ex) { WorldTest.Fail($"Feinschliff, Schritt '{name}' abgestürzt: {ex}"); }
    }

    /// <summary>
    /// Shared item data of a prefab in ObjectDB, or null when the prefab is unknown or has no
    /// ItemDrop; callers treat null as a missing item.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Shared(string id) =>
        ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;

    // ------------------------------------------------------------ Saatbeutel

    private static System.Collections.IEnumerator SeedPouch(Player player)
    {
        // Checks the pouch in three stages: its item data, how it looks and animates when held and
        // when planting, and how it is stowed. A cultivator control run then shows that the stow
        // check can detect a back item at all.
        var pouch = Shared("KM_SeedPouch");
        var cultivator = Shared("Cultivator");
        var vis = player.m_visEquipment;
        var animator = player.m_animator;
        // Without these objects nothing below can run, so a single failure ends the coroutine.
        if (pouch == null || cultivator == null || vis == null || !animator)
        {
            WorldTest.Fail("Saatbeutel: Item, Kultivator oder Spieler-Optik fehlt");
            yield break;
        }

        // --- Werte im Item: Haltung, Pflanzbewegung, Ablage ---
        var states = animator.parameters
            .Where(p => p.type == AnimatorControllerParameterType.Trigger)
            .Select(p => p.name).ToList();
        // The pouch must be held one-handed and plant with the hammer swing, which must exist as a
        // trigger parameter in the player's animator (collected above). It must also attach as
        // Misc when put away.
        if (pouch.m_animationState == ItemDrop.ItemData.AnimationState.OneHanded
            && pouch.m_attack.m_attackAnimation == "swing_hammer"
            && states.Contains("swing_hammer")
            && pouch.m_attachOverride == ItemDrop.ItemData.ItemType.Misc)
        {
            WorldTest.Ok($"Saatbeutel: Haltung {pouch.m_animationState}, Pflanzen " +
                $"'{pouch.m_attack.m_attackAnimation}' (im Animator vorhanden), weggesteckt als {pouch.m_attachOverride}");
        }
        else
        {
            WorldTest.Fail($"Saatbeutel: Haltung {pouch.m_animationState}, Pflanzen " +
                $"'{pouch.m_attack.m_attackAnimation}' (im Animator {states.Contains(pouch.m_attack.m_attackAnimation)}), " +
                $"weggesteckt als {pouch.m_attachOverride}");
        }
        // The cultivator is the reference: it must still show the polearm stance, the hoe swing
        // and the two-handed back attachment, which confirms the pouch settings were not applied
        // to it.
        if (cultivator.m_animationState == ItemDrop.ItemData.AnimationState.Atgeir
            && cultivator.m_attack.m_attackAnimation == "swing_hoe"
            && cultivator.m_attachOverride == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
            WorldTest.Ok("Saatbeutel: Kultivator unverändert (Atgeir-Haltung, swing_hoe, Rücken)");
        else
            WorldTest.Fail($"Saatbeutel: Kultivator verändert ({cultivator.m_animationState}, {cultivator.m_attack.m_attackAnimation}, {cultivator.m_attachOverride})");

        // --- in der Hand ---
        var inventory = player.GetInventory();
        // Remembered so that cleanup removes the pouch only when this check added it; a pouch the
        // player already carries is reused and kept.
        var hadPouch = WorldTest.Count(player, "KM_SeedPouch") > 0;
        // Both hands are emptied first, so the right-hand and animator checks below see only the
        // pouch.
        player.UnequipItem(player.GetRightItem(), false);
        player.UnequipItem(player.GetLeftItem(), false);
        // Declared outside try so the finally block can destroy every sapling collected here.
        var placed = new List<Piece>();
        try
        {
            // Reuses a pouch the player already carries, otherwise adds one; a null result is
            // treated as no room in the inventory.
            var held = inventory.GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "KM_SeedPouch")
                ?? inventory.AddItem("KM_SeedPouch", 1, 1, 0, 0, string.Empty, false, false);
            if (held == null)
            {
                WorldTest.Fail("Saatbeutel: passt nicht ins Inventar");
                yield break;
            }

            player.EquipItem(held, false);
            // Gives the equip animation and the visual instance time to appear before they are
            // read.
            yield return new WaitForSeconds(1.5f);

            var face = player.transform.forward;
            var side = player.transform.right;
            var feet = player.transform.position;
            // The animator integer statei is compared with 1 below, and the success message
            // reports that value as one-handed.
            var state = animator.GetInteger("statei");
            var inHand = player.GetRightItem() == held && vis.m_rightItemInstance != null;
            // Falls back to a point one unit above the feet when the visual has no right-hand
            // transform, so the close-up photo still has a target.
            var handAt = vis.m_rightHand ? vis.m_rightHand.position : feet + Vector3.up;
            // Camera positions are offsets in the player's own frame: here 2.2 ahead, 1.1 to the
            // right and 1.3 up, looking at a point one unit above the feet.
            WorldTest.Photo("saatbeutel_hand", feet + face * 2.2f + side * 1.1f + Vector3.up * 1.3f, feet + Vector3.up);
            WorldTest.Photo("saatbeutel_hand_nah", handAt + face * 0.8f + side * 0.45f + Vector3.up * 0.25f, handAt, fov: 40);
            if (inHand && state == 1)
                WorldTest.Ok($"Saatbeutel in der Hand: sichtbar an der rechten Hand, Animator-Haltung {state} (einhändig)");
            else
                WorldTest.Fail($"Saatbeutel in der Hand: sichtbar {inHand}, Animator-Haltung {state}");

            // Pflanzt er? Ein Setzling muss gesetzt werden und die Bewegung
            // 'swing_hammer' muss laufen, ein Hackenschwung nicht.
            var sapling = WorldTest.TablePieces("KM_SeedPouch").FirstOrDefault();
            // The first piece returned for the pouch is the plant to set; when none comes back,
            // planting is skipped and reported as a failure.
            if (sapling)
            {
                // The spot lies 1.6 units ahead, and the next line snaps it to terrain height so
                // the piece rests on the ground.
                var spot = feet + face * 1.6f;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                player.PlacePiece(sapling, spot, Quaternion.identity, true, false);
                // Both swing triggers are read right after PlacePiece and before any yield,
                // because an animator trigger is reset once a transition consumes it.
                bool hammer = animator.GetBool("swing_hammer");
                bool hoe = animator.GetBool("swing_hoe");
                // Two photos a short time apart catch different moments of the planting swing.
                yield return new WaitForSeconds(0.25f);
                WorldTest.Photo("saatbeutel_pflanzen", feet + face * 2.2f + side * 1.1f + Vector3.up * 1.3f, feet + Vector3.up);
                yield return new WaitForSeconds(0.2f);
                WorldTest.Photo("saatbeutel_pflanzen_2", feet + face * 2.2f + side * 1.1f + Vector3.up * 1.3f, feet + Vector3.up);
                // Collects pieces within one unit of the spot, then keeps only those whose name,
                // without the (Clone) suffix Unity adds to instances, matches the sapling; exactly
                // one must remain.
                Piece.GetAllPiecesInRadius(spot, 1f, placed);
                placed.RemoveAll(p => !p || p.name.Replace("(Clone)", string.Empty) != sapling.name);
                if (hammer && !hoe && placed.Count == 1)
                    WorldTest.Ok($"Saatbeutel pflanzt {sapling.name}: Bewegung 'swing_hammer' ausgelöst, kein Hackenschwung");
                else
                    WorldTest.Fail($"Saatbeutel pflanzen: {"swing_hammer"} {hammer}, swing_hoe {hoe}, gesetzt {placed.Count}");
                // Lets the planting motion end before the pouch is stowed.
                yield return new WaitForSeconds(1.0f);
            }
            else
                WorldTest.Fail("Saatbeutel: kein Setzling im Baumenü");

            // --- weggesteckt: Werkzeug versteckt, kein Beutel am Rücken ---
            player.HideHandItems(false, true);
            // Waits until the hide transition has updated the visual equipment.
            yield return new WaitForSeconds(1.5f);
            // Hiding must move the pouch into the hidden right slot and leave the right hand
            // empty.
            bool stowed = player.m_hiddenRightItem == held && player.GetRightItem() == null;
            // The visual equipment must still track the pouch by stable hash as its right back
            // item, even though no model may be shown for it.
            var slot = vis.m_currentRightBackItemHash == "KM_SeedPouch".GetStableHashCode();
            bool onBack = vis.m_rightBackItemInstance != null || vis.m_leftBackItemInstance != null;
            // Counts every mesh under the player, inactive ones included, whose shared mesh has
            // the pouch model's name; any hit means a pouch model is still attached somewhere.
            int morePouch = player.GetComponentsInChildren<MeshFilter>(true)
                .Count(f => f.sharedMesh && f.sharedMesh.name == "km_seed_pouch");
            WorldTest.Photo("saatbeutel_weggesteckt", feet - face * 2.4f + side * 0.5f + Vector3.up * 1.5f, feet + Vector3.up * 1.15f);
            WorldTest.Photo("saatbeutel_weggesteckt_seite", feet + side * 2.4f + Vector3.up * 1.4f, feet + Vector3.up * 1.15f);
            if (stowed && slot && !onBack && morePouch == 0)
                WorldTest.Ok("Saatbeutel weggesteckt: als verstecktes Werkzeug gemerkt, kein Modell an Rücken oder Schulter");
            else
                WorldTest.Fail($"Saatbeutel weggesteckt: versteckt {stowed}, Optik kennt ihn {slot}, Rücken-Objekt {onBack}, Beutel-Meshes am Spieler {morePouch}");

            // --- Gegenprobe: der Kultivator wird anders weggesteckt ---
            player.UnequipItem(held, false);
            yield return new WaitForSeconds(0.5f);
            // Control run: a cultivator stowed the same way must create a back object, otherwise
            // the onBack check above would say nothing.
            var cultivatorItem = inventory.AddItem("Cultivator", 1, 1, 0, 0, string.Empty, false, false);
            // When the cultivator cannot be added, the control run is skipped without reporting a
            // result.
            if (cultivatorItem != null)
            {
                player.EquipItem(cultivatorItem, false);
                yield return new WaitForSeconds(1.0f);
                player.HideHandItems(false, true);
                yield return new WaitForSeconds(1.5f);
                WorldTest.Photo("saatbeutel_gegenprobe_kultivator", feet - face * 2.4f + side * 0.5f + Vector3.up * 1.5f, feet + Vector3.up * 1.15f);
                if (vis.m_rightBackItemInstance != null)
                    WorldTest.Ok("Saatbeutel-Gegenprobe: der Kultivator hängt weggesteckt am Rücken (Prüfung greift)");
                else
                    WorldTest.Fail("Saatbeutel-Gegenprobe: auch der Kultivator erzeugt kein Rücken-Objekt – die Prüfung sagt nichts aus");
                player.UnequipItem(cultivatorItem, false);
            }
        }
        finally
        {
            // Cleanup destroys the saplings through the network scene, removes cultivators, and
            // removes the pouch only when the player did not carry one before.
            foreach (var piece in placed.Where(p => p))
                ZNetScene.instance.Destroy(piece.gameObject);
            WorldTest.RemoveAll(player, "Cultivator");
            if (!hadPouch)
                WorldTest.RemoveAll(player, "KM_SeedPouch");
        }
        yield return new WaitForSeconds(0.5f);
    }

    // ------------------------------------------------------------ Icons

    private static void CheckIcons()
    {
        // Every content item and wear id plus four fixed ids, each taken once.
        var ids = ContentLoader.Items.Select(d => d.Id)
            .Concat(ContentLoader.Wears.Select(w => w.Id))
            .Concat(new[] { "KM_SeedPouch", "KM_ChefHat", "KM_Fellir", "KM_NjordsRod" })
            .Distinct().ToList();
        var problems = new List<string>();
        var fills = new List<float>();
        // Der Umriss jedes Eintrags, damit auffällt, wenn sich Icons desselben
        // Modells kaum unterscheiden.
        const int size = 64;
        // Outline masks by item id, filled only for icons that have at least one visible pixel;
        // the shared-model comparison below reads them.
        var shapes = new Dictionary<string, bool[]>();
        foreach (var id in ids)
        {
            var shared = Shared(id);
            var icon = shared?.m_icons is { Length: > 0 } ? shared.m_icons[0] : null;
            if (!icon) { problems.Add($"{id}: kein Icon"); continue; }
            // Reads the first icon scaled to 64 by 64 pixels. The loop treats the array as
            // row-major, so index i maps to x = i % 64 and y = i / 64; for example, i = 130 is x
            // 2, y 2.
            var pixels = DevTools.ReadSprite(icon, size);
            var body = new bool[size * size];
            int minX = size, minY = size, maxX = -1, maxY = -1;
            // A pixel with alpha of at least 0.05 counts as part of the motif; it is marked in the
            // mask and widens the bounding box.
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i].a >= 0.05f)
                {
                    body[i] = true;
                    int x = i % size, y = i / size;
                    minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                }
            // maxX still at -1 means no pixel passed the alpha threshold.
            if (maxX < 0) { problems.Add($"{id}: leer"); continue; }
            shapes[id] = body;
            // Fill is the longer side of the bounding box relative to 64. A box from x 6 to 57 and
            // y 10 to 53 gives max(52, 44) / 64 ≈ 0.81, just above the 0.8 limit.
            float fill = Mathf.Max(maxX - minX + 1, maxY - minY + 1) / (float)size;
            fills.Add(fill);
            if (fill < 0.8f) problems.Add($"{id}: füllt nur {fill:P0}");
            // A motif that touches row or column 0 or 63 is reported as cut off at the edge.
            if (minX == 0 || minY == 0 || maxX == size - 1 || maxY == size - 1)
                problems.Add($"{id}: stößt an den Rand");
            // Both the sprite rect and its texture must be 128 pixels wide, twice the sampled
            // size.
            if (icon.texture.width != size * 2 || icon.rect.width != size * 2)
                problems.Add($"{id}: {icon.rect.width:0}×{icon.rect.height:0} px statt {size * 2}");
        }
        // Success needs no problems at all and at least one measured icon; a failure lists at most
        // twelve problems.
        if (problems.Count == 0 && fills.Count > 0)
            WorldTest.Ok($"Icons: {fills.Count} geprüft, keins leer oder angeschnitten, Motiv füllt {fills.Min():P0}–{fills.Max():P0} " +
                $"der Kante (Mittel {fills.Average():P0})");
        else
            WorldTest.Fail($"Icons: {problems.Count} Auffälligkeiten bei {ids.Count} Icons: {string.Join("; ", problems.Take(12))}");

        // Welche Items dasselbe Weltmodell teilen – die brauchen je eine
        // eigene Ansicht, ohne Doppel innerhalb einer Gruppe.
        var groups = Icons.Chosen
            .Where(pair => pair.Value.Contains(" #"))
            .GroupBy(pair => pair.Value.Substring(0, pair.Value.LastIndexOf(" #", StringComparison.Ordinal)))
            .Where(g => g.Count() > 1)
            .OrderByDescending(g => g.Count())
            .ToList();
        // Icons.Chosen maps item ids to a view label. Labels containing ' #' are grouped by the
        // text before the last ' #', and only groups of two or more are kept. doubled counts
        // labels repeated inside a group: 'X #1', 'X #1', 'X #2' give 3 − 2 = 1.
        int doubled = groups.Sum(g => g.Count() - g.Select(pair => pair.Value).Distinct().Count());
        int pairs = 0, similar = 0;
        foreach (var group in groups)
        {
            // Only members with a mask are compared, and each unordered pair is counted once.
            // Overlap above 0.93 counts as a nearly identical outline; such pairs are reported but
            // do not decide the result.
            var members = group.Select(pair => pair.Key).Where(shapes.ContainsKey).ToList();
            for (int i = 0; i < members.Count; i++)
                for (int j = i + 1; j < members.Count; j++)
                {
                    pairs++;
                    if (Overlap(shapes[members[i]], shapes[members[j]]) > 0.93f) similar++;
                }
        }
        WorldTest.Info("Icon-Gruppen (gleiches Modell): " + string.Join(", ",
            groups.Take(10).Select(g => $"{g.Key} ×{g.Count()}")));
        // Passes when at least 95 percent of content items have a chosen view, at least one
        // shared-model group exists and no label repeats; for example, 200 items need 190 views.
        if (Icons.Chosen.Count >= ContentLoader.Items.Count() * 0.95f && groups.Count > 0 && doubled == 0)
            WorldTest.Ok($"Icon-Vielfalt: {Icons.Chosen.Count} Items mit eigener Ansicht, {groups.Count} Modelle mit mehreren Items, " +
                $"keine Ansicht pro Runde doppelt, fast gleicher Umriss bei {similar} von {pairs} Paaren");
        else
            WorldTest.Fail($"Icon-Vielfalt: {Icons.Chosen.Count} Ansichten für {ContentLoader.Items.Count()} Items, {groups.Count} Gruppen, " +
                $"{doubled} doppelte Ansichten, fast gleicher Umriss bei {similar} von {pairs} Paaren");
    }

    /// <summary>
    /// Intersection over union of two masks: pixels set in both divided by pixels set in either.
    /// Two empty masks count as identical (1). Both arrays must be the same length, which holds
    /// because every mask here is 64 × 64.
    /// </summary>
    private static float Overlap(bool[] a, bool[] b)
    {
        int shared = 0, either = 0;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] && b[i]) shared++;
            if (a[i] || b[i]) either++;
        }
        return either == 0 ? 1 : shared / (float)either;
    }

    // ------------------------------------------------------------ Ostereier

    private static bool Has(Player player, string buff) =>
        player.GetSEMan().HaveStatusEffect(buff.GetStableHashCode());
    /// <summary>
    /// Removes a status effect by the stable hash of its name.
    /// </summary>
    private static void Drop(Player player, string buff) =>
        player.GetSEMan().RemoveStatusEffect(buff.GetStableHashCode(), true);

    /// <summary>
    /// Eats one freshly added item on a reset player and reports whether ConsumeItem accepted it.
    /// Food is cleared so earlier meals cannot interfere. The item's own effect and every effect of
    /// the same category are removed first, so the effect can apply again. Afterwards all items of
    /// this id are removed and the item's own effect is dropped again, while effects added by other
    /// code stay for the caller to inspect.
    /// </summary>
    private static bool Consume(Player player, string id)
    {
        var shared = Shared(id);
        // An unknown id counts as not eaten.
        if (shared == null) return false;
        player.ClearFood();
        var sem = player.GetSEMan();
        var itemEffect = shared.m_consumeStatusEffect;
        if (itemEffect)
        {
            sem.RemoveStatusEffect(itemEffect.NameHash(), true);
            if (!string.IsNullOrEmpty(itemEffect.m_category))
                foreach (var other in sem.GetStatusEffects().Where(s => s && s.m_category == itemEffect.m_category).ToList())
                    sem.RemoveStatusEffect(other, true);
        }
        var inventory = player.GetInventory();
        var item = inventory.AddItem(id, 1, 1, 0, 0, string.Empty, false, false);
        // The short-circuit keeps a null item away from ConsumeItem.
        bool ok = item != null && player.ConsumeItem(inventory, item, false);
        WorldTest.RemoveAll(player, id);
        if (itemEffect) sem.RemoveStatusEffect(itemEffect.NameHash(), true);
        return ok;
    }

    private static void CheckEggData()
    {
        // An effect counts as missing when the content loader lacks it, it has no icon, or
        // ObjectDB does not know its stable hash.
        var missing = new[] { "KM_SE_Skal", "KM_SE_ThorsRound", "KM_SE_Vickning", "KM_SE_FoodComa", "KM_SE_FeastDay" }
            .Where(id => !ContentLoader.GetStatusEffect(id) || !ContentLoader.GetStatusEffect(id).m_icon
                || !ObjectDB.instance.GetStatusEffect(id.GetStableHashCode())).ToList();
        // A key counts as untranslated when Localize returns text that still contains the key.
        var untranslated = new[] { "km_egg_skal", "km_egg_thor", "km_egg_vickning", "km_egg_semla", "km_egg_day_lucia", "km_egg_animal_0_0", "km_se_skal", "km_idunsapple" }
            .Where(t => Localization.instance.Localize("$" + t).Contains(t)).ToList();
        if (missing.Count == 0 && untranslated.Count == 0)
            WorldTest.Ok($"Ostereier: {5} Effekte mit Icon registriert, Texte übersetzt (\"{Localization.instance.Localize("$km_egg_thor")}\")");
        else
            WorldTest.Fail($"Ostereier: Effekte fehlen/ohne Icon [{string.Join(", ", missing)}], unübersetzt [{string.Join(", ", untranslated)}]");

        // --- Iduns Apfel: selten, schont den Wildapfelbaum, bleibt aus Truhen draußen ---
        var rareFind = LootTables.RareFinds.FirstOrDefault(r => r.Item == "KM_IdunsApple");
        // The tree's extra drops must exist and be empty, so the apple comes only from the
        // rare-find row.
        var extraDrops = ZNetScene.instance.GetPrefab("KM_CrabAppleTree")?.GetComponent<Pickable>()?.m_extraDrops;
        // The pattern binds the apple's data. A missing item or row, a different source, a row
        // that skips planted trees, or non-empty tree drops all lead to the same failure.
        if (Shared("KM_IdunsApple") is not { } apple || rareFind is null
            || rareFind.Source != "KM_CrabAppleTree" || !rareFind.PlantedToo || extraDrops == null || !extraDrops.IsEmpty())
        {
            WorldTest.Fail($"Iduns Apfel: Item {Shared("KM_IdunsApple") != null}, Glücksfund-Zeile {rareFind?.Source ?? "fehlt"} (auch gepflanzt {rareFind?.PlantedToo}), " +
                $"Zusatzfunde am Baum {extraDrops?.m_drops.Count ?? -1} (soll 0)");
        }
        else
        {
            int hits = 0;
            // The override is cleared before rolling, so a value left from elsewhere does not
            // shape the sample.
            Loot.RareChanceOverride = null;
            for (int i = 0; i < 4000; i++) hits += Loot.RollRare(rareFind) ? 1 : 0;
            float expected = 4000 * EasterEggs.IdunChance;
            // 4000 rolls are compared with the count EasterEggs.IdunChance predicts, accepting
            // more than half and less than 1.6 times it. A chance of 0.01 expects 40 and accepts
            // 21 to 63 hits. The food values, value 40 and an icon must match too.
            bool okChance = hits > expected * 0.5f && hits < expected * 1.6f
                && Mathf.Approximately(rareFind.Chance, EasterEggs.IdunChance)
                && Mathf.Approximately(apple.m_food, 50f) && Mathf.Approximately(apple.m_foodStamina, 50f)
                && Mathf.Approximately(apple.m_foodRegen, 4f) && Mathf.Approximately(apple.m_foodBurnTime, 2400f)
                && apple.m_value == 40 && apple.m_icons.Length > 0;
            // A null tier means no chest tier contains the apple.
            if (okChance && Loot.TierOf("KM_IdunsApple") is null)
                WorldTest.Ok($"Iduns Apfel: {hits} in {4000} Würfen (erwartet ~{expected:0}), Glücksfund am Wildapfelbaum (auch gepflanzt), " +
                    $"essbar {apple.m_food:0}/{apple.m_foodStamina:0} · R{apple.m_foodRegen:0} · {apple.m_foodBurnTime / 60:0} min, " +
                    $"Wert {apple.m_value}, nie in Truhen");
            else
                WorldTest.Fail($"Iduns Apfel: {hits} in {4000} Würfen (erwartet ~{expected:0}), Chance {rareFind.Chance:P1}, Essen {apple.m_food:0}/" +
                    $"{apple.m_foodStamina:0} · R{apple.m_foodRegen:0} · {apple.m_foodBurnTime:0} s (soll 50/50 · R4 · 2400 s), " +
                    $"Wert {apple.m_value}, Truhen-Stufe {Loot.TierOf("KM_IdunsApple")}");
        }
    }

    // ------------------------------------------------------------ Festtage

    private static void CheckFeastDays()
    {
        // Je Sonderessen ein Tag, der stimmen muss, und einer, der ausschließen muss.
        var cases = new[]
        {
            ("KM_Waffles", new DateTime(2027, 3, 25), true),    // Våffeldagen
            ("KM_Waffles", new DateTime(2027, 3, 26), false),
            ("KM_Semla", new DateTime(2026, 2, 17), true),      // Fettisdagen 2026
            ("KM_Semla", new DateTime(2027, 2, 9), true),       // Fettisdagen 2027
            ("KM_Semla", new DateTime(2026, 2, 18), false),
            ("KM_SillSmorgas", new DateTime(2026, 6, 19), true),
            ("KM_SillSmorgas", new DateTime(2026, 6, 20), false),
            ("KM_Surstromming", new DateTime(2026, 8, 20), true), // dritter Donnerstag im August 2026
            ("KM_Surstromming", new DateTime(2026, 8, 13), false),
            ("KM_CardamomBun", new DateTime(2026, 10, 4), true),
            ("KM_Lussekatt", new DateTime(2026, 12, 13), true),
            ("KM_Lussekatt", new DateTime(2026, 12, 24), false),
            ("KM_Julgrot", new DateTime(2026, 12, 24), true),
            ("KM_Bacon", new DateTime(2026, 12, 24), false),
        };
        // A case fails when FeastDayFor's result disagrees with the expected flag, where a
        // non-null result means the date is a feast day for that item.
        var bad = cases.Where(c => (EasterEggs.FeastDayFor(c.Item1, c.Item2) != null) != c.Item3)
            .Select(c => $"{c.Item1} am {c.Item2:dd.MM.yyyy}").ToList();
        // Easter must land exactly on each given year, month and day.
        var badEaster = new[] { (2008, 3, 23), (2026, 4, 5), (2027, 3, 28), (2038, 4, 25) }
            .Where(e => EasterEggs.Easter(e.Item1) != new DateTime(e.Item1, e.Item2, e.Item3))
            .Select(e => $"Ostern {e.Item1}").ToList();
        // IsMidnight takes a day fraction. 0, 0.05 and 0.97 must count and 0.2, 0.5 and 0.8 must
        // not, so the window wraps around the day boundary.
        bool midnight = EasterEggs.IsMidnight(0f) && EasterEggs.IsMidnight(0.97f) && EasterEggs.IsMidnight(0.05f)
            && !EasterEggs.IsMidnight(0.5f) && !EasterEggs.IsMidnight(0.8f) && !EasterEggs.IsMidnight(0.2f);
        if (bad.Count == 0 && badEaster.Count == 0 && midnight)
            WorldTest.Ok($"Festtags-Kalender: {cases.Length} Stichproben stimmen (Våffeldagen, Fettisdagen 2026/27, Midsommar, " +
                "Surströmmingspremiär, Kanelbullens dag, Lucia, Jul), Ostern und Mitternacht richtig gerechnet");
        else
            WorldTest.Fail($"Festtags-Kalender: falsch [{string.Join(", ", bad.Concat(badEaster))}], Mitternacht {midnight}");
    }

    private static IEnumerator CheckEating(Player player)
    {
        var env = EnvMan.instance;
        // The date source and the semla counter in custom data are saved here and restored in
        // finally.
        var originalToday = EasterEggs.Today;
        var custom = player.m_customData;
        bool hadSemlor = custom.TryGetValue("km_semlor", out var semlorBefore);
        try
        {
            // The debug environment forces the weather, and each change is followed by a wait so
            // the switch is in effect before eating.
            env.m_debugEnv = "Clear";
            yield return new WaitForSeconds(1.5f);
            // Under a clear sky, the first entry of EasterEggs.Ales must not give the thunder
            // effect.
            bool calm = Consume(player, EasterEggs.Ales[0]) && !Has(player, "KM_SE_ThorsRound");

            env.m_debugEnv = "ThunderStorm";
            yield return new WaitForSeconds(2f);
            var weather = env.GetCurrentEnvironment()?.m_name;
            // Mead is eaten before the ale, so an effect already applied by the ale cannot hide a
            // wrong mead result.
            bool metIgnored = Consume(player, Mead) && !Has(player, "KM_SE_ThorsRound");
            bool storm = Consume(player, EasterEggs.Ales[0]) && Has(player, "KM_SE_ThorsRound");
            var thorsBuff = ContentLoader.GetStatusEffect("KM_SE_ThorsRound");
            // The thunder effect must also carry a lightning resistance modifier.
            bool resistant = thorsBuff && thorsBuff.m_mods.Any(m => m.m_type == HitData.DamageType.Lightning && m.m_modifier == HitData.DamageModifier.Resistant);
            Drop(player, "KM_SE_ThorsRound");
            env.m_debugEnv = "Clear";
            if (calm && metIgnored && storm && resistant)
                WorldTest.Ok($"Osterei Thor: Bier im Gewitter ({weather}) → 'Thor's round' (blitzresistent), bei klarem Himmel und mit Met nicht");
            else
                WorldTest.Fail($"Osterei Thor: Wetter {weather}, klar ohne Effekt {calm}, Met ohne Effekt {metIgnored}, Bier im Gewitter {storm}, Resistenz {resistant}");

            // Vickning: Hash um Mitternacht löst den Effekt aus, mittags und anderes Essen nicht.
            env.m_debugTimeOfDay = true;
            // Day fraction 0.45 serves as midday and 0.98 as just before midnight, matching the
            // IsMidnight window tested above.
            env.m_debugTime = 0.45f;
            yield return new WaitForSeconds(1f);
            bool noon = Consume(player, "KM_BurdockHash") && !Has(player, "KM_SE_Vickning");
            env.m_debugTime = 0.98f;
            yield return new WaitForSeconds(1f);
            // Read after the wait, so the report shows the fraction the environment actually uses.
            float day = env.GetDayFraction();
            // Bacon at night must not trigger the effect, so the effect depends on the dish as
            // well as on the time.
            bool night = Consume(player, "KM_Bacon") && !Has(player, "KM_SE_Vickning");
            bool anyNight = Consume(player, "KM_BurdockHash") && Has(player, "KM_SE_Vickning");
            Drop(player, "KM_SE_Vickning");
            env.m_debugTime = 0.45f;
            if (noon && night && anyNight)
                WorldTest.Ok($"Osterei Vickning: Hash um Mitternacht (Tagesanteil {day:0.00}) → Effekt, mittags und mit anderem Essen nicht");
            else
                WorldTest.Fail($"Osterei Vickning: Tagesanteil {day:0.00}, mittags ohne {noon}, Bacon ohne {night}, Hash nachts {anyNight}");

            // Semla: erst die 14. bringt Matkoma, die davor und danach nicht.
            custom["km_semlor"] = 12.ToString();
            // The counter is preset to 12, so the next three semlas are the 13th, 14th and 15th.
            // Only the 14th may bring the food coma, and the stored counter must then read 14.
            bool ok13 = Consume(player, "KM_Semla") && !Has(player, "KM_SE_FoodComa");
            bool ok14 = Consume(player, "KM_Semla") && Has(player, "KM_SE_FoodComa");
            var count14 = custom.TryGetValue("km_semlor", out var stamp14) ? stamp14 : "-";
            // Dropped before the 15th so a lingering coma is not mistaken for a new one.
            Drop(player, "KM_SE_FoodComa");
            bool ok15 = Consume(player, "KM_Semla") && !Has(player, "KM_SE_FoodComa");
            if (ok13 && ok14 && ok15 && count14 == 14.ToString())
                WorldTest.Ok($"Osterei Semla: Zähler im Charakter, die {EasterEggs.KingsSemlor}. bringt 'Matkoma' (30 s, −10 % Tempo), die davor und danach nicht");
            else
                WorldTest.Fail($"Osterei Semla: 13. ohne {ok13}, 14. mit {ok14}, 15. ohne {ok15}, Zähler {count14}");

            // Festtags-Sonderessen nur am richtigen Datum.
            EasterEggs.Today = () => new DateTime(2026, 10, 13);
            // Today is replaced by fixed dates, an ordinary one first and then the pastry's feast
            // day, so the result does not depend on the real calendar.
            bool normalDay = Consume(player, "KM_Lussekatt") && !Has(player, "KM_SE_FeastDay");
            EasterEggs.Today = () => new DateTime(2026, 12, 13);
            bool luciaDay = Consume(player, "KM_Lussekatt") && Has(player, "KM_SE_FeastDay");
            var luciaBuff = player.GetSEMan().GetStatusEffect("KM_SE_FeastDay".GetStableHashCode());
            var luciaIcon = Shared("KM_Lussekatt")?.m_icons.FirstOrDefault();
            // The feast effect must show the pastry's first icon.
            bool luciaHasIcon = luciaBuff && luciaIcon && luciaBuff.m_icon == luciaIcon;
            // Bacon must still be edible while the feast effect is active.
            bool luciaBacon = Consume(player, "KM_Bacon");
            Drop(player, "KM_SE_FeastDay");
            if (normalDay && luciaDay && luciaHasIcon && luciaBacon)
                WorldTest.Ok("Osterei Festtag: Lussekatt am 13.12. → 'Högtid' mit dem Icon des Gebäcks, an einem gewöhnlichen Tag nicht");
            else
                WorldTest.Fail($"Osterei Festtag: gewöhnlicher Tag ohne {normalDay}, Lucia mit {luciaDay}, Icon {luciaHasIcon}");
        }
        finally
        {
            // Restores the date source, the weather and the daytime; debug time stays enabled at
            // 0.45. The counter is restored or removed depending on whether it existed before.
            EasterEggs.Today = originalToday;
            env.m_debugEnv = "Clear";
            env.m_debugTimeOfDay = true;
            env.m_debugTime = 0.45f;
            if (hadSemlor) custom["km_semlor"] = semlorBefore;
            else custom.Remove("km_semlor");
            player.ClearFood();
            foreach (var id in new[] { "KM_SE_ThorsRound", "KM_SE_Vickning", "KM_SE_FoodComa", "KM_SE_FeastDay" })
                Drop(player, id);
        }
        yield return new WaitForSeconds(1f);
    }

    private static IEnumerator CheckSkal(Player player)
    {
        // 'Skål' braucht den Zeitstempel, einen zweiten Trinkenden in der Nähe
        // und ein Feuer; dazu kommt die Geste.
        long Now() => (long)(ZNet.instance.GetTimeSeconds() * 1000d);
        // Builds a replacement for EasterEggs.Drinkers that reports one drinker, distance units to
        // the player's right, who drank ago milliseconds before the call; a negative ago puts the
        // drink in the future. Position and time are taken each time the delegate runs.
        Func<Player, IEnumerable<(Vector3, long, GameObject)>> Partner(float distance, long ago) =>
            _ => new[] { (player.transform.position + player.transform.right * distance, Now() - ago, (GameObject)null) };

        // Die Rechnung schließt zu alte, zu junge und zu ferne Zeitstempel aus.
        var origin = player.transform.position;
        // With the own drink at 10000 ms and the partner 4 units away, partners at 13000 and 5000
        // pass while 0 and 17500 fail; a partner 14 units away fails even 500 ms apart.
        bool stamps = EasterEggs.IsToast(origin, 10_000, origin + Vector3.right * 4, 13_000)
            && EasterEggs.IsToast(origin, 10_000, origin + Vector3.right * 4, 5_000)
            && !EasterEggs.IsToast(origin, 10_000, origin + Vector3.right * 4, 0)
            && !EasterEggs.IsToast(origin, 10_000, origin + Vector3.right * 4, 17_500)
            && !EasterEggs.IsToast(origin, 10_000, origin + Vector3.right * 14, 10_500);

        // Saved so finally can put back the real drinker source.
        var savedDrinkers = EasterEggs.Drinkers;
        GameObject fire = null;
        try
        {
            var standing = origin;
            // No fire may be near before one is placed, or the fire checks below would prove
            // nothing.
            bool vorherKeinFeuer = !EasterEggs.NearFire(standing);
            fire = WorldTest.Place("fire_pit", standing + player.transform.forward * 2.5f, Quaternion.identity);
            yield return new WaitForSeconds(3f);
            // If the pit does not count as near after three seconds, it gets fuel and three more
            // seconds.
            if (fire && !EasterEggs.NearFire(standing))
            {
                fire.GetComponent<Fireplace>()?.SetFuel(5f);
                yield return new WaitForSeconds(3f);
            }
            bool hadLicht = EasterEggs.NearFire(standing);

            // Allein am Feuer: Zeitstempel gesetzt, aber kein 'Skål!'.
            bool einsam = Consume(player, Mead);
            yield return new WaitForSeconds(1.2f);
            // The drink stamp is read from the player's network object; it must exist and lie
            // within five seconds of now.
            var stamp = player.m_nview.GetZDO().GetLong(EasterEggs.SkalStamp, 0L);
            einsam &= !Has(player, "KM_SE_Skal") && stamp > 0 && Math.Abs(Now() - stamp) < 5000;
            // Lets the stamp of the lone drink age before the paired scenarios start.
            yield return new WaitForSeconds(9.5f);

            // Ein Mitspieler hat kurz vorher getrunken: 'Skål!' und die Geste.
            EasterEggs.Drinkers = Partner(3f, 2000);
            // Cleared so only an emote played during this scenario can match 'toast'.
            Player.LastEmote = string.Empty;
            bool zuZweit = Consume(player, Mead);
            yield return new WaitForSeconds(1.0f);
            zuZweit &= Has(player, "KM_SE_Skal");
            yield return new WaitForSeconds(1.2f);
            // The animator must also define the emote_toast parameter.
            bool animiert = Player.LastEmote == "toast"
                && player.m_animator.parameters.Any(p => p.name == "emote_toast");
            Drop(player, "KM_SE_Skal");

            // Der Partner trinkt erst nach dem Schluck: dann kommt 'Skål!' nachträglich.
            EasterEggs.Drinkers = _ => Enumerable.Empty<(Vector3, long, GameObject)>();
            // With nobody drinking, the drink must not toast. A partner stamped half a second in
            // the future then appears, and the toast must follow without another drink.
            bool danach = Consume(player, Mead);
            yield return new WaitForSeconds(1.5f);
            danach &= !Has(player, "KM_SE_Skal");
            EasterEggs.Drinkers = Partner(3f, -500);
            yield return new WaitForSeconds(1.5f);
            danach &= Has(player, "KM_SE_Skal");
            Drop(player, "KM_SE_Skal");

            // Zu weit weg oder ohne Feuer: alles still.
            EasterEggs.Drinkers = Partner(30f, 1000);
            // A partner 30 units away is out of range.
            bool weit = Consume(player, Mead);
            yield return new WaitForSeconds(1.2f);
            weit &= !Has(player, "KM_SE_Skal");
            // The fire is destroyed and set to null, so finally does not destroy it again.
            ZNetScene.instance.Destroy(fire);
            fire = null;
            yield return new WaitForSeconds(1.5f);
            EasterEggs.Drinkers = Partner(3f, 1000);
            // NearFire must report no fire before this drink counts.
            bool ohneFeuer = !EasterEggs.NearFire(standing) && Consume(player, Mead);
            yield return new WaitForSeconds(1.2f);
            ohneFeuer &= !Has(player, "KM_SE_Skal");

            if (stamps && vorherKeinFeuer && hadLicht && einsam && zuZweit && animiert && danach && weit && ohneFeuer)
                WorldTest.Ok("Osterei Skål: Schluck setzt den Zeitstempel am Spieler; mit Mitspieler (3 m, ±6 s) am Feuer gibt es 'Skål!' " +
                    "und die Geste 'toast', auch wenn er erst danach trinkt – allein, zu weit weg, zu spät oder ohne Feuer nicht");
            else
                WorldTest.Fail($"Osterei Skål: Rechnung {stamps}, vorher kein Feuer {vorherKeinFeuer}, am Feuer {hadLicht}, allein {einsam}, zu zweit {zuZweit}, " +
                    $"Geste {animiert} ({Player.LastEmote}), " +
                    $"Partner trinkt später {danach}, zu weit {weit}, ohne Feuer {ohneFeuer}");
        }
        finally
        {
            // Restores the drinker source and removes the fire if it still exists.
            EasterEggs.Drinkers = savedDrinkers;
            if (fire) ZNetScene.instance.Destroy(fire);
            Drop(player, "KM_SE_Skal");
            player.ClearFood();
        }
        yield return new WaitForSeconds(0.5f);
    }

    private static IEnumerator CheckAnimals(Player player)
    {
        // Ein zahmes Wildschwein daneben kommentiert Bacon mit einer Sprechblase;
        // wild oder bei anderem Essen bleibt es still.
        var prefab = ZNetScene.instance.GetPrefab("Boar");
        if (prefab == null || Chat.instance == null)
        {
            WorldTest.Fail($"Osterei Tiere: Boar-Prefab {prefab != null}, Chat {Chat.instance != null}");
            yield break;
        }

        GameObject boar = null;
        // Counts the chat's floating NPC texts attached to the spawned boar.
        int Bubbles() => Chat.instance.m_npcTexts.Count(t => t.m_go == boar);
        try
        {
            var spot = player.transform.position + player.transform.right * 3f;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.3f;
            // Instantiated directly, 3 units to the right and slightly above the ground; its AI is
            // disabled so it does not move during the check.
            boar = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
            var character = boar.GetComponent<Character>();
            var ai = boar.GetComponent<BaseAI>();
            if (ai) ai.enabled = false;
            yield return new WaitForSeconds(0.5f);

            // While the boar is wild, bacon must draw no bubble.
            bool silentWild = Consume(player, "KM_Bacon") && Bubbles() == 0;
            character.SetTamed(true);
            // Waits one frame after taming before the next meals.
            yield return null;
            bool silentWrong = Consume(player, "KM_CrabApple") && Bubbles() == 0;
            // Once tame, the apple must draw no bubble, then bacon exactly one.
            bool spoke = Consume(player, "KM_Bacon") && Bubbles() == 1;
            var said = Chat.instance.m_npcTexts.FirstOrDefault(t => t.m_go == boar)?.m_text;
            var text = said == null ? "-" : Localization.instance.Localize(said);
            // The localized text must not still contain the raw key prefix.
            if (silentWild && silentWrong && spoke && said != null && !text.Contains("km_egg"))
                WorldTest.Ok($"Osterei Tiere: zahmes Wildschwein sieht den Bacon und sagt \"{text}\"; wild oder bei Apfel bleibt es still");
            else
                WorldTest.Fail($"Osterei Tiere: wild still {silentWild}, Apfel still {silentWrong}, Bacon → Blase {spoke}, Text {text}");
        }
        finally
        {
            if (boar) ZNetScene.instance.Destroy(boar);
            player.ClearFood();
        }
        yield return new WaitForSeconds(0.5f);
    }

    private static IEnumerator CheckTraders(Player player)
    {
        // Ein Händler muss die Ware kurz betrachten und etwas dazu sagen, ohne
        // sie zu nehmen.
        var results = new List<string>();
        bool good = true;
        // Each trader prefab is paired with one item it must comment on.
        foreach (var (traderName, item) in new[] { ("Haldor", "KM_Fugu"), ("BogWitch", "KM_Surstromming") })
        {
            var prefab = ZNetScene.instance.GetPrefab(traderName);
            if (prefab == null) { good = false; results.Add($"{traderName}: Prefab fehlt"); continue; }
            // Aus dem Weg setzen, damit der Test niemandem vor die Nase sitzt,
            // und sofort wieder aufräumen.
            var go = UnityEngine.Object.Instantiate(prefab, player.transform.position - player.transform.right * 30f, Quaternion.identity);
            // Gives the spawned trader two frames before it is used.
            yield return null;
            yield return null;
            try
            {
                var trader = go.GetComponent<Trader>();
                var bringt = player.GetInventory().AddItem(item, 1, 1, 0, 0, string.Empty, false, false);
                var line = ContentLoader.Requests.FirstOrDefault(r => r.Trader == traderName && r.Item == item);
                var token = line != null ? Localization.instance.Localize("$" + ContentLoader.RequestToken(line)) : null;
                bool inList = trader != null && trader.m_useItems.Any(u => u.m_prefab && u.m_prefab.name == item);
                // UseItem must return true while the single added item stays in the inventory, so
                // the trader reacts without taking it.
                bool used = trader != null && bringt != null && trader.UseItem(player, bringt)
                    && WorldTest.Count(player, item) == 1;
                // The chat must show a text on this trader whose raw key is '$' plus the request
                // token.
                bool spoke = Chat.instance != null && Chat.instance.m_npcTexts.Any(t => t.m_go == go && line != null
                    && t.m_text == "$" + ContentLoader.RequestToken(line));
                // Also fails when no request line exists or its token stays untranslated.
                if (!(used && inList && spoke) || token == null || token.Contains("km_req")) good = false;
                results.Add($"{traderName} + {item}: Reaktion {used}, Hinweis {inList}, gesprochen {spoke}");
            }
            finally
            {
                // Removes every item of this id and destroys the trader, even when the check
                // throws.
                WorldTest.RemoveAll(player, item);
                ZNetScene.instance.Destroy(go);
            }
        }
        if (good)
            WorldTest.Ok($"Osterei Händler: Haldor reagiert auf Fugu, die Moorhexe auf Surströmming – beide behalten nichts ({string.Join("; ", results)})");
        else
            WorldTest.Fail($"Osterei Händler: {string.Join("; ", results)}");
    }
}
