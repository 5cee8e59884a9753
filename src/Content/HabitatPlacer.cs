/*
 * Picks a spot and orientation for a habitat object near an origin the caller supplies: on the
 * side of a tree trunk, on the ground at a tree's foot, or just outside the overhang of a rock.
 * TryPlace gathers colliders in a sphere and reduces each one to an anchor object. It filters the
 * anchors by the rule, then tries the four nearest with the placer for the rule's kind. Each
 * placer casts rays against the anchor's own colliders and reads the terrain height. Every
 * successful spot goes into a shared list, so later placements stay MinSpacing apart until Reset
 * clears it. The static buffers are reused by every call, so each call assumes no other call is
 * using them at the same time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elvatec.Content
{
    internal static class HabitatPlacer
    {
        /// <summary>
        /// Minimum 3D distance between any two placed spots, compared squared in TooClose (0.45² =
        /// 0.2025).
        /// </summary>
        private const float MinSpacing = 0.45f;

        /// <summary>
        /// Default prefab-name prefixes for rock anchors, used only when a RockSide rule gives no
        /// anchors of its own; the test is a case-insensitive prefix match, so any longer name
        /// starting with one of these also counts.
        /// </summary>
        private static readonly string[] RockNames = new string[]
            { "rock", "cliff", "heathrock", "highstone", "ice_rock", "ashlands_rock",
              "mistlands_rock", "minerock", "bigrock", "hugestone" };

        /// <summary>
        /// Result array for OverlapSphereNonAlloc in both TryPlace and TreeAt; a query sees at most
        /// 512 colliders and drops any beyond that.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[512];
        /// <summary>
        /// Anchors found by the current TryPlace call; cleared at its start and at its end.
        /// </summary>
        private static readonly List<Candidate> Candidates = new List<Candidate>();
        /// <summary>
        /// Colliders of the anchor being tried, filled by OnTrunk or AtFoot and read by RayTo and
        /// Bark.
        /// </summary>
        private static readonly List<Collider> Parts = new List<Collider>();
        /// <summary>
        /// Every spot placed since the last Reset, across all rules and kinds.
        /// </summary>
        private static readonly List<Vector3> Placed = new List<Vector3>();

        /// <summary>
        /// Collider is set only for RockSide candidates and Tree only for the other kinds; Distance
        /// is a squared distance used solely for sorting.
        /// </summary>
        private struct Candidate
        {
            public GameObject Root;
            public Collider Collider;
            public TreeBase Tree;
            public float Distance;
        }

        /// <summary>
        /// Cached layer mask; zero means it has not been looked up yet.
        /// </summary>
        private static int mask;
        /// <summary>
        /// The viewblock layer index is stored plus one, so zero can mean not looked up while layer
        /// 0 stays representable; a missing layer (-1) becomes 0 and is looked up again on the next
        /// call.
        /// </summary>
        private static int viewblock;

        private static int Mask
        {
            get
            {
                if (mask == 0)
                {
                    mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
                }

                return mask;
            }
        }

        /// <summary>
        /// Forgets all placed spots, so the spacing rule starts fresh.
        /// </summary>
        public static void Reset()
        {
            Placed.Clear();
        }

        // Finds a place for one habitat near an origin chosen by the caller.
        // The rule says where it may live; the terrain decides where it is.
        public static bool TryPlace(
            HabitatRule rule,
            Vector3 origin,
            out Vector3 position,
            out Quaternion rotation,
            out TreeBase tree)
        {
            position = origin;
            rotation = Quaternion.identity;
            tree = null;

            // Collects nearby solid colliders on the default, static, small and piece layers;
            // triggers are ignored.
            int count = Physics.OverlapSphereNonAlloc(
                origin, rule.SearchRadius, Buffer, Mask, QueryTriggerInteraction.Ignore);

            Candidates.Clear();
            for (int i = 0; i < count; i++)
            {
                Collider collider = Buffer[i];
                // Several colliders can share one anchor, such as the parts of one tree.
                GameObject root = AnchorRoot(collider, out TreeBase treeAtRoot);
                if (!Matches(rule, root, treeAtRoot))
                {
                    continue;
                }

                // Rock candidates are measured to the collider's bounds, so an origin inside the
                // bounds gives distance 0.
                if (rule.Kind == HabitatKind.RockSide)
                {
                    // Each collider of a rock is a candidate of its own.
                    Candidates.Add(new Candidate
                    {
                        Root = root,
                        Collider = collider,
                        Distance = collider.bounds.SqrDistance(origin)
                    });
                }
                else if (!Known(root))
                {
                    // The other kinds keep one candidate per anchor, where the first collider seen
                    // wins, and they measure distance to the anchor's pivot.
                    Candidates.Add(new Candidate
                    {
                        Root = root,
                        Tree = treeAtRoot,
                        Distance = (root.transform.position - origin).sqrMagnitude
                    });
                }
            }

            // Nearest first, so the loop below tries the closest anchors.
            Candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            bool found = false;
            // Tries at most the four nearest candidates and stops at the first one that yields a
            // spot.
            for (int i = 0; i < Candidates.Count && i < 4 && !found; i++)
            {
                Candidate candidate = Candidates[i];
                switch (rule.Kind)
                {
                    case HabitatKind.TreeTrunk:
                        found = OnTrunk(rule, candidate.Root.transform, out position, out rotation);
                        break;
                    case HabitatKind.TreeFoot:
                        found = AtFoot(candidate.Root.transform, origin, out position, out rotation);
                        break;
                    default:
                        found = AtRock(candidate.Collider, origin, rule.SearchRadius,
                            out position, out rotation);
                        break;
                }

                if (found)
                {
                    // For RockSide this stays null, because Candidate.Tree is never set there.
                    tree = candidate.Tree;
                    // Recorded so later calls keep MinSpacing from this spot.
                    Placed.Add(position);
                }
            }

            // Drops the references to scene objects held by the shared lists.
            Candidates.Clear();
            Parts.Clear();

            // The placers set position to default when they fail, so the outputs are put back to
            // the origin and identity here.
            if (!found)
            {
                position = origin;
                rotation = Quaternion.identity;
            }

            return found;
        }

        /// <summary>
        /// Returns the tree of the first collider within 0.5 m that has a TreeBase among its
        /// parents, in whatever order the overlap query reports them, or null.
        /// </summary>
        public static TreeBase TreeAt(Vector3 point)
        {
            int count = Physics.OverlapSphereNonAlloc(point, 0.5f, Buffer, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                TreeBase tree = Buffer[i].GetComponentInParent<TreeBase>();
                if (tree)
                {
                    return tree;
                }
            }

            return null;
        }

        /// <summary>
        /// Linear scan of the candidates gathered so far; it keeps the non-rock kinds to one
        /// candidate per anchor.
        /// </summary>
        private static bool Known(GameObject root)
        {
            foreach (Candidate candidate in Candidates)
            {
                if (candidate.Root == root)
                {
                    return true;
                }
            }

            return false;
        }

        // A collider belongs to its tree, else to its networked object,
        // else to the topmost transform below the scene root.
        private static GameObject AnchorRoot(Collider collider, out TreeBase tree)
        {
            tree = collider.GetComponentInParent<TreeBase>();
            if (tree)
            {
                return tree.gameObject;
            }

            ZNetView net = collider.GetComponentInParent<ZNetView>();
            if (net)
            {
                return net.gameObject;
            }

            Transform transform = collider.transform;
            // Climbs while the parent has a parent, so for A/B/C/collider it stops at B, the child
            // of the top-level A; a collider without a grandparent is its own anchor.
            while (transform.parent && transform.parent.parent)
            {
                transform = transform.parent;
            }

            return transform.gameObject;
        }

        /// <summary>
        /// TreeTrunk needs a tree, filtered by anchors if any are given. TreeFoot with anchors
        /// accepts any matching name, tree or not, and without anchors accepts any tree. RockSide
        /// refuses trees, pickables and characters, then matches the anchors, or without anchors a
        /// mine rock or a RockNames prefix.
        /// </summary>
        private static bool Matches(HabitatRule rule, GameObject root, TreeBase tree)
        {
            string prefab = Utils.GetPrefabName(root);
            // A null anchor list behaves as an empty one.
            string[] anchors = rule.Anchors ?? System.Array.Empty<string>();

            switch (rule.Kind)
            {
                case HabitatKind.TreeTrunk:
                    return tree && (anchors.Length == 0 || StartsWithAny(prefab, anchors));
                case HabitatKind.TreeFoot:
                    return anchors.Length != 0 ? StartsWithAny(prefab, anchors) : tree;

                default:
                    if (tree || root.GetComponent<Pickable>() || root.GetComponent<Character>())
                    {
                        return false;
                    }

                    return anchors.Length != 0
                        ? StartsWithAny(prefab, anchors)
                        : root.GetComponent<MineRock>() || root.GetComponent<MineRock5>() || StartsWithAny(prefab, RockNames);
            }
        }

        /// <summary>
        /// Case-insensitive ordinal prefix test; it returns false for an empty prefix list.
        /// </summary>
        private static bool StartsWithAny(string name, string[] prefixes)
        {
            foreach (string prefix in prefixes)
            {
                if (name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // The side of a trunk, at bark height, on whatever the raycast
        // actually hit. The trunk may be a stack of parts, so every part
        // is asked.
        private static bool OnTrunk(HabitatRule rule, Transform root, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = Quaternion.identity;

            // Only active children are collected, and RayTo later skips the disabled, trigger and
            // off-mask colliders among them.
            root.GetComponentsInChildren(false, Parts);
            for (int attempt = 0; attempt < 5; attempt++)
            {
                Vector3 side = RandomSide();
                // Max guards against a rule whose MaxHeight is below MinHeight, which collapses
                // the range to MinHeight.
                float height = Random.Range(rule.MinHeight, Mathf.Max(rule.MinHeight, rule.MaxHeight));
                // Starts 5 m out on a random side, so the 6.5 m cast back toward the trunk reaches
                // 1.5 m past its pivot axis.
                Vector3 from = root.position + Vector3.up * height + side * 5f;

                if (RayTo(Parts, new Ray(from, -side), 6.5f, out RaycastHit hit))
                {
                    Bark(Parts, ref hit);

                    Vector3 normal = hit.normal;
                    // Rejects normals more than about 37° above or below horizontal, such as tops
                    // and undersides; what passes has a horizontal part of at least 0.8, so the
                    // projections used for the rotation below are never zero.
                    if (Mathf.Abs(normal.y) > 0.6f)
                    {
                        continue;
                    }

                    // Sinks the point 0.035 m into the surface.
                    Vector3 point = hit.point - normal * 0.035f;

                    // A point this close to the ground is not on the trunk.
                    if (ZoneSystem.instance.GetGroundHeight(point, out float ground) &&
                        point.y < ground + 0.3f)
                    {
                        continue;
                    }

                    if (TooClose(point))
                    {
                        continue;
                    }

                    position = point;
                    // A flat piece lies on the bark, spun at random about its
                    // normal; an upright one stands and faces out of the trunk.
                    rotation = rule.FlatOnBark
                        ? Quaternion.AngleAxis(Random.Range(0f, 360f), normal) *
                          Quaternion.LookRotation(Vector3.ProjectOnPlane(Vector3.up, normal).normalized, normal)
                        : Quaternion.LookRotation(Vector3.ProjectOnPlane(normal, Vector3.up).normalized, Vector3.up);
                    return true;
                }
            }

            return false;
        }

        // Walks inward through the trunk's viewblock mesh colliders from
        // just outside the hit, keeping the last outward-facing surface.
        private static void Bark(List<Collider> parts, ref RaycastHit hit)
        {
            // The walk covers 1.3 m from a start 0.6 m outside the hit, so it reaches at most 0.7
            // m inside the hit.
            const float depth = 1.3f;

            if (viewblock == 0)
            {
                viewblock = LayerMask.NameToLayer("viewblock") + 1;
            }

            Vector3 outward = hit.normal;
            Vector3 from = hit.point + outward * 0.6f;

            foreach (Collider collider in parts)
            {
                // Only enabled mesh colliders on the viewblock layer are walked; all other
                // colliders leave the hit unchanged.
                if (collider is MeshCollider && collider.enabled && collider.gameObject.layer == viewblock - 1)
                {
                    float travelled = 0f;
                    // At most six surfaces per collider, with each cast limited to the depth still
                    // left.
                    for (int step = 0; step < 6 && travelled < depth; step++)
                    {
                        if (!collider.Raycast(new Ray(from - outward * travelled, -outward),
                                out RaycastHit again, depth - travelled))
                        {
                            break;
                        }

                        // The extra 0.01 m moves the next cast past the surface just hit, so that
                        // surface is not found again.
                        travelled += again.distance + 0.01f;
                        // Only surfaces facing outward count.
                        if (Vector3.Dot(again.normal, outward) > 0.3f)
                        {
                            // Deeper outward faces overwrite shallower ones, and a later collider
                            // in the list can overwrite an earlier one's result; the start point
                            // stays tied to the original hit.
                            hit = again;
                        }
                    }
                }
            }
        }

        // On the ground just outside the trunk, on a random side.
        private static bool AtFoot(Transform root, Vector3 origin, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = Quaternion.identity;

            root.GetComponentsInChildren(false, Parts);
            // The anchor's pivot serves as both the base height and the centre of the trunk.
            Vector3 start = root.position;

            for (int attempt = 0; attempt < 5; attempt++)
            {
                Vector3 side = RandomSide();
                float reach = 0.3f;
                // Casts 6 m from a point 6 m out and 0.35 m up, so the cast ends at the pivot axis
                // and the hit gives the trunk's radius on that side.
                if (RayTo(Parts, new Ray(start + Vector3.up * 0.35f + side * 6f, -side), 6f, out RaycastHit hit))
                {
                    // For example, a hit at 5.4 m gives a reach of 0.6 m, so the point lands 0.9
                    // to 1.8 m from the pivot; a miss falls back to 0.3 m.
                    reach = Mathf.Max(0.05f, 6f - hit.distance);
                }

                Vector3 point = start + side * (reach + Random.Range(0.3f, 1.2f));
                // Rejects ground more than 1.5 m above or below the pivot's height.
                if (GroundAt(ref point, origin.y) && Mathf.Abs(point.y - start.y) <= 1.5f && !TooClose(point))
                {
                    position = point;
                    // Upright with a random heading.
                    rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                    return true;
                }
            }

            return false;
        }

        // Walks from the origin toward the rock until the rock is overhead,
        // then places just outside the edge of that overhang.
        private static bool AtRock(Collider rock, Vector3 origin, float reach, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = Quaternion.identity;

            Vector3 toRock = rock.bounds.center - origin;
            toRock.y = 0f;
            float direct = toRock.magnitude;
            // Within 0.5 m horizontally of the bounds centre there is no usable direction, so a
            // random one is used instead.
            Vector3 outward = direct > 0.5f ? toRock / direct : RandomSide();

            // The walk length is the horizontal distance to the centre, capped at reach + 4 and at
            // least 1 m.
            float along = Mathf.Max(1f, Mathf.Min(direct, reach + 4f));
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // Integer division gives turns of 0, +25, -25, +50 and -50 degrees for attempts 0
                // to 4.
                float turn = ((attempt + 1) / 2) * 25f * (attempt % 2 == 0 ? -1f : 1f);
                Vector3 direction = Quaternion.Euler(0f, turn, 0f) * outward;

                float outside = 0f;
                float gap = -1f;
                // Steps out in 0.5 m increments; gap is the first covered distance and outside the
                // last uncovered one, which stays 0 when the first step is already covered.
                for (float distance = 0.5f; distance <= along; distance += 0.5f)
                {
                    if (UnderRock(rock, origin + direction * distance))
                    {
                        gap = distance;
                        break;
                    }

                    outside = distance;
                }

                // There is no cover along this direction, so the next turn is tried.
                if (gap < 0f)
                {
                    continue;
                }

                // Narrows down where the overhang begins.
                for (int step = 0; step < 3; step++)
                {
                    // Three halvings shrink the 0.5 m bracket to 0.0625 m.
                    float middle = (outside + gap) * 0.5f;
                    if (UnderRock(rock, origin + direction * middle))
                    {
                        gap = middle;
                    }
                    else
                    {
                        outside = middle;
                    }
                }

                // Backs off 0.15 m toward the origin from the last uncovered point, and never goes
                // behind the origin.
                Vector3 point = origin + direction * Mathf.Max(0f, outside - 0.15f);
                if (GroundAt(ref point, origin.y) && !TooClose(point))
                {
                    position = point;
                    rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                    return true;
                }
            }

            return false;
        }

        private static bool UnderRock(Collider rock, Vector3 point)
        {
            // Without a known ground height the point counts as uncovered.
            if (!ZoneSystem.instance.GetGroundHeight(point, out float ground))
            {
                return false;
            }

            // Casts down from above the rock to see whether it covers the point.
            float top = Mathf.Max(ground + 2f, rock.bounds.max.y + 1f);
            // For example, ground at 10 and a rock top at 15 give a cast from 16 that ends at
            // 10.2, so the rock must cover the point at least 0.2 m above the ground.
            return rock.Raycast(new Ray(new Vector3(point.x, top, point.z), Vector3.down), out _, top - ground - 0.2f);
        }

        private static Vector3 RandomSide()
        {
            // Unit horizontal vector at a uniformly random heading.
            float angle = Random.value * Mathf.PI * 2f;
            return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }

        /// <summary>
        /// Finds the nearest hit over the given colliders only, not the whole scene, and skips
        /// destroyed, disabled, trigger and off-mask colliders.
        /// </summary>
        private static bool RayTo(List<Collider> parts, Ray ray, float length, out RaycastHit nearest)
        {
            nearest = default;
            bool any = false;
            int mask = Mask;

            foreach (Collider collider in parts)
            {
                if (!collider || !collider.enabled || collider.isTrigger ||
                    (mask & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }

                if (collider.Raycast(ray, out RaycastHit hit, length) && (!any || hit.distance < nearest.distance))
                {
                    nearest = hit;
                    any = true;
                }
            }

            return any;
        }

        // The ground at a candidate point, refusing ground under water
        // unless the origin itself is below the water line.
        private static bool GroundAt(ref Vector3 point, float originHeight)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (!zones.GetGroundHeight(point, out float ground))
            {
                return false;
            }

            // The 0.2 m margin counts ground just above the water line as under water.
            float water = zones.m_waterLevel + 0.2f;
            if (ground < water && originHeight >= water)
            {
                return false;
            }

            // The height is snapped to the ground only on success; a failure leaves the point
            // untouched.
            point.y = ground;
            return true;
        }

        /// <summary>
        /// Checks against every spot placed since the last Reset, whatever rule placed it.
        /// </summary>
        private static bool TooClose(Vector3 point)
        {
            foreach (Vector3 other in Placed)
            {
                if ((other - point).sqrMagnitude < MinSpacing * MinSpacing)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
