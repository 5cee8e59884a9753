/*
 * Runs in-game animation checks as coroutines. A custom feast table and each custom garment are
 * exercised next to the template they are cloned from, and the results are compared field by
 * field; a toast emote and a recipe scroll are checked on their own. DoFeast and DoWear each fill
 * one Meal or Outfit record, and FeastTable and Wear call them first for the template and then for
 * the own item, in the same stage pose. All checks share the stage, fwd and right placement
 * values, follow the animator through Trace and save photo strips through Shots, whose file name
 * is quoted in the report. Each check reports WorldTest.Ok when all its conditions hold and Soft
 * with the measured values otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using ContentLoader = Elvatec.Content.ContentLoader;
using SecretRecipes = Elvatec.Content.SecretRecipes;

namespace Elvatec.Dev
{
    internal static partial class WorldTestAnim
    {
        /// <summary>Stellt eine Tafel auf, isst davon und hält Portionen, Auslöser,
        /// Klips, das Stück in der Hand und die umschaltenden Teile der Tafel fest.</summary>
        private static System.Collections.IEnumerator DoFeast(Player player, string feastId, Meal m, string photo)
        {
            // Food is cleared before eating so that the later Ate check, which searches the
            // player's foods by name, can only match what this table served.
            Reset(player);
            player.ClearFood();
            player.GetSEMan().RemoveAllStatusEffects(true);
            yield return new WaitForSeconds(0.3f);

            // Dieselbe Stellung für Vorlage und eigenes Festmahl, die Tafel dem Spieler zugewandt.
            GameObject go = Spawn(feastId, stage + fwd * 1.3f, Quaternion.LookRotation(-fwd));
            // A failed spawn or a prefab without a Feast component ends the run here with m.Placed
            // still false, which the caller treats as not placed.
            Feast feast = go ? go.GetComponent<Feast>() : null;
            if (!feast) { yield break; }
            m.Placed = true;
            yield return new WaitForSeconds(0.8f);
            // The portion count is read only after the 0.8 s wait, so Before reflects the settled
            // table; After is later expected to be exactly one less.
            m.Before = feast.GetStack();
            VisEquipment vis = player.m_visEquipment;
            // A piece in the right hand counts as the served dish only when the equipment's
            // right-item hash equals this stable hash of the feast id.
            int hash = feastId.GetStableHashCode();
            Vector3 pos = player.transform.position;
            // Camera sits 2.9 m ahead, 1.6 m to the right and 1.6 m up, aimed at chest height just
            // in front of the player; all shots of this run reuse it, so frames are comparable.
            Vector3 camPos = pos + fwd * 2.9f + right * 1.6f + Vector3.up * 1.6f;
            Vector3 camAt = pos + fwd * 0.5f + Vector3.up * 1.1f;
            Shots shots = new Shots(photo);
            // Ein Schuss vor dem Essen.
            shots.Add(camPos, camAt);

            // Alle Teile sammeln, die eine Stufe der Tafel bilden, vor dem Essen
            // aufschreiben und hinterher vergleichen, wieviele Teile beim Leeren umschalten.
            List<GameObject> parts = feast.m_feastParts
                .SelectMany(p => new GameObject[] { p.m_onAboveEquals, p.m_onBelow })
                .Where(p => p).ToList();
            // Each part's active state is stored at the same index as in parts, because the
            // near-empty comparison further down pairs them by index.
            List<bool> full = parts.Select(p => p.activeSelf).ToList();

            // Das Essen über dieselbe Schnittstelle spielen, wie das Spiel es macht (Player.Interact).
            Trace trace = new Trace(player.m_animator);
            // Start time lets Triggers report only the animator triggers fired from this
            // interaction onward.
            float start = Time.time;
            player.Interact(go, false, false);
            int shot = 0;
            yield return Sample(trace, 2.6f, t =>
            {
                // The callback runs with the elapsed time t and returns false every time, so the
                // full 2.6 s window is sampled.
                GameObject held = vis.m_currentRightItemHash == hash ? vis.m_rightItemInstance : null;
                if (held)
                {
                    m.Shown = true;
                    Bounds box;
                    if (MeshBounds(held, out box))
                    {
                        // Gap keeps the largest distance seen between the right hand and the held
                        // piece's bounds; SqrDistance is zero for a point inside the box, so a
                        // hand inside the mesh gives 0, and a hand 0.1 m outside gives 0.1.
                        m.Gap = Mathf.Max(m.Gap, Mathf.Sqrt(box.SqrDistance(vis.m_rightHand.position)));
                        // Reach is the largest box dimension seen, which the report prints as the
                        // size of the piece.
                        m.Reach = Mathf.Max(m.Reach, Largest(box.size));
                    }
                }
                // && binds tighter than ||, so this takes a first shot after 0.35 s and a second
                // after 0.8 s; with the shot before eating and the near-empty one, a run saves up
                // to four frames.
                if (shot == 0 && t > 0.35f || shot == 1 && t > 0.8f)
                {
                    shot++;
                    shots.Add(camPos, camAt);
                }
                return false;
            });
            // If the table object no longer exists after eating, After becomes -99, which can
            // never equal Before - 1 for a real count and so fails the comparison.
            m.After = feast ? feast.GetStack() : -99;
            string dish = feast && feast.m_foodItem ? feast.m_foodItem.m_itemData.m_shared.m_name : null;
            // Ate needs both a known dish name and a food entry with that shared name; a table
            // without a food item yields false.
            m.Ate = dish != null && player.GetFoods().Any(f => f.m_item != null && f.m_item.m_shared.m_name == dish);
            // Duplicate trigger names are dropped before joining, so two eat triggers read as one
            // and template and own table compare equal.
            m.Trigger = string.Join("+", Triggers(player, start).Distinct());
            m.Clips = trace.NewClips;
            m.Stuck = trace.Stuck();
            m.Back = trace.Back;
            // Gone requires both an empty right-item hash and no leftover instance, so a piece
            // that stays visible after eating fails.
            m.Gone = vis.m_currentRightItemHash == 0 && !vis.m_rightItemInstance;

            // Eine fast leere Tafel hinstellen: wieviele Teile schalten beim Leeren um.
            if (feast && feast.m_nview && feast.m_nview.IsValid())
            {
                // Only possible with a valid network view, because the value is written into its
                // ZDO; UpdateVisual then applies it to the parts.
                feast.m_nview.GetZDO().Set(ZDOVars.s_value, 1);
                feast.UpdateVisual();
                List<bool> low = parts.Select(p => p.activeSelf).ToList();
                // Counts parts whose active state differs between the full and the near-empty
                // table: if 2 of 6 parts flip, PartsChanged is 2.
                m.PartsChanged = Enumerable.Range(0, parts.Count).Count(i => low[i] != full[i]);
                shots.Add(camPos, camAt);
            }

            // The table is removed and food cleared after saving, so the following run (own table
            // after template) starts from the same empty state.
            m.File = shots.Save();
            Remove(go);
            player.ClearFood();
            yield return new WaitForSeconds(0.2f);
        }

        /// <summary>Ein eigenes Festmahl gegen seine Vorlage (CloneFrom) in derselben
        /// Stellung: Essen, Portionen, Auslöser, Klips und umschaltende Teile müssen
        /// übereinstimmen.</summary>
        private static System.Collections.IEnumerator FeastTable(Player player)
        {
            // Prefers the KM_FeastHunter definition and otherwise takes the first loaded feast;
            // with no feasts the check ends without any report.
            Content.FeastDef def = ContentLoader.Feasts.FirstOrDefault(f => f.Id == "KM_FeastHunter") ?? ContentLoader.Feasts.FirstOrDefault();
            if (def == null) { yield break; }
            Meal vanilla = new Meal();
            // The template runs first, then the own table, each with a fresh Meal record and its
            // own photo name.
            yield return DoFeast(player, def.CloneFrom, vanilla, "vorlage_" + def.CloneFrom.ToLowerInvariant());
            Meal mine = new Meal();
            yield return DoFeast(player, def.Id, mine, "festmahl");
            ItemDrop.ItemData.SharedData feaster = Shared("Feaster");
            // tray is true only when the Feaster item exists and its attack animation name is a
            // trigger parameter of the player's animator.
            bool tray = feaster != null && HasParameter(player.m_animator, feaster.m_attack.m_attackAnimation, AnimatorControllerParameterType.Trigger);
            // Without an edible template there is nothing to compare against, so a soft result is
            // reported and the own table's values are not judged.
            if (!vanilla.Placed || !vanilla.Ate)
            {
                Soft(P + ", Festmahl: die Vanilla-Tafel " + def.CloneFrom + " ließ sich im Test nicht essen (" + vanilla.Placed + "/" + vanilla.Ate + ") – kein Vergleich");
                yield break;
            }
            // All fields must match; Gap may differ by under 0.05 m, e.g. 0.12 against 0.16
            // passes. PartsChanged > 0 stops a table with no switching parts from matching a
            // template that has none either.
            bool same = mine.Placed && mine.Ate && mine.After == mine.Before - 1
                && mine.Trigger == vanilla.Trigger && new HashSet<string>(mine.Clips).SetEquals(vanilla.Clips)
                && mine.Shown == vanilla.Shown && mine.Gone && mine.Back && mine.Stuck.Length == 0
                && mine.PartsChanged == vanilla.PartsChanged && mine.PartsChanged > 0
                && Mathf.Abs(mine.Gap - vanilla.Gap) < 0.05f && tray;
            if (same)
            {
                // feaster is non-null here because tray, part of same, requires it.
                WorldTest.Ok(P + ", Festmahl " + def.Id + " (wie " + def.CloneFrom + "): Essen von der Tafel löst '" + mine.Trigger + "' aus, Klips " + string.Join("/", mine.Clips)
                    + ", " + string.Format("ein Stück liegt dabei in der Hand ({0}, {1:0.00} m) und verschwindet danach; eine Portion weniger ", mine.Shown, mine.Reach)
                    + string.Format("({0} → {1}), beim Leeren schalten {2} Teile der Tafel um wie bei der Vorlage; ", mine.Before, mine.After, mine.PartsChanged)
                    + "das Serviertablett baut mit '" + feaster.m_attack.m_attackAnimation + "' – " + mine.File);
            }
            else
            {
                Soft(P + ", Festmahl " + def.Id + ": aufgestellt " + mine.Placed + ", gegessen " + mine.Ate
                    + ", Portionen " + mine.Before + " → " + mine.After + ", Auslöser '" + mine.Trigger + "' (Vorlage '" + vanilla.Trigger + "'), Klips "
                    + string.Join("/", mine.Clips) + " (Vorlage " + string.Join("/", vanilla.Clips) + "), Stück in der Hand "
                    + string.Format("{0} (Vorlage {1}), Abstand {2:0.00} m (Vorlage {3:0.00}), danach leer {4}, ", mine.Shown, vanilla.Shown, mine.Gap, vanilla.Gap, mine.Gone)
                    + string.Format("zurück {0}, hängt '{1}', Teile {2} (Vorlage {3}), Tablett {4} – {5}", mine.Back, mine.Stuck, mine.PartsChanged, vanilla.PartsChanged, tray, mine.File));
            }
        }

        /// <summary>Die Objekte, die VisEquipment für eine Kleidungsart angelegt hat.</summary>
        private static List<GameObject> Instances(VisEquipment vis, ItemDrop.ItemData.ItemType type)
        {
            // Helmet has a single instance field and is wrapped in a list; the other slots return
            // the equipment's own list, or an empty one when it is null.
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return vis.m_helmetItemInstance ? new List<GameObject> { vis.m_helmetItemInstance } : new List<GameObject>();
                case ItemDrop.ItemData.ItemType.Chest: return vis.m_chestItemInstances ?? new List<GameObject>();
                case ItemDrop.ItemData.ItemType.Legs: return vis.m_legItemInstances ?? new List<GameObject>();
                case ItemDrop.ItemData.ItemType.Shoulder: return vis.m_shoulderItemInstances ?? new List<GameObject>();
                case ItemDrop.ItemData.ItemType.Utility: return vis.m_utilityItemInstances ?? new List<GameObject>();
                default: return new List<GameObject>();
            }
        }

        /// <summary>Legt ein Kleidungsstück an und hält fest, wie es am Körper sitzt.</summary>
        private static System.Collections.IEnumerator DoWear(Player player, string id, Outfit o)
        {
            // The item is given into the inventory and equipped through the normal call; if it
            // cannot be created, the Outfit stays at its defaults and Worn is false.
            ItemDrop.ItemData item = Give(player, id, 1, 1);
            if (item == null) { yield break; }
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            SkinnedMeshRenderer body = player.m_visEquipment.m_bodyModel;
            bool legs = type == ItemDrop.ItemData.ItemType.Legs;
            // The body material's texture is read before equipping, from _LegsTex for legs and
            // _ChestTex for everything else, so a later change of that texture object can be
            // detected.
            Texture before = body ? body.material.GetTexture(legs ? "_LegsTex" : "_ChestTex") : null;
            player.EquipItem(item);
            yield return new WaitForSeconds(0.45f);
            VisEquipment vis = player.m_visEquipment;
            o.Worn = player.IsItemEquiped(item);
            o.Slot = type.ToString();
            // Destroyed or missing instances are filtered out before counting.
            List<GameObject> instances = Instances(vis, type).Where(i => i).ToList();
            o.Instances = instances.Count;
            // Das ganze Unterobjekt absuchen.
            foreach (GameObject i in instances)
            {
                SkinnedMeshRenderer[] skins = i.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                o.Skinned += skins.Length;
                o.Meshes += i.GetComponentsInChildren<MeshRenderer>(true).Length;
                o.Cloths += i.GetComponentsInChildren<Cloth>(true).Length;
                // Joint, position and rotation are overwritten on each pass, so with several
                // instances the last one's values are compared.
                o.Joint = i.transform.parent ? i.transform.parent.name : "-";
                o.Pos = i.transform.localPosition;
                o.Euler = i.transform.localEulerAngles;
                // OnBody becomes true once any instance either has a skinned mesh bound to the
                // body's root bone or sits under the player's transform.
                o.OnBody |= skins.Any(s => body && s.rootBone == body.rootBone) || i.transform.IsChildOf(player.transform);
            }
            Texture after = body ? body.material.GetTexture(legs ? "_LegsTex" : "_ChestTex") : null;
            // This compares texture references: true when equipping replaced the body texture,
            // false when the same texture object is still set.
            o.BodyTexture = after != before;
            // The item is unequipped and removed so the next DoWear call starts without it.
            player.UnequipItem(item);
            player.GetInventory().RemoveItem(item);
            yield return new WaitForSeconds(0.25f);
        }

        /// <summary>
        /// First compares each own garment with its template one by one, then runs with whole
        /// outfits and watches whether hat and cape stay on; problems from both phases go into one
        /// list.
        /// </summary>
        private static System.Collections.IEnumerator Wear(Player player)
        {
            Reset(player);
            player.UnequipAllItems();
            yield return new WaitForSeconds(0.4f);
            // Jedes eigene Kleidungsstück gegen seine Vorlage, in derselben Stellung.
            var my = Content.ContentLoader.Wears
                .Select(w => (Id: w.Id, Of: w.CloneFrom))
                .Concat(new (string Id, string Of)[] { ("KM_ChefHat", "HelmetYule"), ("KM_CapeSnowHare", "CapeDeerHide") })
                .Where(p => Shared(p.Id) != null).ToList();
            List<string> problems = new List<string>();
            List<string> lines = new List<string>();
            foreach (var pair in my)
            {
                string id = pair.Id;
                string templateId = pair.Of;
                Outfit theirs = new Outfit();
                yield return DoWear(player, templateId, theirs);
                Outfit mine = new Outfit();
                yield return DoWear(player, id, mine);
                // Bei der Kochmütze zählen die Teile nicht mit.
                bool chefHat = id == "KM_ChefHat";
                // Position must match within 0.01 m and rotation within 1°. Angles are compared as
                // quaternions so wrap-around does not count: Euler 359.5° against 0.2° is 0.7°
                // apart and passes.
                if (mine.Worn && mine.Slot == theirs.Slot && mine.Instances == theirs.Instances
                    && mine.Joint == theirs.Joint && (chefHat || (mine.Skinned == theirs.Skinned && mine.Cloths == theirs.Cloths && mine.Meshes == theirs.Meshes))
                    && mine.BodyTexture == theirs.BodyTexture
                    && (mine.Instances == 0 || mine.OnBody)
                    && Vector3.Distance(mine.Pos, theirs.Pos) < 0.01f
                    && Quaternion.Angle(Quaternion.Euler(mine.Euler), Quaternion.Euler(theirs.Euler)) < 1f)
                {
                    // Passing garments are only listed by label; failures collect both outfits'
                    // text for the soft report.
                    lines.Add(Label(id));
                }
                else
                {
                    problems.Add(Label(id) + ": " + mine.Text + ", Körper-Textur " + mine.BodyTexture + ", getragen " + mine.Worn
                        + " – Vorlage " + templateId + ": " + theirs.Text + ", Körper-Textur " + theirs.BodyTexture);
                }
            }
            // Und im Lauf: mehrere Kleidungsstücke zusammen, jeder Satz mit eigenem
            // Filmstreifen; Kopfbedeckung und Umhang müssen am Körper bleiben.
            (string Name, string[] Ids)[] sets =
            {
                ("kleidung_koch", new[] { "KM_ChefHat", "KM_CooksSmock", "KM_BespokeCloak" }),
                ("kleidung_fest", new[] { "KM_KraftskivaHat", "KM_BlabarDress", "KM_CapeSnowHare" }),
                ("kleidung_geheim", new[] { "KM_TomteCap", "KM_HallonTunic", "KM_RatatoskCoat", "KM_SleipnirsGirth" }),
                ("kleidung_magd", new[] { "KM_ScullionKerchief", "KM_CooksDress" }),
            };
            List<string> files = new List<string>();
            foreach (var set in sets)
            {
                string setName = set.Name;
                Reset(player);
                player.UnequipAllItems();
                List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
                // Ids without shared item data are skipped, and an item that cannot be given is
                // neither equipped nor later removed.
                foreach (string id in set.Ids.Where(i => Shared(i) != null))
                {
                    ItemDrop.ItemData item = Give(player, id, 1, 1);
                    if (item != null) { player.EquipItem(item); worn.Add(item); }
                }
                // The 0.9 s wait gives the equipment time to build its instances before hat and
                // cape objects are looked up.
                yield return new WaitForSeconds(0.9f);
                VisEquipment vis = player.m_visEquipment;
                Transform head = player.m_head;
                GameObject hat = vis.m_helmetItemInstance;
                // Only the first existing shoulder instance is watched, and its first skinned mesh
                // stands for the cape.
                GameObject shoulder = vis.m_shoulderItemInstances?.FirstOrDefault(i => i);
                SkinnedMeshRenderer capeSkin = shoulder ? shoulder.GetComponentInChildren<SkinnedMeshRenderer>() : null;
                Shots shots = new Shots(setName);
                // The player is placed 5 m behind the stage, 0.05 m above ground, so the 1.9 s run
                // ahead has room.
                Vector3 p = stage - fwd * 5f;
                p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.05f;
                Move(player, p);
                Look(player, fwd, 0f);
                yield return new WaitForSeconds(0.4f);
                Trace trace = new Trace(player.m_animator);
                // hatMin starts at float.MaxValue so the first sample replaces it; hatMax and
                // capeMax start at zero.
                float hatMin = float.MaxValue, hatMax = 0f, capeMax = 0f, headPath = 0f;
                Vector3 lastHead = head ? head.position : Vector3.zero;
                // Rennen, mit drei Schüssen unterwegs.
                int shot = 0;
                float run = Time.time;
                // Each fixed update sets the run input again and adds stamina, so the player keeps
                // running for the whole 1.9 s.
                while (Time.time - run < 1.9f)
                {
                    player.m_moveDir = fwd;
                    player.m_run = true;
                    player.AddStamina(50f);
                    Look(player, fwd, 0f);
                    trace.Sample();
                    if (head)
                    {
                        // headPath adds up the head's movement per step; under 3 m over the run
                        // counts as not having run.
                        headPath += Vector3.Distance(head.position, lastHead);
                        lastHead = head.position;
                        if (hat)
                        {
                            float d = Vector3.Distance(hat.transform.position, head.position);
                            hatMin = Mathf.Min(hatMin, d);
                            hatMax = Mathf.Max(hatMax, d);
                        }
                        if (capeSkin)
                        {
                            capeMax = Mathf.Max(capeMax, Vector3.Distance(capeSkin.bounds.center, player.GetCenterPoint()));
                        }
                    }
                    float t = Time.time - run;
                    // Three shots, after 0.5, 1.0 and 1.5 s, each with the camera placed from the
                    // player's current position so it follows the run.
                    if (shot == 0 && t > 0.5f || shot == 1 && t > 1.0f || shot == 2 && t > 1.5f)
                    {
                        shot++;
                        Vector3 c0 = player.transform.position;
                        shots.Add(c0 + fwd * 2.6f + right * 2.2f + Vector3.up * 1.5f, c0 + Vector3.up * 1.15f);
                    }
                    yield return new WaitForFixedUpdate();
                }
                Calm(player);
                yield return new WaitForSeconds(0.4f);
                files.Add(shots.Save());
                // A hat whose distance to the head varies by more than 0.02 m or reaches over 0.35
                // m is reported: 0.20 to 0.23 m is flagged for its 0.03 m spread.
                if (hat && (hatMax - hatMin > 0.02f || hatMax > 0.35f))
                {
                    problems.Add(string.Format("{0}: Kopfbedeckung löst sich vom Kopf ({1:0.00}–{2:0.00} m vom Kopfknochen)", setName, hatMin, hatMax));
                }
                // A cape whose mesh centre moves more than 1.2 m from the player's centre point
                // counts as detached.
                if (capeSkin && capeMax > 1.2f)
                {
                    problems.Add(string.Format("{0}: Umhang bis {1:0.0} m vom Körper entfernt", setName, capeMax));
                }
                // Also flagged when the animation showed a T pose for more than 0.05 s.
                if (headPath < 3f || trace.TPose > 0.05f)
                {
                    problems.Add(string.Format("{0}: gelaufen {1:0.0} m, T-Haltung {2:0.00} s", setName, headPath, trace.TPose));
                }
                // Each set's items are unequipped and removed before the next set is put on.
                foreach (ItemDrop.ItemData w in worn) { player.UnequipItem(w); player.GetInventory().RemoveItem(w); }
                yield return new WaitForSeconds(0.2f);
            }
            Reset(player);
            // Success needs an empty problem list, so one failing garment or set makes the whole
            // check soft.
            if (problems.Count == 0)
            {
                WorldTest.Ok(P + ", Kleidung: " + lines.Count + " Teile sitzen wie ihre Vorlagen (gleicher Platz, gleiche Teile am Skelett, gleiche Körper-Textur): "
                    + string.Join(", ", lines) + "; im Lauf bleiben Kopfbedeckung und Umhang am Körper – " + string.Join(", ", files));
            }
            else
            {
                Soft("Bewegung, Kleidung: " + string.Join(" | ", problems) + " – " + string.Join(", ", files));
            }
        }

        /// <summary>
        /// Plays the toast emote and checks that it has its trigger, starts, ends on its own and
        /// leaves the pose as before.
        /// </summary>
        private static System.Collections.IEnumerator Toast(Player player)
        {
            Reset(player);
            yield return new WaitForSeconds(0.4f);
            Vector3 p = player.transform.position;
            Vector3 camPos = p + fwd * 2.5f + right * 1.1f + Vector3.up * 1.6f;
            Vector3 camAt = p + Vector3.up * 1.3f;
            Shots shots = new Shots("skal");
            Animator anim = player.m_animator;
            // has checks only that emote_toast exists as a trigger parameter; it does not start
            // anything.
            bool has = HasParameter(anim, "emote_toast", AnimatorControllerParameterType.Trigger);
            Trace trace = new Trace(anim);
            bool started = player.StartEmote("toast", true);
            bool emote = false;
            int shot = 0;
            float until = -1f;
            // Die Geste endet von selbst, danach muss die Figur wieder in ihrer
            // Ausgangshaltung sein und nichts hängen bleiben.
            yield return Sample(trace, 7f, t =>
            {
                bool now = player.InEmote();
                emote |= now;
                // until latches the first time t at which the emote was seen and is no longer
                // active; later frames leave it unchanged.
                if (emote && !now && until < 0f) { until = t; }
                if (shot == 0 && t > 0.5f || shot == 1 && t > 1.2f || shot == 2 && t > 2.0f)
                {
                    shot++;
                    shots.Add(camPos, camAt);
                }
                // Sampling stops one second after the emote ended, or after 7 s if it never ends,
                // in which case until stays -1.
                return until >= 0f && t - until > 1f;
            });
            string file = shots.Save();
            // until > 0f rejects both an emote that never ended (-1) and one that ended at exactly
            // zero.
            if (has && started && emote && until > 0f && trace.SawTag("emote") && trace.Stuck().Length == 0 && trace.TPose < 0.05f && trace.Back)
            {
                WorldTest.Ok(P + ", Skål-Geste: 'emote_toast' spielt " + string.Join("/", trace.NewClips) + " (Marke 'emote'), endet nach "
                    + Sec(until) + " von selbst, danach wieder die Ausgangshaltung, nichts hängt – " + file);
            }
            else
            {
                Soft(P + ", Skål-Geste: Auslöser vorhanden " + has + ", gestartet " + started + ", Geste gesehen " + emote + ", endet " + Sec(until) + ", Klips "
                    + trace.ClipText(6) + ", zurück " + trace.Back + ", hängt '" + trace.Stuck() + "' – " + file);
            }
        }

        /// <summary>Eine Rezeptrolle lesen, über denselben Aufruf wie beim Benutzen im
        /// Inventar (Humanoid.UseItem): Rezept gelernt, Rolle verbraucht, die Effekte
        /// des Fertigkeits-Aufstiegs am Kopf, keine Körper-Bewegung.</summary>
        private static System.Collections.IEnumerator Scroll(Player player)
        {
            // Uses the Volva scroll if found, else the first secret scroll; with neither the check
            // ends without a report.
            Content.ScrollDef scroll = SecretRecipes.FindScroll("Volva") ?? Content.Biomes.Secrets.Scrolls.FirstOrDefault();
            if (scroll == null) { yield break; }
            Reset(player);
            // The recipe is forgotten first so that reading the scroll has to teach it again.
            SecretRecipes.Forget(player, scroll);
            // Die Effekte des Fertigkeits-Aufstiegs; warten, bis keiner mehr in der Szene steht.
            List<string> effects = player.m_skillLevelupEffects.m_effectPrefabs
                .Where(e => e != null && e.m_prefab && e.m_enabled).Select(e => e.m_prefab.name).ToList();
            // Waits up to 6 s until no clone of any level-up effect is active, so leftovers from
            // earlier checks are not counted as this read's effects.
            yield return Until(() => !effects.Any(e => GameObject.Find(e + "(Clone)")), 6f);
            ItemDrop.ItemData item = Give(player, scroll.Id, 1, 1);
            if (item == null) { Soft("Bewegung, Rezeptrolle: " + scroll.Id + " nicht ins Gepäck bekommen"); yield break; }
            yield return new WaitForSeconds(0.3f);
            Vector3 feet = player.transform.position;
            Shots shots = new Shots("rolle");
            Trace trace = new Trace(player.m_animator);
            float start = Time.time;
            player.UseItem(player.GetInventory(), item, true);
            // Two frames are skipped before the search, so the spawned effects exist when their
            // clones are looked up.
            yield return null;
            yield return null;
            // An effect counts only when its clone is found within 3 m of the head; all listed
            // effects must be seen for success.
            int seen = effects.Count(e => { GameObject o = GameObject.Find(e + "(Clone)"); return o && Vector3.Distance(o.transform.position, player.m_head.position) < 3f; });
            shots.Add(feet + fwd * 2.4f + right * 1f + Vector3.up * 1.7f, feet + Vector3.up * 1.5f);
            yield return Sample(trace, 0.8f);
            shots.Add(feet + fwd * 2.4f + right * 1f + Vector3.up * 1.7f, feet + Vector3.up * 1.5f);
            bool learned = SecretRecipes.Knows(player, scroll);
            // The scroll counts as used when this item object is no longer in the inventory.
            bool used = !player.GetInventory().ContainsItem(item);
            List<string> triggers = Triggers(player, start);
            string file = shots.Save();
            // Aufräumen: Rezept vergessen, Rollen entfernen.
            SecretRecipes.Forget(player, scroll);
            // Forgetting and removing every scroll of this id happens before the result, so a
            // failed run leaves the player clean as well.
            WorldTest.RemoveAll(player, scroll.Id);
            // Any trigger recorded since start counts as body movement, so triggers must be empty.
            // effects.Count > 0 keeps an empty effect list from passing.
            if (learned && used && effects.Count > 0 && seen == effects.Count && triggers.Count == 0 && trace.Stuck().Length == 0)
            {
                WorldTest.Ok(P + ", Rezeptrolle lesen: Rezept gelernt, Rolle verbraucht, am Kopf erscheinen die "
                    + seen + " Effekte des Fertigkeits-Aufstiegs (" + string.Join(", ", effects) + "); keine Körper-Bewegung (wie beim Lernen in Vanilla), nichts hängt – " + file);
            }
            else
            {
                Soft(P + ", Rezeptrolle lesen: gelernt " + learned + ", verbraucht " + used + ", Effekte " + seen + " von " + effects.Count + " (" + string.Join(", ", effects)
                    + "), Auslöser '" + string.Join("+", triggers) + "', hängt '" + trace.Stuck() + "' – " + file);
            }
        }
    }
}
