/*
 * Runs a scripted in-world check of four kinds of stations and reports each as passed or
 * soft-failed. It spawns cooking stations, beehives, a fermenter and a quern in front of the
 * stage, drives their state through ZDO values, RPCs and the debug time of day, and waits between
 * steps so visuals can update. Readings go into facts, failed expectations into problems, and
 * screenshots into one file per group. Each group removes its objects before the next one spawns.
 * The day time is put back to 0.5 at the end.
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
    internal static partial class WorldTestAnim
    {
        /// <summary>
        /// Coroutine run by the caller; every yield is a real-time wait so effects, lights and
        /// particles can react before they are read. The order of the groups matters only because
        /// each one cleans up its spawns and drops first.
        /// </summary>
        private static IEnumerator Stations(Player player)
        {
            // Starts from a reset player, because the quern step later reads the player's animator
            // and position.
            Reset(player);
            EnvMan man = EnvMan.instance;
            List<string> problems = new List<string>();
            List<string> facts = new List<string>();

            // One baked item serves both ovens, so the vanilla oven must also accept this input.
            // If no item is cooked at the clay oven, all three stations, smokehouse included, are
            // recorded as missing.
            ItemDef bakeable = ContentLoader.Items.FirstOrDefault(i => i.CookFrom != null && i.CookStation == "KM_piece_ClayOven");
            const string smokeInput = "KM_BoarBelly";
            // Each entry holds the readings object, the station, the raw input name, the cooked
            // output name and the cook time, which is used later to force completion.
            List<(Hearth, CookingStation, string, string, float)> hearths = new List<(Hearth, CookingStation, string, string, float)>();
            int n = 0;
            foreach (string id in new[] { "KM_piece_ClayOven", "piece_oven", "KM_piece_Smokehouse" })
            {
                // Positions along right come out as -4.5, 0 and 4.5 for n = 0, 1, 2, so the three
                // stations stand side by side facing the camera.
                GameObject go = Spawn(id, stage + fwd * 5.5f + right * (n++ * 4.5f - 4.5f),
                    Quaternion.LookRotation(-fwd), true);
                CookingStation s = go ? go.GetComponent<CookingStation>() : null;
                if (!s || bakeable == null)
                {
                    problems.Add(id + " fehlt");
                    continue;
                }

                string from = id == "KM_piece_Smokehouse" ? smokeInput : bakeable.CookFrom;
                // Conversions with an unset m_from are skipped by the truthiness check before the
                // name is compared.
                CookingStation.ItemConversion c = s.m_conversion.FirstOrDefault(x => x.m_from
                    && x.m_from.name == from);
                if (c == null)
                {
                    problems.Add(id + ": keine Umwandlung für " + from);
                    continue;
                }

                hearths.Add((new Hearth { Id = id }, s, from, c.m_to.name, c.m_cookTime));
            }

            yield return new WaitForSeconds(1.3f);

            WorldTestAnim.Shots ovenShots = new WorldTestAnim.Shots("stationen_feuer");
            Vector3 ovenCam = stage + fwd * 0.2f + Vector3.up * 2.2f;
            Vector3 ovenAt = stage + fwd * 5.5f + Vector3.up * 1.1f;
            // First frame shows the stations before fuel is added.
            ovenShots.Add(ovenCam, ovenAt, 60f);

            foreach ((Hearth h, CookingStation s, string from, string _, float _) in hearths)
            {
                // Recorded before any fuel, so a fire object that is already active counts as a
                // failure.
                h.Cold = !s.m_haveFireObject || !s.m_haveFireObject.activeInHierarchy;
                ZDO z = s.m_nview.GetZDO();
                z.Set(ZDOVars.s_fuel, 3f);
                // Fuel plus a raw item in slot 0 should light the fire; the fourth argument to
                // SetSlot is a zero cook time.
                SetSlot(z, 0, from, 0f, 0);
            }

            yield return new WaitForSeconds(4.5f);

            foreach ((Hearth h, CookingStation s, string _, string _, float _) in hearths)
            {
                h.Fire = s.m_haveFireObject && s.m_haveFireObject.activeInHierarchy;
                h.Flames = Playing(s.m_haveFireObject);
                h.Lights = s.m_haveFireObject
                    ? s.m_haveFireObject.GetComponentsInChildren<Light>(false).Count(l => l.enabled) : 0;
                h.Shown = Shown(s, 0);
                Vector3 top = s.transform.position + Vector3.up * 1.2f;
                // Counts smoke objects within 2.2 m horizontally of a point 1.2 m above the
                // station and no lower than 0.4 m above its base.
                h.Smoke = Smoke.s_smoke.Count(x => x && Utils.DistanceXZ(x.transform.position, top) < 2.2f
                    && x.transform.position.y > top.y - 0.8f);
            }

            ovenShots.Add(ovenCam, ovenAt, 60f);

            foreach ((Hearth h, CookingStation s, string from, string _, float ct) in hearths)
            {
                // Setting the slot time half a second past the recipe's cook time should make the
                // station show the cooked item on its next update.
                SetSlot(s.m_nview.GetZDO(), 0, from, ct + 0.5f, 0);
            }

            yield return new WaitForSeconds(2.4f);

            foreach ((Hearth h, CookingStation s, string _, string _, float _) in hearths)
            {
                h.Done = Shown(s, 0);
            }

            ovenShots.Add(ovenCam, ovenAt, 60f);
            string ovenFile = ovenShots.Save();

            foreach ((Hearth h, CookingStation s, string from, string to, float _) in hearths)
            {
                // Only the clay oven needs smoke, and only when the vanilla oven produced some.
                // For example, vanilla oven 2 clouds and clay oven 0 fails; vanilla 0 passes; a
                // missing vanilla oven counts as 0.
                bool smokedHot = h.Id != "KM_piece_ClayOven" || h.Smoke > 0
                    || hearths.Where(x => x.Item1.Id == "piece_oven").Select(x => x.Item1.Smoke)
                        .DefaultIfEmpty(0).First() == 0;
                // A station passes only if it was cold before fuel, then burned with at least one
                // playing flame effect, showed the raw item, and then showed the cooked item.
                if (!h.Cold || !h.Fire || h.Flames == 0 || h.Shown != from || h.Done != to || !smokedHot)
                {
                    problems.Add($"{h.Id}: vorher kalt {h.Cold}, Feuer {h.Fire} ({h.Flames} Flammen-Effekte, {h.Lights} Lichter), "
                        + $"auf dem Rost '{h.Shown}' statt {from}, fertig '{h.Done}' statt {to}, Rauchwolken {h.Smoke}");
                }

                facts.Add($"{h.Id}: Feuer an ({h.Flames} Flammen-Effekte, {h.Lights} Lichter, {h.Smoke} Rauchwolken), "
                    + $"{from} liegt sichtbar auf, wird zu {to}");

                Remove(s.gameObject);
            }

            // Clears drops within 70 m before the next group.
            RemoveDrops(stage, 70f);

            Apiary.HiveDef hiveDef = Apiary.Hives.FirstOrDefault();
            List<(string, Beehive, Heightmap.Biome)> hives = new List<(string, Beehive, Heightmap.Biome)>();
            n = 0;
            // Without any Apiary hive definitions the null id is filtered out and only the vanilla
            // hive is checked. Offsets -1.5 and 1.5 place the two hives side by side.
            foreach (string id in new[] { hiveDef?.Id, "piece_beehive" }.Where(i => i != null))
            {
                GameObject go = Spawn(id, stage + fwd * 4.5f + right * (n++ * 3f - 1.5f),
                    Quaternion.LookRotation(-fwd), true);
                Beehive hive = go ? go.GetComponent<Beehive>() : null;
                if (hive)
                {
                    hives.Add((id, hive, hive.m_biome));
                }
                else
                {
                    problems.Add(id + " fehlt");
                }
            }

            yield return new WaitForSeconds(1f);

            Heightmap.Biome here = Heightmap.FindBiome(stage);
            WorldTestAnim.Shots hiveShots = new WorldTestAnim.Shots("bienenstock");
            Vector3 hiveCam = stage + fwd * 1.4f + Vector3.up * 1.6f;
            Vector3 hiveAt = stage + fwd * 4.5f + Vector3.up * 0.9f;

            foreach ((string id, Beehive hive, Heightmap.Biome biome) in hives)
            {
                // Foreign means the hive's biome flags share no bit with the biome at the stage.
                bool foreign = (biome & here) == 0;
                hive.UpdateBees();
                // Read with the hive's own biome, so bees appearing here for a foreign hive are
                // reported as wrong.
                bool wrong = hive.m_beeEffect.activeInHierarchy;

                // Adds the local biome so the day and night checks that follow can pass regardless
                // of where the stage is.
                hive.m_biome = biome | here;
                hive.UpdateBees();
                bool day = hive.m_beeEffect.activeInHierarchy;
                yield return new WaitForSeconds(1.2f);
                int swarm = Playing(hive.m_beeEffect);
                // Screenshots come only from the first hive in the list, so the two hives do not
                // double the shot count.
                if (id == hives[0].Item1)
                {
                    hiveShots.Add(hiveCam, hiveAt, 50f);
                }

                // Debug time 0.97 is the point in the day cycle the check treats as night; bees
                // must be off there.
                man.m_debugTime = 0.97f;
                yield return new WaitForSeconds(1.5f);
                hive.UpdateBees();
                bool night = hive.m_beeEffect.activeInHierarchy;
                if (id == hives[0].Item1)
                {
                    hiveShots.Add(hiveCam, hiveAt, 50f);
                }

                // Back to 0.5, where bees must fly again.
                man.m_debugTime = 0.5f;
                yield return new WaitForSeconds(1.5f);
                hive.UpdateBees();
                bool again = hive.m_beeEffect.activeInHierarchy;
                // Fails when bees are absent by day or no swarm effect plays, when they fly at
                // night, when they do not return, or when a foreign hive showed bees with its own
                // biome.
                if ((!day || swarm == 0) || night || !again || (foreign && wrong))
                {
                    problems.Add($"{id}: Bienen am Tag {day} ({swarm} Schwärme), nachts {night}, am Morgen wieder {again}, im falschen Biom {wrong}");
                }

                facts.Add($"{id}: Bienen fliegen am Tag ({swarm} Schwarm-Effekte), nachts nicht{(foreign ? ", im falschen Biom gar nicht" : string.Empty)}");
            }

            string hiveFile = hiveShots.Save();
            foreach ((string _, Beehive hive, Heightmap.Biome _) in hives)
            {
                Remove(hive.gameObject);
            }

            // Picks the first content item whose ferment input resolves through Shared, so the RPC
            // below receives a known item name.
            ItemDef mead = ContentLoader.Items.FirstOrDefault(i =>
                i.FermentFrom != null && Shared(i.FermentFrom) != null);
            GameObject vat = Spawn("fermenter", stage + fwd * 4.5f, Quaternion.LookRotation(-fwd), true);
            Fermenter fermenter = vat ? vat.GetComponent<Fermenter>() : null;
            string vatFile = string.Empty;
            if (!fermenter || mead == null)
            {
                problems.Add("Fermenter oder Met-Ansatz fehlt");
            }
            else
            {
                yield return new WaitForSeconds(1f);
                WorldTestAnim.Shots vatShots = new WorldTestAnim.Shots("fermenter");
                Vector3 vatCam = stage + fwd * 1.5f + right * 1f + Vector3.up * 1.7f;
                Vector3 vatAt = stage + fwd * 4.5f + Vector3.up * 0.9f;
                vatShots.Add(vatCam, vatAt, 50f);

                // leer: ohne Deckel
                bool lidWhenEmpty = fermenter.m_topObject.activeSelf;

                // eingefüllt: Deckel drauf
                fermenter.m_nview.InvokeRPC("RPC_AddItem", StringExtensionMethods.GetStableHashCode(mead.FermentFrom), false);
                yield return new WaitForSeconds(0.3f);
                // SlowUpdate is called directly to refresh the lid and tap visuals without waiting
                // for the timer.
                fermenter.SlowUpdate();
                bool lidWhenFilled = fermenter.m_topObject.activeSelf;
                bool contentRight = fermenter.GetContent() == StringExtensionMethods.GetStableHashCode(mead.FermentFrom);
                vatShots.Add(vatCam, vatAt, 50f);

                // reif: Startzeit zurückgedreht, Hahn zeigt es
                fermenter.m_nview.GetZDO().Set(ZDOVars.s_startTime,
                    ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(fermenter.m_fermentationDuration + 30f).Ticks);
                fermenter.SlowUpdate();
                bool ready = fermenter.m_readyObject.activeSelf;
                // Existing mead drops are counted first so that only what the tap adds is
                // measured.
                int before = ItemDrop.s_instances.Count(d => d && Utils.GetPrefabName(d.gameObject) == mead.Id);

                // gezapft: Hahn-Anzeige aus, Met da
                fermenter.m_nview.InvokeRPC("RPC_Tap");
                // Waits the fermenter's own tap delay plus 0.8 s so the drop has spawned before
                // the count.
                yield return new WaitForSeconds(fermenter.m_tapDelay + 0.8f);
                int tapped = ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == mead.Id)
                    .Sum(d => d.m_itemData.m_stack) - before;
                fermenter.SlowUpdate();
                bool emptyAfter = !fermenter.m_readyObject.activeSelf;
                vatShots.Add(vatCam, vatAt, 50f);
                vatFile = vatShots.Save();

                // The tap must give exactly the item's FermentAmount.
                if (lidWhenEmpty || !lidWhenFilled || !contentRight || !ready || tapped != mead.FermentAmount || !emptyAfter)
                {
                    problems.Add($"Fermenter mit {mead.FermentFrom}: "
                        + $"leer ohne Deckel {!lidWhenEmpty}, befüllt mit Deckel {lidWhenFilled}, Inhalt {contentRight}, reif {ready}, "
                        + $"gezapft {tapped} statt {mead.FermentAmount}, danach leer {emptyAfter}");
                }

                facts.Add($"Fermenter: {mead.FermentFrom} eingefüllt (Deckel drauf), reif (Hahn-Anzeige an), "
                    + $"Zapfen gibt {tapped}× {mead.Id}");
                Remove(vat);
            }

            RemoveDrops(stage, 70f);

            GameObject quernGo = Spawn("KM_piece_Quern", stage + fwd * 1.5f, Quaternion.LookRotation(-fwd), true);
            CraftingStation quern = quernGo ? quernGo.GetComponent<CraftingStation>() : null;
            // Workbench and mead cauldron are read from prefabs, not spawned; only their
            // use-animation numbers are compared or reported.
            CraftingStation bench = ZNetScene.instance.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
            CraftingStation cauldron = ZNetScene.instance.GetPrefab("piece_MeadCauldron")?.GetComponent<CraftingStation>();
            string quernFile = string.Empty;
            if (!quern || !bench)
            {
                problems.Add("Handmühle oder Werkbank fehlt");
            }
            else
            {
                // Reset again so the camera, which is placed relative to the player, frames the
                // player at the quern.
                Reset(player);
                yield return new WaitForSeconds(0.8f);
                Vector3 at = player.transform.position;
                Vector3 camPos = at + fwd * 3.6f + right * 1.8f + Vector3.up * 1.6f;
                Vector3 camAt = at + fwd * 0.7f + Vector3.up * 1f;

                WorldTestAnim.Shots quernShots = new WorldTestAnim.Shots("handmuehle");
                Trace trace = new Trace(player.m_animator);
                quern.Interact(player, false, false);
                int crafting = 0;
                int shot = 0;
                // Samples the animator for 2.6 s, keeping the highest crafting integer seen and
                // taking shots once t passes 0.8, 1.5 and 2.2.
                yield return Sample(trace, 2.6f, t =>
                {
                    crafting = Mathf.Max(crafting, player.m_animator.GetInteger("crafting"));
                    if (shot == 0 && t > 0.8f || shot == 1 && t > 1.5f || shot == 2 && t > 2.2f)
                    {
                        shot++;
                        quernShots.Add(camPos, camAt, 45f);
                    }
                    return false;
                });
                bool inUse = player.GetCurrentCraftingStation() == quern;
                // A quern without an in-use object counts as shown.
                bool inUseShown = !quern.m_inUseObject || quern.m_inUseObject.activeSelf;

                List<string> workClips = trace.NewClips;
                if (InventoryGui.instance)
                {
                    // Hiding the inventory closes the station, which the rest check depends on.
                    InventoryGui.instance.Hide();
                }

                yield return Sample(trace, 1.4f, null);
                // At rest means the crafting integer dropped to 0 and the player has no station
                // open.
                bool atRest = player.m_animator.GetInteger("crafting") == 0 && player.GetCurrentCraftingStation() == null;
                quernFile = quernShots.Save();

                // The quern must use the same animation number as the workbench, play at least one
                // new clip, leave no stuck clips and spend at most 5% of the time in T-pose.
                if (!inUse || crafting != quern.m_useAnimation || crafting != bench.m_useAnimation
                    || workClips.Count == 0 || !atRest || trace.Stuck().Length > 0 || trace.TPose > 0.05f)
                {
                    problems.Add($"Handmühle: benutzt {inUse}, Arbeits-Bewegung {crafting} (Station {quern.m_useAnimation}, "
                        + $"Werkbank {bench.m_useAnimation}), Klips {string.Join("/", workClips)}, danach Ruhe {atRest}, "
                        + $"hängt '{trace.Stuck()}'");
                }

                facts.Add($"Handmühle: der Spieler arbeitet daran mit Bewegung {crafting} wie an der Werkbank "
                    + $"(Klips {string.Join("/", workClips)}), Benutzt-Anzeige {inUseShown}; "
                    + $"Met-Kessel unverändert (Bewegung {(cauldron ? cauldron.m_useAnimation : -1)})");
                Remove(quernGo);
            }

            // Groups that were skipped left an empty file name, which is dropped here.
            string files = string.Join(", ", new[] { ovenFile, hiveFile, vatFile, quernFile }.Where(f => f.Length > 0));
            if (problems.Count == 0)
            {
                WorldTest.Ok("Bewegung, Stationen: " + string.Join("; ", facts) + " – " + files);
            }
            else
            {
                // Failures go out as a soft result that also lists every measured fact.
                Soft("Bewegung, Stationen: " + string.Join(" | ", problems) + " – gemessen: " + string.Join("; ", facts) + " – " + files);
            }

            // Restores midday in case the hive step was left at night.
            man.m_debugTime = 0.5f;
            Reset(player);
            yield return new WaitForSeconds(0.3f);
        }

        /// <summary>
        /// True only when the pickable and its hide-when-picked object both exist and that object
        /// is active in the hierarchy.
        /// </summary>
        private static bool Visible(Pickable pickable) => pickable && pickable.m_hideWhenPicked
            && pickable.m_hideWhenPicked.activeInHierarchy;
    }
}
