/*
 * Builds a wooden deck beside the stage, places the vanilla stair, one stair for each stair-kind
 * way with woods taken in turn, and one ladder on it, then drives the real player up each stair
 * and up and down the ladder. Each stair run records height gained, share of samples on the
 * ground, top forward speed, bone motion, footsteps and pictures in a Climb; the vanilla stair is
 * the first entry and serves as the baseline for judging the others. Every placed object goes into
 * one list so the deck can be removed at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;

namespace Elvatec.Dev;

// <summary>Echter Animations-Test in der Spielwelt: der Spieler läuft die Vanilla-Holztreppe und die Treppen aus Obstholz selbst hinauf und klettert eine Leiter aus Obstholz hinauf und wieder hinab. Mitgeschnitten werden Höhe, Bodenkontakt, Tempo, Knochenbewegung und Schritte. Bilder anim_treppe_*.png.</summary>
internal static partial class WorldTestAnim
{
    // <summary>Baut neben der Bühne ein Deck mit allen Treppen und der Leiter, lässt den Spieler jede Treppe hinauflaufen und die Leiter benutzen und wertet die Bewegung aus.</summary>
    public static IEnumerator Stairs(Player player)
    {
        OrchardWood[] woods = Orchard.Woods;
        Vector3 deck = stage + right * 20f;
        float ground = float.MinValue;
        // Samples terrain height on a 5 × 4 grid (x −8…8, z −6…6, step 4) and keeps the maximum,
        // so the deck sits above the highest point and no terrain pokes through it.
        for (float x = -8f; x <= 8f; x += 4f)
        {
            for (float z = -6f; z <= 6f; z += 4f)
            {
                ground = Mathf.Max(ground, ZoneSystem.instance.GetGroundHeight(deck + new Vector3(x, 0f, z)));
            }
        }

        // Rounds x and z to whole metres and lifts the deck 0.4 m above that highest ground.
        deck = new Vector3(Mathf.Round(deck.x), ground + 0.4f, Mathf.Round(deck.z));
        WorldTest.Clear(deck, 14f);
        List<GameObject> built = new();

        // Places a prefab relative to the deck and records it in built; a failed placement returns
        // null and is not recorded.
        GameObject Build(string prefab, Vector3 offset)
        {
            GameObject go = WorldTest.Place(prefab, deck + offset, Quaternion.identity);
            if (go) built.Add(go);
            return go;
        }

        // Lays an 11 × 6 grid of floor pieces at 2 m spacing (x −9…11, z −5…5).
        for (float x = -9f; x <= 11f; x += 2f)
        {
            for (float z = -5f; z <= 5f; z += 2f)
            {
                Build("wood_floor", new Vector3(x, 0f, z));
            }
        }

        // The vanilla stair comes first because climbs[0] is the reference the other stairs are
        // compared against.
        List<(string Label, string Prefab, float Run, float Rise, float X, string File)> ways = new()
        {
            ("Vanilla-Treppe", "wood_stair", 2f, 1f, -7f, "vorlage_wood_stair"),
        };
        float next = -4.5f;
        int index = 0;
        // Lines stairs up along x: each is centred at next + Width/2, then next moves on by Width
        // plus a 2 m gap. With next = −4.5 and Width 2, the stair sits at x = −3.5 and next
        // becomes −0.5.
        foreach (OrchardBuild.WayDef way in OrchardBuild.Ways.Where(w => w.Kind == OrchardBuild.WayKind.Stair))
        {
            OrchardWood wood = woods[index++ % woods.Length];
            ways.Add((wood.Adjective + " " + way.Label, OrchardBuild.Id(wood, way.Key), way.Run, way.Rise, next + way.Width / 2f, "treppe_" + way.Key.ToLowerInvariant()));
            next += way.Width + 2f;
        }

        foreach (var way in ways)
        {
            Build(way.Prefab, new Vector3(way.X, 0f, 0f));
            // A landing at the stair's top height behind its far end, where the walk's goal lies.
            Build("wood_floor", new Vector3(way.X, way.Rise, -way.Run / 2f - 1f));
        }

        // First throws if no ladder way is defined; the ladder takes the wood that follows the
        // last stair's.
        OrchardBuild.WayDef ladderWay = OrchardBuild.Ways.First(w => w.Kind == OrchardBuild.WayKind.Ladder);
        OrchardWood ladderWood = woods[index % woods.Length];
        float ladderX = next + 1f;
        GameObject ladder = Build(OrchardBuild.Id(ladderWood, ladderWay.Key), new Vector3(ladderX, 0f, 0f));
        // Landing 2 m up, matching the 2 m rise the ladder check expects.
        Build("wood_floor", new Vector3(ladderX, 2f, -1f));
        Move(player, deck + new Vector3(0f, 0.397f, 4f));
        yield return new WaitForSeconds(1.5f);

        List<Climb> climbs = new();
        foreach (var way in ways)
        {
            Climb climb = new Climb { Label = way.Label, Rise = way.Rise };
            climbs.Add(climb);
            // The walk goes toward −z from Run/2 + 1.2 to −Run/2 − 1, a horizontal path of Run +
            // 2.2 m.
            Vector3 start = deck + new Vector3(way.X, 0.197f, way.Run / 2f + 1.2f);
            Vector3 goal = deck + new Vector3(way.X, 0f, -way.Run / 2f - 1f);
            Calm(player);
            Move(player, start);
            Vector3 direction = Vector3.back;
            Look(player, direction, 0f);
            yield return new WaitForSeconds(0.5f);

            Shots shots = new Shots(way.File);
            Trace trace = new Trace(player.m_animator);
            float began = Time.time;
            int samples = 0;
            int grounded = 0;
            float speed = 0f;
            int taken = 0;
            Vector3 camera = deck + new Vector3(way.X + 1.7f, way.Rise * 0.5f + 1.5f, way.Run / 2f + 3.4f);
            Vector3 target = deck + new Vector3(way.X, way.Rise * 0.5f + 0.9f, 0f);
            float lastZ = player.transform.position.z;
            // Each physics step re-applies walk direction and facing, samples the animator, and
            // counts grounded frames and top forward speed; after 8 s the loop gives up and
            // Arrived stays false.
            while (Time.time - began < 8f)
            {
                player.m_moveDir = direction;
                player.m_run = false;
                Look(player, direction, 0f);
                trace.Sample();
                samples++;
                if (player.m_animator.GetBool("onGround")) grounded++;
                speed = Mathf.Max(speed, player.m_animator.GetFloat("forward_speed"));
                Vector3 left = goal - player.transform.position;
                left.y = 0f;
                // Progress is 0 at the start and 1 at the goal. For Run 2 the path is 4.2 m, so 35
                // % is passed once less than 2.73 m remain.
                float progress = 1f - Mathf.Clamp01(left.magnitude / (way.Run + 2.2f));
                // The taken counter makes each of the three pictures, at 35 %, 55 % and 75 %, fire
                // only once.
                if (taken == 0 && progress > 0.35f || taken == 1 && progress > 0.55f || taken == 2 && progress > 0.75f)
                {
                    taken++;
                    shots.Add(camera, target, 50f);
                }

                // Arrival is within 0.45 m of the goal, or a negative dot product, meaning the
                // player has already passed the goal.
                if (left.magnitude < 0.45f || Vector3.Dot(left, direction) < 0f)
                {
                    climb.Arrived = true;
                    break;
                }

                // Updated only after the arrival check, so on a timeout it holds the last z
                // reached, reported as StuckAtZ.
                lastZ = player.transform.position.z;
                yield return new WaitForFixedUpdate();
            }

            Calm(player);
            climb.Seconds = Time.time - began;
            yield return new WaitForSeconds(0.5f);
            // Makes sure every run leaves at least one picture.
            if (shots.Count == 0) shots.Add(camera, target, 50f);
            climb.Gained = player.transform.position.y - (deck.y + 0.097f);
            // Guards against division by zero when no sample was taken.
            climb.Ground = samples > 0 ? (float)grounded / samples : 0f;
            climb.Speed = speed;
            climb.Bones = trace.BoneRate;
            climb.Steps = EventCount(player, began, "FootStep");
            climb.TPose = trace.TPose;
            climb.StuckAtZ = lastZ - deck.z;
            climb.File = shots.Save();
        }

        string ladderText = "Leiter ließ sich nicht aufstellen";
        bool ladderOk = false;
        if (ladder)
        {
            Ladder[] parts = ladder.GetComponentsInChildren<Ladder>();
            // The up and down parts are found by their m_name; a missing part leaves its Interact
            // skipped and fails ladderOk.
            Ladder up = parts.FirstOrDefault(g => g.m_name == "$km_ladder_up");
            Ladder down = parts.FirstOrDefault(g => g.m_name == "$km_ladder_down");
            Calm(player);
            Move(player, deck + new Vector3(ladderX, 0.147f, 0.9f));
            Look(player, Vector3.back, 0f);
            yield return new WaitForSeconds(0.6f);

            Shots shots = new Shots("leiter");
            Vector3 camera = deck + new Vector3(ladderX + 2.6f, 2.4f, 3.4f);
            Vector3 target = deck + new Vector3(ladderX, 1.6f, -0.2f);
            shots.Add(camera, target, 50f);
            float startY = player.transform.position.y;
            Trace trace = new Trace(player.m_animator);
            float began = Time.time;
            if (up) player.Interact(up.gameObject, false, false);
            yield return Sample(trace, 0.9f, null);

            shots.Add(camera, target, 50f);
            float rise = player.transform.position.y - startY;
            // Going up counts only if the player rose 2 m ± 0.2 m and stands on ground; going down
            // must bring them back within 0.2 m of the start height.
            bool upOk = Mathf.Abs(rise - 2f) < 0.2f && player.IsOnGround();
            if (down) player.Interact(down.gameObject, false, false);
            yield return Sample(trace, 0.9f, null);

            shots.Add(camera, target, 50f);
            bool downOk = Mathf.Abs(player.transform.position.y - startY) < 0.2f && player.IsOnGround();
            List<string> triggers = Triggers(player, began);
            string file = shots.Save();
            ladderOk = up && down && upOk && downOk && trace.TPose < 0.05f && trace.Stuck().Length == 0;
            ladderText = $"{ladderWood.Adjective} {ladderWay.Label}: hinauf +{rise:0.00} m (steht oben {upOk}), hinab wieder unten {downOk}, "
                + "dabei Auslöser '" + string.Join("+", triggers) + "' – wie die Leitern der Vanilla-Schiffe ein Versetzen ohne Kletter-Bewegung – " + file;
        }

        Climb first = climbs[0];
        List<string> problems = new();
        foreach (Climb climb in climbs)
        {
            // A stair fails unless it arrived, gained its Rise within 0.12 m, was grounded at
            // least min(0.9, baseline − 0.08) of the time, moved bones at least 60 % as fast as
            // the baseline and showed a T-pose under 5 % of the time. With a baseline ground share
            // of 0.95 the bar is 0.87.
            if (!(climb.Arrived && Mathf.Abs(climb.Gained - climb.Rise) < 0.12f && climb.Ground >= Mathf.Min(0.9f, first.Ground - 0.08f)
                && climb.Bones >= first.Bones * 0.6f && climb.TPose < 0.05f))
            {
                problems.Add($"{climb.Label}: angekommen {climb.Arrived} (+{climb.Gained:0.00} m statt {climb.Rise:0.##} m, zuletzt bei z = {climb.StuckAtZ:0.00}), "
                    + $"am Boden {climb.Ground:P0}, Knochen {climb.Bones:0}°/s, {climb.Seconds:0.0} s – {climb.File}");
            }
        }

        if (!ladderOk) problems.Add(ladderText);
        string all = string.Join("; ", climbs.Select(c => $"{c.Label} +{c.Gained:0.00} m in {c.Seconds:0.0} s, {c.Ground:P0} am Boden, Tempo {c.Speed:0.0}, "
            + $"Knochen {c.Bones:0}°/s, {c.Steps} Schritte"));
        if (problems.Count == 0)
        {
            WorldTest.Ok("Bewegung, Treppen aus Obstholz, mit dem echten Spieler hinaufgelaufen: " + all
                + " – Laufbewegung wie auf der Vanilla-Treppe, kein Fallen oder Rutschen; " + ladderText + "; Bilder anim_treppe_*.png");
        }
        else
        {
            // Failures are reported through Soft; ladderText is appended only when the ladder
            // passed, since a failing ladder is already among the problems.
            Soft("Bewegung, Treppen aus Obstholz: " + string.Join(" | ", problems) + " – alle: " + all + "; " + (ladderOk ? ladderText : string.Empty));
        }

        // Removes everything built and calms the player so later tests start clean.
        foreach (GameObject go in built) Remove(go);
        Calm(player);
        yield return new WaitForSeconds(0.3f);
    }

    // <summary>Ein aufgezeichnetes Animationsereignis: Zeitpunkt, Figur und Name des Ereignisses.</summary>
    private struct AnimEvent
    {
        public float Time;
        public Character Who;
        public string What;
    }
}
