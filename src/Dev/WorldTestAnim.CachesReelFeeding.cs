/*
 * Runs three in-world checks as coroutines: cache chests opened and closed against their template
 * chests, a fishing cast reeled back in, and two animals fed through their own AI. Each check
 * spawns objects near the player or the stage, samples an animator with a Trace over time, takes
 * camera pictures through Shots, and reports through WorldTest.Ok, Soft or Info. Reel and
 * RunFeeding hand small scope objects to Until and Sample, whose methods read and write the shared
 * state that the coroutine inspects afterwards. Spawned objects and drops are removed before the
 * next case, and the player is reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev;

internal static partial class WorldTestAnim
{
  /// <summary>
  /// Opens and closes every cache chest in front of the player and compares
  /// lid parts, effects and in-use state with its template chest.
  /// </summary>
  static IEnumerator RunCaches(Player player)
  {
    // A run passes only if bad stays empty and good has at least one entry, so an empty cache list
    // also ends in Soft.
    var bad = new List<string>();
    var good = new List<string>();
    var shots = new Shots("versteck");
    foreach (var cache in LootTables.Caches)
    {
      Reset(player);
      var at = player.transform.position;
      // The chest is placed 1.5 m ahead of the player and turned to face it, so Interact can reach
      // it.
      var go = Spawn(cache.Id, at + fwd * 1.5f, Quaternion.LookRotation(-fwd), true);
      var box = go ? go.GetComponent<Container>() : null;
      var template = ZNetScene.instance.GetPrefab(cache.Template)?.GetComponent<Container>();
      // A missing chest or template is recorded, and the loop goes on without waiting or removing
      // anything.
      if (!box || !template)
      {
        bad.Add(cache.Id + ": Truhe oder Vorlage " + cache.Template + " fehlt");
        continue;
      }
      yield return new WaitForSeconds(0.5f);
      var eye = at + fwd * 3.6f + right * 1.6f + Vector3.up * 1.5f;
      var look = at + fwd * 1.2f + Vector3.up * 0.5f;
      // Both chests must have or lack the same lid objects, each lid must sit inside the spawned
      // chest, and Filled must agree for the open and close effects.
      var same = (bool)box.m_open == (bool)template.m_open && (bool)box.m_closed == (bool)template.m_closed
        && (!box.m_open || box.m_open.transform.IsChildOf(go.transform))
        && (!box.m_closed || box.m_closed.transform.IsChildOf(go.transform))
        && Filled(box.m_openEffects) == Filled(template.m_openEffects)
        && Filled(box.m_closeEffects) == Filled(template.m_closeEffects);
      // A chest with neither lid object counts as shut, and one with only a closed lid is shut
      // while that lid is active.
      var shut = (!box.m_open || !box.m_open.activeSelf) && (!box.m_closed || box.m_closed.activeSelf);
      // Only the first cache is photographed: before opening, while open and after closing.
      var first = ReferenceEquals(cache, LootTables.Caches[0]);
      if (first) shots.Add(eye, look, 45f);
      var trace = new Trace(player.m_animator);
      var t0 = Time.time;
      player.Interact(go, false, false);
      yield return Sample(trace, 0.7f, null);
      // Used requires both that the chest reports being in use and that the inventory GUI shows
      // this very container.
      var used = box.IsInUse() && InventoryGui.instance && InventoryGui.instance.m_currentContainer == box;
      var open = (!box.m_open || box.m_open.activeSelf) && (!box.m_closed || !box.m_closed.activeSelf);
      // A cache with no item stacks fails even if its lids and effects match.
      var stacks = box.GetInventory().NrOfItems();
      if (first) shots.Add(eye, look, 45f);
      // Hiding the inventory GUI is the closing step, and the closed state is read 0.6 s later.
      if (InventoryGui.instance) InventoryGui.instance.Hide();
      yield return Sample(trace, 0.6f, null);
      var closed = !box.IsInUse() && (!box.m_open || !box.m_open.activeSelf) && (!box.m_closed || box.m_closed.activeSelf);
      if (first) shots.Add(eye, look, 45f);
      // Triggers since t0 are deduplicated and joined with '+' only for the report text.
      var triggers = string.Join("+", Triggers(player, t0).Distinct());
      // Any failed check, an empty inventory or a non-empty Stuck result puts the cache on the bad
      // list with every value shown.
      if (!same || !shut || !used || !open || !closed || stacks == 0 || trace.Stuck().Length > 0)
        bad.Add(string.Format("{0}: Deckel-Teile und Effekte wie {1} {2}, anfangs zu {3}, beim Öffnen benutzt {4} und offen {5}, ", cache.Id, cache.Template, same, shut, used, open)
          + string.Format("danach zu {0}, {1} Stapel, Auslöser '{2}', hängt '{3}'", closed, stacks, triggers, trace.Stuck()));
      else
        good.Add(string.Format("{0} ({1}, {2} Stapel)", cache.Id, box.m_open ? "mit Deckel-Wechsel" : "ohne eigenen Deckel, wie " + cache.Template, stacks));
      Remove(go);
    }
    // All pictures are saved once after the loop, and the file name is appended to the report.
    var file = shots.Save();
    RemoveDrops(stage, 70f);
    if (bad.Count == 0 && good.Count > 0)
      WorldTest.Ok(string.Format("{0}, Verstecke: {1} öffnen und schließen wie ihre Vorlagen-Truhen (benutzt-Zustand, Deckel, Effekte), nichts hängt – ", P, good.Count) + string.Join(", ", good) + " – " + file);
    else
      Soft("Bewegung, Verstecke: " + string.Join(" | ", bad) + (good.Count > 0 ? " – in Ordnung: " + string.Join(", ", good) : string.Empty) + " – " + file);
    // The player is left in a neutral state, with a short wait, before the next check starts.
    Reset(player);
    yield return new WaitForSeconds(0.2f);
  }

  /// <summary>
  /// Casts the rod, follows the float and reels it in again, writing what it
  /// saw (float, line gaps, reel rate, clips, returned bait) into the cast.
  /// </summary>
  static IEnumerator Reel(Player player, Cast c, string photo, string rodId)
  {
    // ReelScope carries the player, the cast and the found float, so the predicates passed to
    // Until and Sample can share them with this coroutine.
    var reel = new ReelScope();
    reel.player = player;
    reel.c = c;
    var shots = new Shots(photo);
    yield return DoDraw(reel.player, rodId, "FishingBait", reel.c.Draw, shots, 4f, true);
    // If drawing the rod fails, the coroutine ends here, and the cast keeps only what DoDraw
    // wrote.
    if (!reel.c.Draw.Got) yield break;
    // Counted before the cast, so Returned can later demand exactly one more bait.
    var bait = WorldTest.Count(reel.player, "FishingBait");
    reel.bobber = null;
    // Until polls FloatOut for up to 5 s, and FloatOut stores any float it finds in reel.bobber.
    yield return Until(reel.FloatOut, 5f);
    // The float is given 1.2 s to settle, and it is checked again because it may have vanished
    // meanwhile.
    if (reel.bobber) yield return new WaitForSeconds(1.2f);
    if (reel.bobber)
    {
      reel.c.Float = true;
      reel.c.FloatName = Utils.GetPrefabName(reel.bobber.gameObject);
      reel.c.Distance = Vector3.Distance(reel.bobber.transform.position, reel.player.transform.position);
      var tip = Utils.FindChild(reel.player.transform, "_RodTop", Utils.IterativeSearchType.DepthFirst);
      var line = reel.bobber.m_rodLine ? reel.bobber.m_rodLine.GetComponent<LineRenderer>() : null;
      if (line && tip && line.positionCount >= 2)
      {
        reel.c.Line = line.enabled && line.gameObject.activeInHierarchy;
        // Line points are turned into world space when the renderer works in local space.
        var start = line.useWorldSpace ? line.GetPosition(0) : line.transform.TransformPoint(line.GetPosition(0));
        var end = line.useWorldSpace ? line.GetPosition(line.positionCount - 1) : line.transform.TransformPoint(line.GetPosition(line.positionCount - 1));
        // The nearer end counts, so it does not matter which end lies at the rod; for example,
        // ends 0.1 m and 12 m from the tip give 0.1.
        reel.c.LineRodGap = Mathf.Min(Vector3.Distance(start, tip.position), Vector3.Distance(end, tip.position));
        reel.c.LineFloatGap = Mathf.Min(Vector3.Distance(start, reel.bobber.transform.position), Vector3.Distance(end, reel.bobber.transform.position));
      }
      var at = reel.player.transform.position;
      var mid = (reel.bobber.transform.position + at) * 0.5f;
      shots.Add(at - fwd * 2.2f + right * 1.6f + Vector3.up * 2f, mid + Vector3.up * 0.8f, 55f);
      var trace = new Trace(reel.player.m_animator);
      var length = reel.bobber.m_lineLength;
      var t0 = Time.time;
      // Blocking stays set for the 2 s of sampling, during which Reeling records whether the
      // animator's 'blocking' flag appeared.
      reel.player.m_blocking = true;
      yield return Sample(trace, 2f, reel.Reeling);
      if (reel.bobber)
      {
        // For example, a line shortened from 10 m to 6 m over 2 s gives 2 m/s; the elapsed time is
        // floored at 0.1 s.
        reel.c.ReelRate = (length - reel.bobber.m_lineLength) / Mathf.Max(0.1f, Time.time - t0);
        shots.Add(at + fwd * 2.6f + right * 1.7f + Vector3.up * 1.5f, at + Vector3.up * 1.25f, 45f);
        // Shortening the line to 0.45 m pulls the float in, and LineIn then waits up to 4 s for it
        // to disappear.
        reel.bobber.m_lineLength = 0.45f;
      }
      yield return Until(reel.LineIn, 4f);
      reel.player.m_blocking = false;
      yield return Sample(trace, 0.6f, null);
      reel.c.ReelClips = trace.NewClips;
      reel.c.Stuck = trace.Stuck();
      // Gone needs both the followed float to be destroyed and FloatOf to find no other float.
      reel.c.Gone = !reel.bobber && FloatOf(reel.player) == null;
      reel.c.Returned = WorldTest.Count(reel.player, "FishingBait") == bait + 1;
    }
    // Pictures are saved and the gear is removed even when no float appeared.
    reel.c.File = shots.Save();
    Calm(reel.player);
    EmptyHands(reel.player);
    WorldTest.RemoveAll(reel.player, rodId);
    WorldTest.RemoveAll(reel.player, "FishingBait");
    RemoveDrops(stage, 70f);
    yield return new WaitForSeconds(0.3f);
  }

  /// <summary>
  /// Lets the new animals find their food with the real AI, walk to it and
  /// eat it, then lists which animals and templates can sleep.
  /// </summary>
  static IEnumerator RunFeeding()
  {
    // Each entry holds the animal prefab, the food prefab name and the picture name.
    var pairs = new (string, string, string)[]
    {
      ("KM_TruffleHog", "KM_Hazelnuts", "tryffelsvin_frisst"),
      ("KM_Capercaillie", "Blueberries", "tjaeder_frisst"),
    };
    var good = new List<string>();
    var bad = new List<string>();
    foreach (var (animal, food, photo) in pairs)
    {
      var feed = new FeedScope();
      Banish(stage, 80f);
      // The animal stands 2 m ahead and 2 m left of the stage, facing right, and the food lies 3.6
      // m to its right, so it has to walk.
      var at = stage + fwd * 2f - right * 2f;
      feed.go = Spawn(animal, at, Quaternion.LookRotation(right), true);
      var ai = feed.go ? feed.go.GetComponent<MonsterAI>() : null;
      var prefab = ZNetScene.instance.GetPrefab(food);
      if (!ai || !prefab)
      {
        bad.Add(animal + ": Tier oder Futter " + food + " fehlt");
        Remove(feed.go);
        continue;
      }
      // The food must appear by name in the animal's consume list, otherwise the pair is skipped.
      if (!ai.m_consumeItems.Any(i => i && i.name == food))
      {
        bad.Add(animal + ": " + food + " steht nicht auf dem Speiseplan");
        Remove(feed.go);
        continue;
      }
      var anim = feed.go.GetComponentInChildren<Animator>();
      // AlwaysAnimate keeps the animator updating when it is off camera, so the Trace still sees
      // clips.
      anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
      var spot = at + right * 3.6f;
      spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.3f;
      var drop = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity).GetComponent<ItemDrop>();
      Spawned.Add(drop.gameObject);
      yield return new WaitForSeconds(0.5f);
      var trace = new Trace(anim);
      feed.shots = new Shots(photo);
      var t0 = Time.time;
      var start = feed.go.transform.position;
      var ate = -1f;
      var shot = false;
      // Each frame for up to 12 s, the loop ends early once the drop is gone, which is taken as
      // eaten and recorded as ate.
      while (Time.time - t0 < 12f && feed.go)
      {
        trace.Sample();
        var t = Time.time - t0;
        // While the AI has no target and the food still exists, its search timer is set beyond the
        // search interval.
        if (!ai.m_consumeTarget && drop) ai.m_consumeSearchTimer = ai.m_consumeSearchInterval + 1f;
        if (!shot && t > 0.9f)
        {
          shot = true;
          var p = feed.go.transform.position;
          feed.shots.Add(p - fwd * 3.4f + right * 1.6f + Vector3.up * 1.3f, p + right * 0.8f + Vector3.up * 0.3f, 40f);
        }
        if (!drop)
        {
          ate = t;
          break;
        }
        yield return null;
      }
      // This is a straight-line distance from the start, and 0 if the animal is gone.
      var walked = feed.go ? Vector3.Distance(feed.go.transform.position, start) : 0f;
      feed.shotEat = false;
      // Sampling continues for 2.2 s after eating, and Eating takes one more picture.
      if (feed.go) yield return Sample(trace, 2.2f, feed.Eating);
      var file = feed.shots.Save();
      var clips = trace.AllClips;
      var stuck = trace.Stuck();
      var tame = feed.go ? feed.go.GetComponent<Tameable>() : null;
      // An animal without a Tameable can never count as full, so it fails.
      var full = tame && !tame.IsHungry();
      // A pass needs eating within the 12 s, no stuck state, being full and more than 0.5 m
      // walked.
      if (ate >= 0f && stuck.Length == 0 && full && walked > 0.5f)
        good.Add(string.Format("{0} geht {1:0.0} m zum Futter und frisst nach {2:0.0} s (Klips {3}), danach satt – {4}", animal, walked, ate, string.Join("/", clips), file));
      else
        bad.Add(string.Format("{0}: gefressen {1} nach {2}, gegangen {3:0.0} m, satt {4}, hängt '{5}', ", animal, ate >= 0f, Sec(ate), walked, full, stuck)
          + "Klips " + string.Join("/", clips) + " – " + file);
      Remove(feed.go);
      if (drop) Remove(drop.gameObject);
      yield return new WaitForSeconds(0.2f);
    }
    if (bad.Count == 0 && good.Count > 0)
      WorldTest.Ok("Bewegung, Füttern (echte KI): " + string.Join("; ", good));
    else
      Soft("Bewegung, Füttern: " + string.Join("; ", bad) + (good.Count > 0 ? " – in Ordnung: " + string.Join("; ", good) : string.Empty));
    var sleepers = new List<string>();
    // Both names of each Creatures entry are checked, and a name is listed if its AI starts asleep
    // or has a positive fall-asleep distance; this is only reported as information.
    foreach (var creature in Creatures)
    {
      foreach (var name in new[] { creature.Item1, creature.Item2 })
      {
        var prefab = ZNetScene.instance.GetPrefab(name);
        var ai = prefab ? prefab.GetComponent<MonsterAI>() : null;
        if (ai && (ai.m_sleeping || ai.m_fallAsleepDistance > 0f)) sleepers.Add(name);
      }
    }
    WorldTest.Info("Bewegung, Schlafen: " + (sleepers.Count == 0
      ? "weder die neuen Tiere noch ihre Vorlagen schlafen (kein Schlaf-Zustand in der KI) – nichts zu prüfen"
      : "schlafen können " + string.Join(", ", sleepers)));
    RemoveDrops(stage, 70f);
  }

  /// <summary>What the steps of Reel share: the float it follows and the cast it fills.</summary>
  sealed class ReelScope
  {
    public Player player;
    public Cast c;
    public FishingFloat bobber;

    public bool FloatOut()
    {
      bobber = FloatOf(player);
      // Returns true once a float exists, which ends the wait in Until.
      return bobber;
    }

    // While reeling, the animator's 'blocking' parameter must be seen at least once.
    public bool Reeling(float t)
    {
      // The OR keeps the flag true once it has been seen, even if later frames clear it.
      c.ReelParam = c.ReelParam || player.m_animator.GetBool("blocking");
      return false;
    }

    public bool LineIn()
    {
      // Becomes true when the float object has been destroyed.
      return !bobber;
    }
  }

  /// <summary>What RunFeeding's eating watch shares: the animal and its pictures.</summary>
  sealed class FeedScope
  {
    public GameObject go;
    public Shots shots;
    /// <summary>
    /// Reset before each eating watch, so each animal gets at most one eating picture.
    /// </summary>
    public bool shotEat;

    // One picture of the animal while it eats, framed like the one on its way to the food.
    public bool Eating(float t)
    {
      // The 0.5 s delay and the go check skip the picture if the animal has been removed.
      if (!shotEat && t > 0.5f && go)
      {
        shotEat = true;
        var p = go.transform.position;
        shots.Add(p - fwd * 3.4f + right * 1.6f + Vector3.up * 1.3f, p + right * 0.8f + Vector3.up * 0.3f, 40f);
      }
      return false;
    }
  }
}
