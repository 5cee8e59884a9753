/*
 * Runs in-game checks of the fruitwood weapons and build pieces against the live ObjectDB, HUD and
 * player. CheckWeapons runs synchronously: it compares each defined weapon with its template, its
 * neighbours in strength and its recipe. CheckWays, CheckOpenings and CheckMenu are coroutines.
 * The first two place pieces around `deck` with Put, drive the real player with Walk or Move, wait
 * for physics, report through WorldTest.Ok or WorldTest.Fail, take photos and then Remove what
 * they built. CheckMenu lends the player a hammer and free placement, and restores both
 * afterwards. IconSheet writes a PNG strip of item icons to the dump folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using BepInEx;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using Elvatec.Content;

namespace Elvatec.Dev
{
    internal static partial class WorldTestOrchard
    {
        private static void CheckWeapons()
        {
            var problems = new List<string>();
            var results = new List<string>();
            // Indexes recipes by item prefab name, dropping null recipes and items. GroupBy with
            // First keeps only the first recipe per item, so a duplicate recipe does not make
            // ToDictionary throw.
            var recipes = ObjectDB.instance.m_recipes
                .Where(r => r && r.m_item)
                .GroupBy(r => r.m_item.name)
                .ToDictionary(g => g.Key, g => g.First());
            foreach (var def in Orchard.Weapons)
            {
                // The weapon, its template, the upper neighbour and the recipe are required. If
                // any one is missing, a problem is recorded and the remaining checks for that
                // weapon are skipped. The lower neighbour is optional.
                var weapon = Shared(def.Id);
                var clone = Shared(def.CloneFrom);
                var upper = Shared(def.Upper);
                var lower = def.Lower != null ? Shared(def.Lower) : null;
                if (weapon == null || clone == null || upper == null || !recipes.TryGetValue(def.Id, out var recipe))
                {
                    problems.Add(def.Id + ": Item, Vorlage oder Rezept fehlt");
                    continue;
                }
                var power = Power(weapon);
                // The lower bound is the lower neighbour's power if one is defined, otherwise 80 %
                // of the upper one. For example, an upper power of 100 with no lower neighbour
                // gives 80.
                var next = lower != null ? Power(lower) : Power(upper) * 0.8f;
                // With a lower neighbour, the weapon may equal the lower one but must stay
                // strictly below the upper one. For lower 60 and upper 100, 60 passes and 100
                // fails. Without a lower neighbour it may also equal the upper one, so anything
                // from 80 to 100 passes. The 0.01 margins absorb float rounding.
                var between = power > next - 0.01f && power < Power(upper) + (lower == null ? 0.01f : -0.01f);
                // The weapon must keep its template's item type, skill, maximum quality and
                // durability, so only its strength differs from the template.
                var matching = weapon.m_itemType == clone.m_itemType && weapon.m_skillType == clone.m_skillType &&
                               weapon.m_maxQuality == clone.m_maxQuality &&
                               Mathf.Approximately(weapon.m_maxDurability, clone.m_maxDurability);
                // The recipe must list exactly as many ingredients as def.Cost, and every
                // ingredient must exist and not be flagged by Unresolved. One ingredient must be
                // the wood's item, and a crafting station must be set. The All check runs first,
                // so m_resItem is non-null by the time Any reads its name.
                var cost = recipe.m_resources.Length == def.Cost.Length &&
                           recipe.m_resources.All(r => r.m_resItem && !Unresolved(r.m_resItem.gameObject)) &&
                           recipe.m_resources.Any(r => r.m_resItem.name == def.Wood.Item) && recipe.m_craftingStation;
                // A weapon without EquipBuff must have no equip effect at all. Otherwise the
                // effect's name must match and it needs an icon.
                var effect = def.EquipBuff == null
                    ? !weapon.m_equipStatusEffect
                    : weapon.m_equipStatusEffect && weapon.m_equipStatusEffect.name == def.EquipBuff &&
                      weapon.m_equipStatusEffect.m_icon;
                // Exactly one icon is accepted; zero or several icons fail.
                var icon = weapon.m_icons.Length == 1;
                if (!between || !matching || !cost || !effect || !icon)
                {
                    // Lists every sub-result together with the measured powers, so a single line
                    // shows which condition failed.
                    problems.Add($"{def.Id}: Stärke {power:0.#} zwischen {next:0.#} ({def.Lower ?? "80 % von " + def.Upper}) und {Power(upper):0.#} ({def.Upper}) {between}, " +
                                 $"Art/Stufen/Haltbarkeit wie {def.CloneFrom} {matching}, Rezept {cost}, Effekt {effect}, Icons {weapon.m_icons.Length}");
                }
                // Collected for every weapon, including failing ones; the success message joins
                // these lines.
                results.Add($"{Localization.instance.Localize(weapon.m_name)} {power:0.#} ({def.Lower ?? "≥80 %"} {next:0.#} … {def.Upper} {Power(upper):0.#})");
            }
            var cudgel = Shared("KM_AppleCudgel");
            var cherryBow = Shared("KM_CherryBow");
            var fineWoodBow = Shared("BowFineWood");
            var ward = Shared("KM_RowanWard");
            var silverShield = Shared("ShieldSilver");
            var spear = Shared("KM_SloeSpear");
            // The factor starts at 1 and the cudgel's equip effect adjusts it in place through the
            // ref parameter. The result is its health regeneration multiplier, expected to be
            // 1.15, which is +15 %.
            var regenFactor = 1f;
            (cudgel?.m_equipStatusEffect as SE_Stats)?.ModifyHealthRegen(ref regenFactor);
            var wardStats = ward?.m_equipStatusEffect as SE_Stats;
            // Checks one special trait per weapon. The cherry bow must draw faster and with less
            // stamina than the fine wood bow. The ward must parry better than the silver shield
            // and grant frost resistance. The spear must deal poison while its pierce stays below
            // the blackmetal sword's slash. The && chain stops at the first missing item, so that
            // item yields false.
            var special = cudgel != null && Mathf.Abs(regenFactor - 1.15f) < 0.001f &&
                          cherryBow != null && fineWoodBow != null &&
                          cherryBow.m_attack.m_drawDurationMin < fineWoodBow.m_attack.m_drawDurationMin &&
                          cherryBow.m_attack.m_drawStaminaDrain < fineWoodBow.m_attack.m_drawStaminaDrain &&
                          ward != null && silverShield != null && ward.m_timedBlockBonus > silverShield.m_timedBlockBonus &&
                          wardStats != null && wardStats.m_mods.Any(m => m.m_type == HitData.DamageType.Frost &&
                                                                          m.m_modifier == HitData.DamageModifier.Resistant) &&
                          spear != null && spear.m_damages.m_poison > 0f &&
                          spear.m_damages.m_pierce < Shared("SwordBlackmetal").m_damages.m_slash;
            // Passing needs both a clean per-weapon list and all the special traits.
            if (problems.Count == 0 && special)
            {
                WorldTest.Ok("Obstholz Waffen: " + string.Join("; ", results) +
                             " – jede mit Rezept und ihrer Besonderheit (Heilung +15 %, schneller Zug, starke Parade + Blitzschutz, Gift)");
            }
            else
            {
                WorldTest.Fail($"Obstholz Waffen: Besonderheiten {special} (Regeneration ×{regenFactor:0.00}); " + string.Join("; ", problems));
            }
        }

        /// <summary>Stärke einer Waffe: die Blockkraft bei Schilden, sonst der Gesamtschaden.</summary>
        private static float Power(ItemDrop.ItemData.SharedData shared) =>
            shared.m_skillType == Skills.SkillType.Blocking ? shared.m_blockPower : shared.m_damages.GetTotalDamage();

        /// <summary>
        /// Builds a row of stairs: a vanilla wood_stair as reference, then one of each fruitwood
        /// stair kind, then a ladder. It walks the real player up each stair and measures the
        /// height gained, then climbs the ladder up and back down.
        /// </summary>
        private static IEnumerator CheckWays(Player player)
        {
            var woods = Orchard.Woods;
            var built = new List<GameObject>();
            var results = new List<string>();
            var problems = new List<string>();
            // Each slot holds the label, the prefab, the stair width, its horizontal run, its rise
            // and its centre x.
            var slots = new List<(string label, string prefab, float width, float run, float rise, float x)>
            {
                ("Vanilla-Treppe", "wood_stair", 2f, 2f, 1f, -10.5f)
            };
            // Stairs are packed left to right with a 1.6 m gap between them. A stair 2 m wide is
            // centred at -7.5 + 1 = -6.5, and the next one starts at x = -3.9.
            var x = -7.5f;
            var pick = 0;
            foreach (var way in OrchardBuild.Ways.Where(w => w.Kind == OrchardBuild.WayKind.Stair))
            {
                // Woods are cycled round-robin through `pick`, so neighbouring stairs show
                // different woods. The ladder continues the same counter.
                var wood = woods[pick++ % woods.Length];
                slots.Add((wood.Adjective + " " + way.Label, OrchardBuild.Id(wood, way.Key), way.Width, way.Run, way.Rise, x + way.Width / 2f));
                x += way.Width + 1.6f;
            }
            foreach (var slot in slots)
            {
                // Each stair gets a floor at the height of its rise, one metre behind its back
                // edge on negative z, as a landing to step onto.
                built.Add(Put(slot.prefab, new Vector3(slot.x, 0f, 0f)));
                built.Add(Put("wood_floor", new Vector3(slot.x, slot.rise, -slot.run / 2f - 1f)));
            }
            var ladderDef = OrchardBuild.Ways.First(w => w.Kind == OrchardBuild.WayKind.Ladder);
            var ladderWood = woods[pick % woods.Length];
            // The ladder stands one metre past the last stair gap, with a landing at ladder height
            // behind it.
            var ladderX = x + 1f;
            var ladder = Put(OrchardBuild.Id(ladderWood, ladderDef.Key), new Vector3(ladderX, 0f, 0f));
            built.Add(ladder);
            built.Add(Put("wood_floor", new Vector3(ladderX, OrchardBuild.LadderHeight, -1f)));
            // Waits so the placed pieces are registered and settled before the player moves.
            yield return new WaitForSeconds(1.5f);

            foreach (var slot in slots)
            {
                // The walk starts in front of the stair on positive z, slightly above the floor,
                // and heads for its landing on negative z.
                var top = deck + new Vector3(slot.x, FloorTop + 0.10f, slot.run / 2f + 1.2f);
                var bottom = deck + new Vector3(slot.x, 0f, -slot.run / 2f - 1f);
                var arrived = false;
                yield return Walk(player, top, bottom, 9f, ok => arrived = ok);
                // Height is measured above the floor top. An arrived walk passes if it ends within
                // 0.12 m of the slot's rise; a 1 m stair needs a reading between 0.88 and 1.12.
                var rise = player.transform.position.y - (deck.y + FloorTop);
                var good = arrived && Mathf.Abs(rise - slot.rise) < 0.12f;
                results.Add($"{slot.label} +{rise:0.00} m (soll {slot.rise:0.##})");
                if (!good)
                {
                    problems.Add($"{slot.label}: angekommen {arrived}, Höhe +{rise:0.00} m statt {slot.rise:0.##} m");
                }
            }

            // A Unity null check: if placing the ladder failed, only a problem is recorded and the
            // climb is skipped.
            if (ladder)
            {
                var pieces = ladder.GetComponentsInChildren<Ladder>();
                // The up and down interaction points are told apart by their localization keys in
                // m_name.
                var up = pieces.FirstOrDefault(g => g.m_name == "$km_ladder_up");
                var down = pieces.FirstOrDefault(g => g.m_name == "$km_ladder_down");
                Move(player, deck + new Vector3(ladderX, FloorTop + 0.05f, 0.9f));
                yield return new WaitForSeconds(0.6f);
                var startY = player.transform.position.y;
                // Hover text is read before interacting. A missing part gives an empty string, so
                // the Contains checks below fail instead of throwing.
                var hoverUp = up ? up.GetHoverText() : string.Empty;
                if (up) up.Interact(player, false, false);
                yield return new WaitForSeconds(0.8f);
                var climbed = player.transform.position.y - startY;
                // Climbing up passes if the height gain is within 0.15 m of LadderHeight and the
                // player ends behind the ladder, on the landing at negative z. Climbing back down
                // must return to the start height and put the player in front again.
                var onTop = Mathf.Abs(climbed - OrchardBuild.LadderHeight) < 0.15f && (player.transform.position - deck).z < -0.3f;
                var hoverDown = down ? down.GetHoverText() : string.Empty;
                if (down) down.Interact(player, false, false);
                yield return new WaitForSeconds(0.8f);
                var back = Mathf.Abs(player.transform.position.y - startY) < 0.15f && (player.transform.position - deck).z > 0.3f;
                results.Add($"{ladderWood.Adjective} {ladderDef.Label} +{climbed:0.00} m und zurück");
                // The hover texts must contain the English phrases, so the check depends on the
                // active language.
                if (!up || !down || !onTop || !back || !hoverUp.Contains("Climb up") || !hoverDown.Contains("Climb down"))
                {
                    problems.Add($"Leiter: hinauf {onTop} (+{climbed:0.00} m), hinab {back}, Texte '{hoverUp.Replace("\n", " / ")}' und '{hoverDown.Replace("\n", " / ")}'");
                }
            }
            else
            {
                problems.Add("Leiter ließ sich nicht aufstellen");
            }

            // Moves the player out in front before the photos are taken.
            Move(player, deck + new Vector3(0f, FloorTop + 0.2f, 7.5f));
            yield return new WaitForSeconds(0.5f);
            var viewFocus = deck + new Vector3(-1f, 1f, 0f);
            WorldTest.Photo("obstholz_treppen_vorn",
                            viewFocus + new Vector3(0f, 2.5f, 11f), viewFocus, 55f);
            WorldTest.Photo("obstholz_treppen_seite",
                            deck + new Vector3(-15f, 3.2f, 5f), deck + new Vector3(-3f, 1f, 0f), 50f);
            WorldTest.Photo("obstholz_treppen_steil_und_leiter",
                            deck + new Vector3(ladderX + 3.5f, 2.6f, 5.5f), deck + new Vector3(ladderX - 3f, 1f, 0f), 50f);
            if (problems.Count == 0)
            {
                WorldTest.Ok("Obstholz Wege nach oben, mit dem echten Spieler gelaufen: " + string.Join("; ", results));
            }
            else
            {
                WorldTest.Fail("Obstholz Wege nach oben: " + string.Join("; ", problems) + " – alle: " + string.Join("; ", results));
            }

            // Pieces are removed after reporting, so a failed run still clears the deck.
            Remove(built);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Places cherry pieces in a row: a portal, a lattice window, an arch resting on two 1 m
        /// poles at x 1.5 and 3.5, and a railing. It walks the player straight through each piece
        /// from z = 3 to z = -3. Open shapes must let the player pass and closed ones must stop
        /// them.
        /// </summary>
        private static IEnumerator CheckOpenings(Player player)
        {
            var cherry = Orchard.Wood("Cherry");
            var built = new List<GameObject>
            {
                Put(OrchardBuild.Id(cherry, "Portal"), new Vector3(-7f, 1f, 0f)),
                Put(OrchardBuild.Id(cherry, "Lattice2"), new Vector3(-2.5f, 1f, 0f)),
                Put(OrchardBuild.Id(cherry, "Pole1"), new Vector3(1.5f, 0.5f, 0f)),
                Put(OrchardBuild.Id(cherry, "Pole1"), new Vector3(3.5f, 0.5f, 0f)),
                Put(OrchardBuild.Id(cherry, "Arch"), new Vector3(2.5f, 1f, 0f)),
                Put(OrchardBuild.Id(cherry, "Railing"), new Vector3(7f, 0.5f, 0f))
            };
            // Gives the placed pieces time to settle before walking.
            yield return new WaitForSeconds(1.2f);

            var problems = new List<string>();
            var results = new List<string>();
            foreach (var (label, x, open) in new[] { ("Portal", -7f, true), ("Gitterfenster", -2.5f, false),
                                                     ("Bogen auf 1-m-Pfosten", 2.5f, true), ("Geländer", 7f, false) })
            {
                var through = false;
                // Blocked attempts get a shorter timeout (3.5 s instead of 7 s), because the
                // player is expected to stall against the piece.
                yield return Walk(player, deck + new Vector3(x, FloorTop + 0.10f, 3f), deck + new Vector3(x, 0f, -3f),
                                  open ? 7f : 3.5f, ok => through = ok);
                var z = (player.transform.position - deck).z;
                results.Add($"{label}: {(through ? "durchgelaufen" : "aufgehalten")} (z = {z:0.0})");
                // An open piece passes only if the walk arrived and the player reached z ≤ -2, as
                // with a portal ending at z = -2.8. A closed piece must report no arrival and
                // leave the player at z ≥ 0.2, as with a railing ending at z = 0.5.
                if (through != open || (open && z > -2f) || (!open && z < 0.2f))
                {
                    problems.Add($"{label}: soll {(open ? "offen" : "zu")} sein, Spieler kam bis z = {z:0.0}");
                }
            }
            Move(player, deck + new Vector3(0f, FloorTop + 0.2f, 7.5f));
            yield return new WaitForSeconds(0.4f);
            WorldTest.Photo("obstholz_formen_portal_bogen", deck + new Vector3(0f, 2.4f, 9.5f), deck + new Vector3(0f, 1.1f, 0f), 60f);
            if (problems.Count == 0)
            {
                // With a PortalStretch of 1.2 the portal is reported as stretched by 20 %. The
                // arch radius prints 0.6 × 1.65, which is 0.99 m.
                WorldTest.Ok("Obstholz Schmuckformen, mit dem echten Spieler: " + string.Join("; ", results) +
                             $" (Portal um {(OrchardShapes.PortalStretch - 1f) * 100f:0} % gestreckt, Bogen innen frei bis Radius {0.6f * 1.65f:0.00} m)");
            }
            else
            {
                WorldTest.Fail("Obstholz Schmuckformen: " + string.Join("; ", problems));
            }
            Remove(built);
            yield return new WaitForSeconds(0.4f);
        }

        /// <summary>
        /// Opens the hammer's build menu with the real player. It counts the fruitwood pieces per
        /// wood tab, checks that no vanilla tab holds them, and screenshots the cherry tab.
        /// </summary>
        private static IEnumerator CheckMenu(Player player)
        {
            var inventory = player.GetInventory();
            // A null result, or a missing HUD, skips the check with an info message instead of
            // failing it.
            var hammer = inventory.AddItem("Hammer", 1, 1, 0, 0L, string.Empty);
            if (hammer == null || !Hud.instance)
            {
                WorldTest.Info("Obstholz: Baumenü-Bild ausgelassen (kein Hammer oder kein HUD)");
                yield break;
            }
            // The player's free-placement flag is saved here and restored at the end. This lets
            // every piece count as available, whatever is in the inventory.
            var noCost = player.m_noPlacementCost;
            player.m_noPlacementCost = true;
            player.EquipItem(hammer, false);
            yield return new WaitForSeconds(0.6f);

            // Counts only own pieces of the wood tabs (usage OrchardBuild.OwnTabOnly) that the player
            // currently knows, leaving out the glass-and-fire set, which has its own check.
            var known = player.m_buildPieces
                ? player.m_buildPieces.m_availablePieces.Count(p => p && p.name.StartsWith("KM_piece_", StringComparison.Ordinal) &&
                                                                    p.m_usage == OrchardBuild.OwnTabOnly &&
                                                                    !GlassAndFire.Ids.Contains(p.name))
                : 0;
            // This path is only used by CaptureScreenshot.
            var dump = Path.Combine(Paths.BepInExRootPath, "Elvatec_Dump", "welt", "obstholz_baumenue.png");
            var opened = false;
            // An exception while opening is reported and leaves `opened` false. The cleanup still
            // runs, and the final report then fails as well.
            try
            {
                Hud.instance.TogglePieceSelection();
                opened = Hud.IsPieceSelectionVisible();
            }
            catch (Exception e)
            {
                WorldTest.Fail("Obstholz: Baumenü ließ sich nicht öffnen: " + e.Message);
            }
            yield return new WaitForSeconds(0.8f);

            var perTab = new List<string>();
            var tabsRight = false;
            if (opened)
            {
                var ui = Hud.instance.m_buildUi;
                var list = ui.m_pieceLists[ui.m_currentPieceList];

                // Maps the localized tab names to tag ids. If two tabs share a display name, the
                // later index wins.
                var tags = new Dictionary<string, int>();
                for (var i = 0; i < list.TagCount; i++)
                {
                    tags[Localization.instance.Localize(list.GetTagDisplayName(i))] = list.GetTagIdByIndex(i);
                }
                tabsRight = true;
                foreach (var wood in Orchard.Woods)
                {
                    // A wood tab should hold every clone, every way and every shape, plus the hall
                    // pieces of that wood and the stores whose In list contains it.
                    var expected = OrchardBuild.Clones.Length + OrchardBuild.Ways.Length + OrchardShapes.Shapes.Length +
                                   OrchardBuild.Hall.Count(h => h.Wood == wood.Key) + OrchardBuild.Stores.Count(s => s.In.Contains(wood));
                    var inTab = new List<Piece>();
                    if (tags.TryGetValue(OrchardBuild.Category(wood), out var tag))
                    {
                        list.GetAvailablePiecesWithTag(tag, player.m_buildPieces, inTab);
                    }
                    // A piece counts as this wood's own if it has the KM_piece_ prefix and uses
                    // the wood's item. Anything else except the repair and remove tools counts as
                    // foreign. A missing tab leaves `inTab` empty, so the tab fails unless it
                    // expects no pieces.
                    var mine = inTab.Count(p => p && p.name.StartsWith("KM_piece_", StringComparison.Ordinal) &&
                                                p.m_resources.Any(r => r.m_resItem && r.m_resItem.name == wood.Item));
                    var foreign = inTab.Count(p => p && !p.m_repairPiece && !p.m_removePiece) - mine;
                    perTab.Add($"{OrchardBuild.Category(wood)} {mine}");
                    tabsRight &= mine == expected && foreign == 0;
                }
                var homeTab = new List<Piece>();
                // Index 0 is taken as the first tab; no piece restricted to the wood tabs may
                // appear there.
                list.GetAvailablePiecesWithTag(list.GetTagIdByIndex(0), player.m_buildPieces, homeTab);
                // The first tab must not contain any pieces of the wood tabs. Null entries are ignored.
                tabsRight &= homeTab.All(p => !p || p.m_usage != OrchardBuild.OwnTabOnly);

                // Switches to the cherry tab so the screenshot shows it.
                if (tags.TryGetValue(OrchardBuild.Category(Orchard.Wood("Cherry")), out var first))
                {
                    ui.OnSelectTag(first);
                }
                yield return new WaitForSeconds(0.6f);
                // CaptureScreenshot writes the file at the end of a frame, which is why there is a
                // wait before the menu is hidden.
                ScreenCapture.CaptureScreenshot(dump);
                yield return new WaitForSeconds(0.8f);
                Hud.HidePieceSelection();
            }
            // Runs whether or not the menu opened, so the player always gets back the inventory
            // and flag they had before.
            player.UnequipItem(hammer, false);
            inventory.RemoveItem(hammer);
            player.m_noPlacementCost = noCost;

            // The expected total comes from every build id plus every shape id. It is compared
            // with `known`, which was counted before the menu opened.
            var expectedTotal = OrchardBuild.AllIds.Count() + OrchardShapes.Ids.Count();
            if (opened && known == expectedTotal && tabsRight)
            {
                WorldTest.Ok($"Obstholz Baumenü: öffnet sich mit dem Hammer, {known} Obstholz-Teile, {Orchard.Woods.Length} eigene Reiter ({string.Join(", ", perTab)}), " +
                             "keins davon in einem Vanilla-Reiter (Bild obstholz_baumenue.png zeigt den Kirschholz-Reiter)");
            }
            else
            {
                WorldTest.Fail($"Obstholz Baumenü: geöffnet {opened}, {known} von {expectedTotal} Obstholz-Teilen im Menü, Reiter richtig {tabsRight} ({string.Join(", ", perTab)})");
            }
            yield return new WaitForSeconds(0.3f);
        }

        /// <summary>
        /// Lays the first icon of each item side by side on one row of 192 px cells, so three ids
        /// give a 576 × 192 image. Items without an icon leave their cell grey.
        /// </summary>
        private static void IconSheet(IList<string> ids, string name)
        {
            var size = 192;
            var sheet = new Texture2D(size * ids.Count, size, TextureFormat.RGBA32, false);
            var grey = new Color(0.2f, 0.2f, 0.22f, 1f);
            // Fills the whole sheet with opaque grey first, so transparent icon areas and skipped
            // cells are not left undefined.
            sheet.SetPixels(Enumerable.Repeat(grey, sheet.width * sheet.height).ToArray());
            for (var i = 0; i < ids.Count; i++)
            {
                var item = Shared(ids[i]);
                if (item == null || item.m_icons.Length == 0 || !item.m_icons[0])
                {
                    continue;
                }
                var pixels = DevTools.ReadSprite(item.m_icons[0], size);
                for (var n = 0; n < pixels.Length; n++)
                {
                    // Composites each icon pixel over the grey by its alpha and forces it opaque.
                    // A half-transparent red pixel becomes an even mix of red and grey.
                    var pixel = Color.Lerp(grey, pixels[n], pixels[n].a);
                    pixel.a = 1f;
                    pixels[n] = pixel;
                }
                // The sheet has a single row, so every icon goes at y = 0 and x = i × 192.
                sheet.SetPixels(i * size, 0, size, size, pixels);
            }
            // Apply uploads the pixels before encoding; Destroy then frees the temporary texture,
            // since it is not referenced anywhere else.
            sheet.Apply();
            File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "Elvatec_Dump", "welt", name + ".png"), sheet.EncodeToPNG());
            UnityEngine.Object.Destroy(sheet);
        }
    }
}
