/*
 * Adds extra resource drops when rocks and trees are hit with forged tools, and spreads pickaxe
 * and axe hits to nearby rock pieces and trees. A caller brackets each hit with Enter and Exit.
 * Enter makes the static current scope active only for a matching forged tool on the view's owner,
 * and returns the scope it replaced so Exit can restore it. While the scope is active, Apply rolls
 * bonus copies of the relevant drops. It spawns them at the scope position, or only counts them
 * when Simulate has set a Tally. Shatter forwards a hit to the nearest other pieces of the same
 * rock, and holds back the rock's support check through AllowSupportCheck until every piece is
 * hit. FellNearbyTrees damages the nearest neighbouring trees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Elvatec.Content
{
    internal static class ForgeYield
    {
        /// <summary>
        /// Fits uses this to decide whether the tool kind suits the object being hit.
        /// </summary>
        internal enum Target { Rock, Tree, Destructible }

        /// <summary>
        /// The hit being processed: whether the bonus applies, which drop set counts, the yield
        /// factor, and where bonus items spawn. The default value is inactive.
        /// </summary>
        internal struct Scope
        {
            public bool Active;
            public ForgeKind Kind;
            public float Factor;
            public Vector3 Position;
        }

        /// <summary>
        /// Names of drop prefabs that Apply multiplies in a pickaxe scope. Any other drop is left
        /// alone.
        /// </summary>
        public static readonly HashSet<string> Mined = new HashSet<string>
        {
            "Stone", "Flint", "CopperOre", "TinOre", "IronOre", "IronScrap", "CopperScrap",
            "BronzeScrap", "SilverOre", "Obsidian", "BlackMarble", "Grausten", "FlametalOreNew",
            "GoldOre", "Chitin", "Ice",
        };

        /// <summary>
        /// Names of drop prefabs that Apply multiplies in an axe scope.
        /// </summary>
        public static readonly HashSet<string> Felled = new HashSet<string>
        {
            "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Frostwood",
        };

        /// <summary>
        /// Enter, Exit, Simulate and Shatter save and restore this field, so a nested hit never
        /// leaves its scope behind.
        /// </summary>
        private static Scope current;
        /// <summary>
        /// Set only while Simulate runs. It makes Apply record bonuses instead of spawning them.
        /// </summary>
        private static Tally tally;

        /// <summary>
        /// Rocks need a pickaxe and trees an axe. For a Destructible, an axe fits only tree-type
        /// objects and a pickaxe fits what RockLike accepts. A null destructible never fits.
        /// </summary>
        private static bool Fits(ForgeKind kind, Target target, Destructible destructible)
        {
            switch (target)
            {
            case Target.Rock:
                return kind == ForgeKind.Pickaxe;
            case Target.Tree:
                return kind == ForgeKind.Axe;
            }
            if (destructible == null) return false;
            if (kind != ForgeKind.Axe) return RockLike(destructible);
            return destructible.m_destructibleType == DestructibleType.Tree;
        }

        /// <summary>
        /// True when blunt, slash and chop damage are all blocked but pickaxe damage is not. For
        /// example, Immune, Immune, Ignore and Normal counts as rock.
        /// </summary>
        public static bool RockLike(Destructible destructible)
        {
            HitData.DamageModifiers damages = destructible.m_damages;
            return Blocks(damages.m_blunt) && Blocks(damages.m_slash)
                && Blocks(damages.m_chop) && !Blocks(damages.m_pickaxe);
        }

        private static bool Blocks(HitData.DamageModifier modifier)
            => modifier == HitData.DamageModifier.Immune
            || modifier == HitData.DamageModifier.Ignore;

        /// <summary>
        /// Set while Shatter's damage loop runs on the owner. During that time AllowSupportCheck
        /// records the rock instead of allowing the check.
        /// </summary>
        private static bool deferSupport;
        private static MineRock5 supportPending;
        private static Scope supportScope;
        /// <summary>
        /// Makes a nested FellNearbyTrees call return at once while neighbours are being damaged.
        /// </summary>
        private static bool applyingTreeAoe;
        /// <summary>
        /// LastShattered is reset on every Shatter call. LastTreesHit is reset only after
        /// FellNearbyTrees passes its first checks.
        /// </summary>
        public static int LastShattered { get; private set; }
        public static int LastTreesHit { get; private set; }
        /// <summary>
        /// When set, this replaces the tool-derived radius in every Shatter call.
        /// </summary>
        public static float? ShatterRadiusOverride;

        private static bool errorLogged;

        /// <summary>
        /// Only the first reported exception is logged. Later ones are dropped while errorLogged
        /// stays set.
        /// </summary>
        public static void Report(string where, Exception e)
        {
            if (errorLogged) return;
            errorLogged = true;
            Jotunn.Logger.LogWarning($"Schmiede ({where}): {e}");
        }

        /// <summary>
        /// Succeeds only for melee player hits where the tool found from the attacker's right-hand
        /// item value matches the hit's tool tier. The hit must also do positive damage of the
        /// tool's own type. The level is clamped to the range 1 to Forge.MaxLevel, so 0 becomes 1.
        /// On failure, tool is null and level is 1.
        /// </summary>
        public static bool TryTool(HitData hit, out ForgeTool tool, out int level)
        {
            tool = null;
            level = 1;
            if (hit == null || hit.m_ranged || hit.m_hitType != HitData.HitType.PlayerHit) return false;

            Player player = hit.GetAttacker() as Player;
            ZNetView view = player ? player.m_nview : null;
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return false;

            tool = Forge.Find(zdo.GetInt(ZDOVars.s_rightItem, 0));
            if (tool == null || hit.m_toolTier != tool.ToolTier) { tool = null; return false; }
            if ((tool.Kind == ForgeKind.Pickaxe ? hit.m_damage.m_pickaxe : hit.m_damage.m_chop) <= 0f)
            { tool = null; return false; }

            level = Mathf.Clamp((int)hit.m_itemLevel, 1, Forge.MaxLevel);
            return true;
        }

        /// <summary>
        /// Returns the replaced scope, which the caller must pass to Exit. The new scope is active
        /// only when this client owns the view. Any exception leaves it inactive.
        /// </summary>
        public static Scope Enter(ZNetView view, HitData hit, Vector3 position, Target target,
            Destructible destructible = null)
        {
            Scope previous = current;
            // Cleared first, so an early failure cannot leave an outer hit's scope active.
            current = default;
            try
            {
                if (view && view.IsValid() && view.IsOwner()
                    && TryTool(hit, out ForgeTool tool, out int level) && Fits(tool.Kind, target, destructible))
                    current = new Scope
                    {
                        Active = true,
                        Kind = tool.Kind,
                        Factor = tool.Yield(level),
                        Position = position,
                    };
            }
            catch (Exception e)
            {
                current = default;
                Report("Treffer", e);
            }
            return previous;
        }

        public static void Exit(Scope previous) => current = previous;

        /// <summary>
        /// Runs only for the local player's own hit with a forged axe whose tier and quality match
        /// the hit. It damages the nearest trees within TreeRadius of the source, with chop scaled
        /// by Forge.TreeAoeNeighborDamage.
        /// </summary>
        public static void FellNearbyTrees(TreeBase source, HitData hit)
        {
            Player localPlayer = Player.m_localPlayer;
            if (applyingTreeAoe || !source || !localPlayer || hit == null || hit.GetAttacker() != localPlayer)
                return;
            LastTreesHit = 0;
            ItemDrop.ItemData weapon = localPlayer.GetCurrentWeapon();
            ForgeTool tool = Forge.Find(weapon);
            if (tool == null || tool.Kind != ForgeKind.Axe || hit.m_toolTier != tool.ToolTier
                || hit.m_itemLevel != weapon.m_quality || hit.m_damage.m_chop <= 0f) return;
            float radius = tool.TreeRadius(weapon.m_quality);
            if (radius <= 0f) return;
            Vector3 center = source.transform.position;
            // The query is raised by 1.5 and padded by 2. The actual cut is the horizontal check
            // below: with radius 4, a tree 3 units away in x and z passes whatever its height.
            int found = Physics.OverlapSphereNonAlloc(center + Vector3.up * 1.5f, radius + 2f,
                NearbyTrees, ~0, QueryTriggerInteraction.Ignore);
            Trees.Clear();
            SeenTrees.Clear();
            for (int i = 0; i < found; i++)
            {
                Collider collider = NearbyTrees[i];
                TreeBase tree = collider ? collider.GetComponentInParent<TreeBase>() : null;
                Vector3 p = tree ? tree.transform.position : Vector3.zero;
                // SeenTrees skips a tree that is reached through several colliders.
                if (!tree || tree == source || !SeenTrees.Add(tree.GetInstanceID()) || Vector2.Distance(
                    new Vector2(p.x, p.z), new Vector2(center.x, center.z)) > radius)
                    continue;
                Trees.Add((Vector3.Distance(p, center), tree));
            }
            Trees.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            // The caller's HitData is changed for each neighbour. The finally block restores it,
            // so the source tree's own hit ends up as it was.
            Vector3 oldPoint = hit.m_point;
            Collider oldCollider = hit.m_hitCollider;
            float oldChop = hit.m_damage.m_chop;
            applyingTreeAoe = true;
            try
            {
                int limit = tool.TreeLimit(weapon.m_quality);
                // The limit includes the source tree. A limit of 3 damages at most two neighbours,
                // and a limit of 1 or less damages none.
                for (int i = 0; i < Trees.Count && LastTreesHit < limit - 1; i++)
                {
                    TreeBase tree = Trees[i].Item2;
                    if (!tree || !tree.m_nview || !tree.m_nview.IsValid()) continue;
                    // Trees with no active collider are skipped and are not counted.
                    Collider mesh = tree.GetComponentsInChildren<Collider>()
                        .FirstOrDefault(c => c && c.enabled && c.gameObject.activeInHierarchy);
                    if (!mesh) continue;
                    hit.m_point = mesh.bounds.center;
                    hit.m_hitCollider = mesh;
                    hit.m_damage.m_chop = oldChop * Forge.TreeAoeNeighborDamage;
                    tree.Damage(hit);
                    LastTreesHit++;
                }
            }
            finally
            {
                hit.m_point = oldPoint;
                hit.m_hitCollider = oldCollider;
                hit.m_damage.m_chop = oldChop;
                applyingTreeAoe = false;
                Trees.Clear();
                SeenTrees.Clear();
            }
        }

        /// <summary>
        /// Takes the whole part, plus 1 with probability equal to the fraction. For example, 2.4
        /// gives 2, or 3 forty percent of the time. The tolerances let 2.9999 count as 3, and
        /// ignore fractions of 0.001 or less.
        /// </summary>
        private static int Roll(float amount)
            => amount <= 0f ? 0 : Mathf.FloorToInt(amount + 0.0005f)
                                  + (amount - Mathf.FloorToInt(amount + 0.0005f) > 0.001f
                                     && UnityEngine.Random.value < amount - Mathf.FloorToInt(amount + 0.0005f)
                                     ? 1 : 0);

        /// <summary>
        /// Scratch map reused by Apply. It is keyed by prefab, so repeated drops merge into one
        /// count.
        /// </summary>
        private static readonly Dictionary<GameObject, int> Counts = new Dictionary<GameObject, int>();

        /// <summary>
        /// Simulate's result. Rolled holds base drop counts per prefab name across all runs, and
        /// Bonus holds the extra items Apply produced.
        /// </summary>
        internal sealed class Tally
        {
            public readonly Dictionary<string, int> Rolled = new Dictionary<string, int>();
            public readonly Dictionary<string, int> Bonus = new Dictionary<string, int>();

            /// <summary>
            /// Sums over the given names and treats a missing name as zero, as in RolledOf(Mined).
            /// </summary>
            public int RolledOf(IEnumerable<string> items) => items.Sum(i => Rolled.TryGetValue(i, out int n) ? n : 0);
            public int BonusOf(IEnumerable<string> items) => items.Sum(i => Bonus.TryGetValue(i, out int n) ? n : 0);
        }

        /// <summary>
        /// Each relevant prefab's count is multiplied by Factor minus 1 and then rolled. For
        /// example, 3 Stone at factor 1.5 gives 1.5: one extra item, plus a second one half the
        /// time. An inactive scope or a factor of 1 or less adds nothing. The list itself is never
        /// changed.
        /// </summary>
        public static void Apply(List<GameObject> drops)
        {
            if (!current.Active || drops == null || drops.Count == 0 || current.Factor <= 1f) return;
            HashSet<string> relevant = current.Kind == ForgeKind.Pickaxe ? Mined : Felled;
            Counts.Clear();
            foreach (GameObject prefab in drops)
            {
                if (prefab && relevant.Contains(prefab.name))
                    Counts[prefab] = Counts.TryGetValue(prefab, out int n) ? n + 1 : 1;
            }
            foreach (KeyValuePair<GameObject, int> stack in Counts)
            {
                int bonus = Roll(stack.Value * (current.Factor - 1f));
                if (bonus <= 0) continue;
                if (tally != null)
                    tally.Bonus[stack.Key.name] = tally.Bonus.TryGetValue(stack.Key.name, out int t) ? t + bonus : bonus;
                else
                    Spawn(stack.Key, bonus, current.Position);
            }
            Counts.Clear();
        }

        /// <summary>
        /// Splits the amount into stacks of at most the max stack size, which is treated as at
        /// least 1. For example, 120 with a cap of 50 gives 50, 50 and 20. Prefabs without ItemDrop
        /// data spawn nothing.
        /// </summary>
        private static void Spawn(GameObject prefab, int amount, Vector3 position)
        {
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null) return;
            int cap = Mathf.Max(1, shared.m_maxStackSize);
            while (amount > 0)
            {
                int stack = Mathf.Min(amount, cap);
                amount -= stack;
                Vector3 off = UnityEngine.Random.insideUnitSphere * 0.3f;
                // Keeps each drop at least 0.3 above the position.
                off.y = Mathf.Abs(off.y) + 0.3f;
                ItemDrop drop = UnityEngine.Object.Instantiate(prefab, position + off,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f)).GetComponent<ItemDrop>();
                if (drop)
                {
                    drop.SetStack(stack);
                    ItemDrop.OnCreateNew(drop, false);
                }
            }
        }

        /// <summary>
        /// Calls roll the given number of times under an active scope at position zero, and counts
        /// the base drops. Any Apply reached inside roll adds to Bonus instead of spawning. The
        /// previous scope and the tally are restored afterwards.
        /// </summary>
        public static Tally Simulate(ForgeKind kind, float factor, int runs, Func<List<GameObject>> roll)
        {
            Scope previous = current;
            Tally result = new Tally();
            current = new Scope { Active = true, Kind = kind, Factor = factor };
            tally = result;
            try
            {
                for (int i = 0; i < runs; i++)
                    foreach (GameObject drop in roll())
                        if (drop) result.Rolled[drop.name] = result.Rolled.TryGetValue(drop.name, out int n) ? n + 1 : 1;
            }
            finally
            {
                tally = null;
                current = previous;
            }
            return result;
        }

        /// <summary>
        /// Overlap results beyond 512 or 128 colliders are not returned.
        /// </summary>
        private static readonly Collider[] Nearby = new Collider[512];
        private static readonly Collider[] NearbyTrees = new Collider[128];

        /// <summary>
        /// Handles a local-player pickaxe hit from a forged pickaxe, or a plain weapon using the
        /// pickaxe skill. It sends the same hit as RPC_Damage to the nearest other pieces of the
        /// rock within the radius, up to the piece limit. Hits with a radius are ignored, and the
        /// hit must pass the rock's tool tier.
        /// </summary>
        public static void Shatter(MineRock5 rock, HitData hit)
        {
            LastShattered = 0;
            Player player = Player.m_localPlayer;
            if (!rock || !player || hit == null || hit.m_hitCollider == null || hit.m_radius > 0f
                || hit.GetAttacker() != player) return;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            ForgeTool tool = Forge.Find(weapon);
            bool forged = tool != null && tool.Kind == ForgeKind.Pickaxe;
            bool vanilla = tool == null && weapon != null && weapon.m_shared != null
                           && weapon.m_shared.m_skillType == Skills.SkillType.Pickaxes
                           && weapon.m_shared.m_damages.m_pickaxe > 0f;
            // Tier and quality must equal the equipped weapon's, so hits that did not come from it
            // pass through unchanged.
            if ((!forged && !vanilla) || hit.m_toolTier != weapon.m_shared.m_toolTier
                || hit.m_itemLevel != weapon.m_quality || hit.m_damage.m_pickaxe <= 0f) return;
            float radius = ShatterRadiusOverride
                ?? (forged ? tool.Shatter(weapon.m_quality) : Forge.VanillaPickaxeShatter(weapon.m_quality));
            int pieceLimit = forged ? Forge.ShatterMaxPieces : Forge.VanillaPickaxeShatterPieces(weapon.m_quality);
            ZNetView view = rock.m_nview;
            if (radius <= 0f || !view || !view.IsValid() || rock.m_hitAreas == null || rock.m_allDestroyed
                || !hit.CheckToolTier(rock.m_minToolTier, false)) return;
            // The piece hit directly already takes the original hit, so it is excluded.
            int exclude = rock.GetAreaIndex(hit.m_hitCollider);
            int found = Physics.OverlapSphereNonAlloc(hit.m_point, radius, Nearby, MineRock5.m_rayMask);
            Pieces.Clear();
            Seen.Clear();
            for (int i = 0; i < found; i++)
            {
                Collider collider = Nearby[i];
                Transform t = collider ? collider.transform.parent : null;
                // A collider counts as a piece only if its parent or grandparent is this rock.
                if (!t || (t != rock.transform && t.parent != rock.transform)) continue;
                int piece = rock.GetAreaIndex(collider);
                if (piece < 0 || piece == exclude || !Seen.Add(piece)) continue;
                Pieces.Add((Vector3.Distance(collider.bounds.center, hit.m_point), piece));
            }
            Pieces.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            // While this is set, AllowSupportCheck records the rock. The finally block then runs
            // CheckSupport once, after all pieces are hit.
            deferSupport = view.IsOwner();
            supportPending = null;
            try
            {
                for (int i = 0; i < Pieces.Count && i < pieceLimit; i++)
                {
                    if (!rock || !view || !view.IsValid()) break;
                    // Stops once the rock is fully destroyed. The finally block still runs.
                    if (rock.m_allDestroyed) return;
                    view.InvokeRPC("RPC_Damage", hit, Pieces[i].Item2);
                    LastShattered++;
                }
            }
            finally
            {
                deferSupport = false;
                MineRock5 deferred = supportPending;
                supportPending = null;
                Pieces.Clear();
                Seen.Clear();
                // Any Apply reached from CheckSupport sees the scope recorded when the check was
                // deferred.
                if (deferred && deferred.m_nview && deferred.m_nview.IsValid() && !deferred.m_allDestroyed)
                {
                    Scope saved = current;
                    current = supportScope;
                    try { deferred.CheckSupport(); }
                    finally { current = saved; }
                }
                supportScope = default;
            }
        }

        /// <summary>
        /// Returns true outside Shatter's deferral. Otherwise it keeps the latest rock and scope
        /// and returns false.
        /// </summary>
        public static bool AllowSupportCheck(MineRock5 rock)
        {
            if (!deferSupport) return true;
            supportPending = rock;
            supportScope = current;
            return false;
        }

        /// <summary>
        /// Scratch collections. Shatter and FellNearbyTrees clear them before and after each use.
        /// </summary>
        private static readonly List<(float, int)> Pieces = new List<(float, int)>();
        private static readonly HashSet<int> Seen = new HashSet<int>();
        private static readonly List<(float, TreeBase)> Trees = new List<(float, TreeBase)>();
        private static readonly HashSet<int> SeenTrees = new HashSet<int>();
    }
}
