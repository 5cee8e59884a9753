/*
 * Checks in the running world that cloned creatures, the Skald and cloned weapons and tools match
 * the prefabs they copy, and measures how edible items sit in the hand against vanilla food.
 * CheckClones gathers every discrepancy in one list and ends with a single Ok or Soft report, plus
 * an info line about corpses. HandBox places an item's hand model on a temporary joint and
 * measures it. SurveyFood uses HandBox on vanilla and mod consumables, derives limits from the
 * vanilla figures and refills the shared FoodOutliers list on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

// Tiere, Kadaver, Waffen, Werkzeuge und Speisen in der Hand im Weltbetrieb –
// eigener Abschnitt neben dem der Welt.

namespace Elvatec.Dev
{
    internal static partial class WorldTestAnim
    {
        // Die Klone haben den Animator ihrer Vorlage mit allen
        // Ereignis-Empfängern und den abgeglichenen Animator-Werten;
        // Kadaver tragen das Fell des Tiers und behalten die Größe.
        private static void CheckClones()
        {
            // Every discrepancy goes into this list. The Soft report gives the full count but
            // quotes only the first 12.
            List<string> fails = new List<string>();
            // Info lines only. A corpse entry never fails the check by itself; the list is printed
            // through WorldTest.Info at the end.
            List<string> corpses = new List<string>();
            ZNetScene scene = ZNetScene.instance;

            // The pelt name is used only in the corpse failure message. The match itself is
            // decided by shared textures.
            foreach ((string creature, string copy, string pelt) in Creatures)
            {
                GameObject cloneGo = scene.GetPrefab(creature), copyGo = scene.GetPrefab(copy);
                // A missing prefab or template skips every further check for this creature, and
                // that counts as a single failure.
                if (cloneGo == null || copyGo == null) { fails.Add($"{creature}: Prefab oder Vorlage {copy} fehlt"); continue; }
                // Passing true also finds an Animator on an inactive child.
                Animator cloneAnim = cloneGo.GetComponentInChildren<Animator>(true);
                Animator copyAnim = copyGo.GetComponentInChildren<Animator>(true);
                if (cloneAnim == null || copyAnim == null) { fails.Add($"{creature}: Animator fehlt"); continue; }

                // These are reference comparisons, so the clone must use the very same controller
                // asset and avatar, not equal copies.
                if (cloneAnim.runtimeAnimatorController != copyAnim.runtimeAnimatorController || cloneAnim.avatar != copyAnim.avatar)
                    fails.Add($"{creature}: anderer Animator-Controller oder Avatar als {copy}");
                if (cloneAnim.cullingMode != copyAnim.cullingMode || cloneAnim.applyRootMotion != copyAnim.applyRootMotion)
                    fails.Add($"{creature}: Animator-Einstellung weicht ab ({cloneAnim.cullingMode}/{cloneAnim.applyRootMotion})");

                // Ereignis-Empfänger, Schritte, Abgleich und die übrigen Bauteile
                Type[] parts = { typeof(CharacterAnimEvent), typeof(FootStep), typeof(ZSyncAnimation), typeof(ZSyncTransform),
                                 typeof(AnimationEffect), typeof(LevelEffects), typeof(Tameable), typeof(Procreation),
                                 typeof(Growup), typeof(BaseAI), typeof(Rigidbody) };
                foreach (Type part in parts)
                {
                    // Only the number of each component type is compared, inactive children
                    // included. Settings on those components are not compared.
                    int cloneCount = cloneGo.GetComponentsInChildren(part, true).Length, copyCount = copyGo.GetComponentsInChildren(part, true).Length;
                    if (cloneCount != copyCount) fails.Add($"{creature}: {cloneCount}× {part.Name} statt {copyCount}×");
                }
                // Compares whether each Animator object carries the event receiver itself. A
                // receiver elsewhere in the hierarchy is already counted above but fails here.
                if ((cloneAnim.GetComponent<CharacterAnimEvent>() != null) != (copyAnim.GetComponent<CharacterAnimEvent>() != null))
                    fails.Add($"{creature}: Ereignis-Empfänger sitzt nicht am Animator");

                // Compared only when both roots have a ZSyncAnimation. SequenceEqual is
                // order-sensitive, so the same values in a different order also count as a
                // deviation.
                ZSyncAnimation[] anims = { cloneGo.GetComponent<ZSyncAnimation>(), copyGo.GetComponent<ZSyncAnimation>() };
                if (anims[0] != null && anims[1] != null
                    && (!anims[0].m_syncBools.SequenceEqual(anims[1].m_syncBools) || !anims[0].m_syncFloats.SequenceEqual(anims[1].m_syncFloats) || !anims[0].m_syncInts.SequenceEqual(anims[1].m_syncInts)))
                    fails.Add($"{creature}: abgeglichene Animator-Werte weichen ab");

                FootStep cloneSteps = cloneGo.GetComponent<FootStep>(), copySteps = copyGo.GetComponent<FootStep>();
                if (cloneSteps != null && copySteps != null)
                {
                    // `p => p` uses Unity's implicit bool, so null or destroyed prefab entries are
                    // not counted. Two entries holding two prefabs and one null prefab give 2.
                    int cloneSounds = cloneSteps.m_effects.Sum(e => e.m_effectPrefabs.Count(p => p));
                    int copySounds = copySteps.m_effects.Sum(e => e.m_effectPrefabs.Count(p => p));
                    if (cloneSteps.m_effects.Count != copySteps.m_effects.Count || cloneSounds != copySounds)
                        fails.Add($"{creature}: Schritt-Effekte {cloneSteps.m_effects.Count}/{cloneSounds} statt {copySteps.m_effects.Count}/{copySounds}");
                }

                // Only MonoBehaviours on the template root are checked. Null entries, as Unity
                // returns for missing scripts, are skipped. GetComponent finds the first component
                // of that exact type on the clone root.
                foreach (MonoBehaviour part in copyGo.GetComponents<MonoBehaviour>())
                {
                    if (part == null) continue;
                    Component cloned = cloneGo.GetComponent(part.GetType());
                    if (cloned == null) { fails.Add($"{creature}: {part.GetType().Name} fehlt"); continue; }
                    CompareEffects(creature, cloned, part, fails);
                }

                // Kadaver: zur Größe passend und in diesem Tier
                Character live = cloneGo.GetComponent<Character>();
                HashSet<Texture> fur = Textures(cloneGo);
                // A death effect counts as a corpse only if its prefab has a Ragdoll. Null entries
                // and entries without a prefab are dropped first.
                List<EffectList.EffectData> deaths = live.m_deathEffects.m_effectPrefabs.Where(e => e != null && e.m_prefab != null && e.m_prefab.GetComponent<Ragdoll>() != null).ToList();
                foreach (EffectList.EffectData death in deaths)
                {
                    // One shared texture is enough for the corpse to count as wearing the animal's
                    // fur.
                    bool matching = Textures(death.m_prefab).Overlaps(fur);
                    corpses.Add($"{creature} → {death.m_prefab.name} ({(matching ? "gleiches Fell" : "anderes Fell")}, Größe erbt {death.m_inheritParentScale})");
                    if (!matching) fails.Add($"{creature}: Kadaver {death.m_prefab.name} trägt nicht das Fell '{pelt}' des Tiers");
                    // Only the x scale is checked. At a scale of 1.3, a corpse without
                    // m_inheritParentScale fails with "×1.3". At scale 1, either setting passes.
                    if (!Mathf.Approximately(cloneGo.transform.localScale.x, 1f) && !death.m_inheritParentScale)
                        fails.Add($"{creature}: Kadaver {death.m_prefab.name} übernimmt die Größe ×{cloneGo.transform.localScale.x:0.##} nicht");
                }
                // Having no corpse is not a failure. The line also records how many corpses the
                // template has, for comparison.
                if (deaths.Count == 0) corpses.Add($"{creature}: kein Kadaver (wie {copy}: " +
                    $"{copyGo.GetComponent<Character>().m_deathEffects.m_effectPrefabs.Count(e => e != null && e.m_prefab != null && e.m_prefab.GetComponent<Ragdoll>() != null)})");
            }

            // Skalde: Animator und Avatar wie die des Spielers, jedes
            // Ereignis findet beim Skalden einen gleichnamigen Empfänger
            GameObject skald = scene.GetPrefab("KM_Skald"), player = scene.GetPrefab("Player");
            // The null checks let a missing Skald or Player prefab end in the single combined
            // failure below instead of an exception.
            Animator skaldAnim = skald != null ? skald.GetComponentInChildren<Animator>(true) : null;
            Animator playerAnim = player != null ? player.GetComponentInChildren<Animator>(true) : null;
            // The Skald must share the player's controller and avatar, carry GuestPose on its
            // Animator object and must not carry CharacterAnimEvent there.
            if (skaldAnim == null || playerAnim == null || skaldAnim.runtimeAnimatorController != playerAnim.runtimeAnimatorController
                || skaldAnim.avatar != playerAnim.avatar || skaldAnim.GetComponent<Content.GuestPose>() == null || skaldAnim.GetComponent<CharacterAnimEvent>() != null)
                fails.Add("Skalde: Animator, Avatar oder Ereignis-Empfänger stimmen nicht");
            else
            {
                // The receiver names are every instance method name of GuestPose, public or not.
                // Overloads collapse into one name.
                HashSet<string> receivers = new HashSet<string>(typeof(Content.GuestPose).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Select(m => m.Name));
                // Each distinct function name used by any event in any clip of the controller must
                // appear among the GuestPose method names.
                List<string> unknown = skaldAnim.runtimeAnimatorController.animationClips.SelectMany(c => c.events).Select(e => e.functionName).Distinct().Where(f => !receivers.Contains(f)).ToList();
                if (unknown.Count > 0) fails.Add("Skalde: Animations-Ereignisse ohne Empfänger: " + string.Join(", ", unknown));
            }

            // Reads the local player's animator, so this step needs a spawned local player.
            Animator playerController = Player.m_localPlayer.m_animator;
            // Only Trigger parameters count, so a Bool or Float with the same name does not
            // satisfy an attack trigger.
            HashSet<string> triggers = new HashSet<string>(playerController.parameters.Where(p => p.type == AnimatorControllerParameterType.Trigger).Select(p => p.name));
            foreach ((string item, string copy) in ItemClones)
            {
                ItemDrop.ItemData.SharedData clone = Shared(item), original = Shared(copy);
                string label = Label(item);
                // A missing item or template skips every further check for that pair.
                if (clone == null || original == null) { fails.Add($"{label}: Item oder Vorlage {copy} fehlt"); continue; }
                if (clone.m_animationState != original.m_animationState || clone.m_itemType != original.m_itemType || clone.m_attachOverride != original.m_attachOverride)
                    fails.Add($"{label}: Haltung {clone.m_animationState}/{clone.m_itemType} statt {original.m_animationState}/{original.m_itemType}");
                // The primary and secondary attacks go through the same comparisons under their
                // own labels.
                foreach ((string slot, Attack a, Attack b) in new[] { ("Angriff", clone.m_attack, original.m_attack), ("Zweitangriff", clone.m_secondaryAttack, original.m_secondaryAttack) })
                {
                    if (a.m_attackAnimation != b.m_attackAnimation || a.m_attackChainLevels != b.m_attackChainLevels || a.m_attackRandomAnimations != b.m_attackRandomAnimations
                        || a.m_drawAnimationState != b.m_drawAnimationState || a.m_attackType != b.m_attackType || a.m_bowDraw != b.m_bowDraw)
                        fails.Add($"{label}: {slot} '{a.m_attackAnimation}' ({a.m_attackType}) statt '{b.m_attackAnimation}' ({b.m_attackType})");
                    CompareEffects($"{label} {slot}", a, b, fails);

                    // jeder gerechnete Auslöser und der Spann-Zustand müssen
                    // im Spieler-Animator existieren
                    if (a.m_attackAnimation.Length == 0) continue;
                    // Trigger names are derived from the attack. With chain levels above 1 they
                    // are name plus index: "swing" with 3 levels gives swing0, swing1 and swing2.
                    // Otherwise 2 or more random animations number the same way. Anything else
                    // fires the plain name, so 1 random animation uses "swing".
                    List<string> fired = a.m_attackChainLevels > 1 ? Enumerable.Range(0, a.m_attackChainLevels).Select(i => a.m_attackAnimation + i).ToList()
                                       : a.m_attackRandomAnimations >= 2 ? Enumerable.Range(0, a.m_attackRandomAnimations).Select(i => a.m_attackAnimation + i).ToList()
                                       : new List<string> { a.m_attackAnimation };
                    foreach (string name in fired.Where(n => !triggers.Contains(n))) fails.Add($"{label}: Auslöser '{name}' gibt es im Spieler-Animator nicht");
                    // The draw state must exist as a Bool parameter; an empty draw state is not
                    // checked.
                    if (a.m_drawAnimationState.Length > 0 && !HasParameter(playerController, a.m_drawAnimationState, AnimatorControllerParameterType.Bool))
                        fails.Add($"{label}: Spann-Zustand '{a.m_drawAnimationState}' gibt es im Spieler-Animator nicht");
                }
                CompareEffects(label, clone, original, fails);
                // Counts trail components including those on inactive children, compared only by
                // number.
                int cloneTrails = ObjectDB.instance.GetItemPrefab(item).GetComponentsInChildren<MeleeWeaponTrail>(true).Length;
                int copyTrails = ObjectDB.instance.GetItemPrefab(copy).GetComponentsInChildren<MeleeWeaponTrail>(true).Length;
                if (cloneTrails != copyTrails) fails.Add($"{label}: {cloneTrails} Schweif-Geber statt {copyTrails}");
            }

            // Saatbeutel: sein Angriffs-Auslöser muss im Spieler-Animator vorhanden sein
            ItemDrop.ItemData.SharedData pouch = Shared("KM_SeedPouch");
            // If the pouch is missing, the `?.` keeps the message building and leaves the trigger
            // name empty.
            if (pouch == null || !triggers.Contains(pouch.m_attack.m_attackAnimation))
                fails.Add($"Saatbeutel: Auslöser '{pouch?.m_attack.m_attackAnimation}' fehlt im Spieler-Animator");

            // Always logged, whether or not anything failed.
            WorldTest.Info($"Bewegung, Kadaver: " + string.Join("; ", corpses));
            // Ok only with no failures at all. Otherwise the report is Soft, listing up to 12
            // deviations.
            if (fails.Count == 0) WorldTest.Ok($"{P}, Klone: {Creatures.Length} Tiere mit Animator, Avatar, Ereignis-Empfänger, Schritt- und Effekt-Listen ihrer Vorlagen, " +
                 $"Kadaver im Fell des Tiers; der Skalde hat für jedes Ereignis des Spieler-Animators einen Empfänger; " +
                 $"{ItemClones.Length} Waffen und Werkzeuge mit Haltung, Angriffs-Auslösern (alle im Spieler-Animator vorhanden), Effekten und Schweif-Gebern ihrer Vorlagen");
            else Soft($"{P}, Klone: {fails.Count} Abweichungen – {string.Join("; ", fails.Take(12))}");
        }

        // Essen in der Hand: Mitte und Größe, in denen Vanilla seine Speisen
        // hält, gegen die der Mod-Speisen. Gerechnet wird, wie das Spiel die
        // Speise anbringt: das 'attach'-Modell am Gelenk, ungeskaliert.
        private static bool HandBox(GameObject prefab, out float centre, out float size)
        {
            // Both outputs stay 0 whenever the method returns false.
            centre = 0f; size = 0f;
            Transform attach = null;
            // Only direct children are searched, and the first one named "attach" or "attach_skin"
            // wins.
            foreach (Transform child in prefab.transform)
                if (child.name == "attach" || child.name == "attach_skin") { attach = child; break; }
            if (attach == null) return false;

            // The temporary joint stands in for the hand bone. Distances are measured from its
            // position, so where it sits does not change the result.
            GameObject joint = new GameObject("km_joint");
            joint.transform.position = new Vector3(0f, -2000f, 0f);
            // The finally block destroys the joint and the model copy under it, including on the
            // early false return when no bounds are found.
            try
            {
                GameObject model = UnityEngine.Object.Instantiate(attach.gameObject, joint.transform);
                // Colliders are disabled before the copy is activated, so the measured copy takes
                // no part in physics.
                foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                // Activated because the attach child may be inactive in the prefab.
                model.SetActive(true);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;

                Transform equip = prefab.transform.Find("equipoffset");
                // Without an "equipoffset" child the model stays exactly on the joint. Otherwise
                // its position is added and its rotation applied to the model.
                if (equip != null)
                {
                    model.transform.localPosition += equip.position;
                    model.transform.localRotation *= equip.rotation;
                }

                if (!MeshBounds(model, out Bounds bounds)) return false;
                // Centre is the distance in metres from the joint to the middle of the model's
                // bounds. Size comes from the bounds' dimensions.
                centre = Vector3.Distance(bounds.center, joint.transform.position);
                size = Largest(bounds.size);
                return true;
            }
            finally { UnityEngine.Object.DestroyImmediate(joint); }
        }

        private static void SurveyFood()
        {
            var vanilla = new List<(string Name, float Centre, float Size)>();
            // Counts vanilla consumables without an attach child or without measurable bounds.
            // They are reported but not compared.
            int silent = 0;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Names starting with "KM_" are left out so mod items don't shape the vanilla
                // reference. Only Consumable items are measured.
                if (drop == null || prefab.name.StartsWith("KM_", StringComparison.Ordinal) || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                if (prefab.GetComponent<Feast>() != null) continue;            // das Festmahl ist kein Essen in der Hand
                if (HandBox(prefab, out float centre, out float size)) vanilla.Add((prefab.name, centre, size));
                else silent++;
            }

            var mod = new List<(string Name, float Centre, float Size)>();
            var missingHand = new List<string>();
            // Mod items are taken from ContentLoader.Items by their Id. Unlike the vanilla pass,
            // Feast items are not skipped here.
            foreach (ItemDef def in ContentLoader.Items)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(def.Id);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                if (HandBox(prefab, out float centre, out float size)) mod.Add((def.Id, centre, size));
                else missingHand.Add(def.Id);
            }

            // Stops early when either side is empty, because the Max and Min calls below would
            // throw on an empty list.
            if (vanilla.Count == 0 || mod.Count == 0)
            { Soft($"{P}, Essen in der Hand: nichts zu vergleichen (Vanilla {vanilla.Count}, Mod {mod.Count})"); return; }

            // Grenzen aus dem Bestand der Vanilla-Speisen, mit etwas Spielraum
            float refGrip = vanilla.Max(v => v.Centre), refGripSize = vanilla.Max(v => v.Size);
            (string Name, float Centre, float Size) gripWidest = vanilla.OrderByDescending(v => v.Centre).First();
            (string Name, float Centre, float Size) gripBulkiest = vanilla.OrderByDescending(v => v.Size).First();
            float gripSmallest = vanilla.Min(v => v.Size);
            // The limits allow some leeway. A widest vanilla centre of 0.12 gives a limit of 0.25,
            // because of the floor; 0.30 gives 0.38. The largest vanilla size is allowed 30% more
            // with a floor of 0.5, so 0.6 gives 0.78.
            float maxGrip = Mathf.Max(refGrip + 0.08f, 0.25f), maxGripSize = Mathf.Max(refGripSize * 1.3f, 0.5f);
            // A mod item fails if its centre or size is above the limits, or its size is under 40%
            // of the smallest vanilla food. A smallest size of 0.1 rejects anything under 0.04.
            var badGrip = mod.Where(m => m.Centre > maxGrip || m.Size > maxGripSize || m.Size < gripSmallest * 0.4f).ToList();

            WorldTest.Info($"{P}, Essen in der Hand (gerechnet wie das Spiel es anbringt): {vanilla.Count} Vanilla-Speisen – Mitte bis " +
                 $"{refGrip:0.00} m vom Handgelenk ({gripWidest.Name}), Größe {gripSmallest:0.00}–{refGripSize:0.00} m ({gripBulkiest.Name}), {silent} ohne Hand-Modell; " +
                 $"{mod.Count} Mod-Speisen – Mitte bis {mod.Max(m => m.Centre):0.00} m ({mod.OrderByDescending(m => m.Centre).First().Name}), " +
                 $"Größe {mod.Min(m => m.Size):0.00}–{mod.Max(m => m.Size):0.00} m ({mod.OrderByDescending(m => m.Size).First().Name})");

            // die Mod-Speise mit der weitesten Mitte und die größte
            FoodOutliers.Clear();
            // FoodOutliers ends up with one or two names: first the mod food with the farthest
            // centre, then the largest food if it is a different item.
            FoodOutliers.AddRange(mod.OrderByDescending(m => m.Centre).Take(1).Select(m => m.Name));
            FoodOutliers.AddRange(mod.OrderByDescending(m => m.Size).Where(m => !FoodOutliers.Contains(m.Name)).Take(1).Select(m => m.Name));

            // Items without a hand model fail the check too, but they are listed apart from the
            // badGrip count.
            if (badGrip.Count == 0 && missingHand.Count == 0)
                WorldTest.Ok($"{P}, Essen in der Hand: alle {mod.Count} essbaren Mod-Items haben ein Hand-Modell, das beim Essen wie in Vanilla sitzt " +
                   $"(Mitte höchstens {maxGrip:0.00} m vom Gelenk, Größe höchstens {maxGripSize:0.00} m)");
            else Soft($"{P}, Essen in der Hand: {badGrip.Count} sitzen anders als jede Vanilla-Speise – " + string.Join(", ", badGrip.OrderByDescending(o => o.Centre).Take(10).Select(o => $"{o.Name} (Mitte {o.Centre:0.00} m, Größe {o.Size:0.00} m)")) + "; ohne Hand-Modell: " + (missingHand.Count == 0 ? "keins" : string.Join(", ", missingHand.Take(10))));
        }
    }
}
