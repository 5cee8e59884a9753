/*
 * Checks the forged tools' level curves against fixed numbers. It reads every tool from
 * Forge.Tools and asks each one for its value at a given level. Yield and shatter grow linearly
 * from a base at level 1, felling reach and tree count step up with level, and upgrade costs and
 * the required forge station follow per-level tables. Levels past either end clamp to 1 or
 * Forge.MaxLevel. The facts only read the static catalogue, so they share no state and may run in
 * any order.
 */
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using Xunit;

namespace Elvatec.Tests
{
    /// <summary>The forge tools' level rules: yield, stamina, reach, upgrade costs and the black forge level.</summary>
    public class RulesForgeTests
    {
        /// <summary>
        /// Throws on an unknown id, so a renamed tool fails with its id instead of a null reference
        /// further on.
        /// </summary>
        private static ForgeTool Tool(string id) => Forge.Get(id) ?? throw new KeyNotFoundException(id);

        private static IEnumerable<ForgeTool> OfKind(ForgeKind kind) => Forge.Tools.Where(t => t.Kind == kind);

        [Fact]
        public void EveryLevelAddsATenthToYieldUpToTheTopAtFifty()
        {
            foreach (ForgeTool tool in Forge.Tools)
            {
                Assert.Equal(tool.YieldBase, tool.Yield(1), 4);
                // Level n yields the base plus 0.1 × (n − 1), so level 50 is the base + 4.9.
                for (int level = 2; level <= Forge.MaxLevel; level++)
                    Assert.Equal(0.1f, tool.Yield(level) - tool.Yield(level - 1), 4);
                Assert.Equal(tool.YieldTop, tool.Yield(50), 3);
                // Levels outside 1..50 count as the nearest end.
                Assert.Equal(tool.Yield(1), tool.Yield(0));
                // Level 80 clamps to 50, just as level 0 clamps to 1.
                Assert.Equal(tool.Yield(50), tool.Yield(80));

                Assert.Equal(0f, tool.StaminaSave(1));
                Assert.Equal(tool.StaminaSaveTop, tool.StaminaSave(50), 4);
                // Stamina saving starts at zero and reaches its top only at level 50, so a middle
                // level lies strictly between the two.
                Assert.True(tool.StaminaSave(25) > 0f && tool.StaminaSave(25) < tool.StaminaSaveTop);
            }
            // A bloodgold base of 1.25 gives 1.25 + 4.9 = 6.15 at level 50 and 1.25 + 2.4 = 3.65
            // at level 25; a flametal base of 1.10 reaches 6.00.
            Assert.Equal(6.15f, Tool(Forge.PickaxeBloodgold).Yield(50), 3);
            Assert.Equal(6.00f, Tool(Forge.PickaxeFlametal).Yield(50), 3);
            Assert.Equal(3.65f, Tool(Forge.PickaxeBloodgold).Yield(25), 3);
        }

        [Fact]
        public void ForgedPickaxesShatterRockAroundTheBlowAndAxesDoNot()
        {
            List<ForgeTool> pickaxes = OfKind(ForgeKind.Pickaxe).ToList();
            // The count pins the catalogue, so adding a pickaxe fails here until its numbers are
            // checked too.
            Assert.Equal(2, pickaxes.Count);
            foreach (ForgeTool pick in pickaxes)
            {
                Assert.True(pick.ShatterBase > 0f, pick.Id);
                Assert.Equal(pick.ShatterBase, pick.Shatter(1), 5);
                // Each level adds a tenth of the base, so level 50 is base × (1 + 49 × 0.1) = 5.9
                // × base.
                for (int level = 2; level <= Forge.MaxLevel; level++)
                    Assert.Equal(pick.ShatterBase * 0.1f, pick.Shatter(level) - pick.Shatter(level - 1), 4);
                Assert.Equal(5.9f, pick.Shatter(50) / pick.ShatterBase, 3);
                Assert.Equal(pick.Shatter(50), pick.Shatter(99));
            }
            ForgeTool flametal = Tool(Forge.PickaxeFlametal), bloodgold = Tool(Forge.PickaxeBloodgold);
            // Both metals grow by a tenth of their own base, so bloodgold stays wider at every
            // level because its base is larger.
            Assert.All(Enumerable.Range(1, 50), level => Assert.True(bloodgold.Shatter(level) > flametal.Shatter(level)));

            // Axes have no shatter at any level.
            foreach (ForgeTool axe in OfKind(ForgeKind.Axe))
                Assert.All(new[] { 1, 10, 50 }, level => Assert.Equal(0f, axe.Shatter(level)));

            // The game's own pickaxes: 0.3 m per quality above the first, pieces 8 plus 2 per quality above 4.
            float[] radius = { 0f, 0.3f, 0.6f, 0.9f, 1.2f };
            // The vanilla radius is 0.3 × (quality − 1): quality 5 gives 1.2, and quality 10 gives
            // 2.7, so it is not capped at quality 5.
            for (int quality = 1; quality <= 5; quality++)
                Assert.Equal(radius[quality - 1], Forge.VanillaPickaxeShatter(quality), 4);
            Assert.Equal(2.7f, Forge.VanillaPickaxeShatter(10), 4);
            // Pieces stay at 8 up to quality 4, then add 2 per quality: quality 5 gives 10, and
            // quality 10 gives 8 + 2 × 6 = 20.
            Assert.Equal(new[] { 8, 8, 10, 20 }, new[] { 1, 4, 5, 10 }.Select(Forge.VanillaPickaxeShatterPieces));
        }

        [Fact]
        public void FellingAxesReachMoreTreesWithLevelAndOtherToolsFellOne()
        {
            ForgeTool axe = Tool(Forge.AxeBloodgold);
            // The radius is 0.2 × (level − 1) until it reaches 4 at level 21, and it stays at 4
            // above that.
            var radius = new Dictionary<int, float> { [1] = 0f, [2] = 0.2f, [5] = 0.8f, [10] = 1.8f, [21] = 4f, [25] = 4f, [50] = 4f };
            foreach (KeyValuePair<int, float> pair in radius)
                Assert.Equal(pair.Value, axe.TreeRadius(pair.Key), 4);
            // The tree count steps up at levels 2, 10, 25 and 50, keeping each value until the
            // next step.
            var limit = new Dictionary<int, int> { [1] = 1, [2] = 2, [9] = 2, [10] = 3, [24] = 3, [25] = 4, [49] = 4, [50] = 5 };
            foreach (KeyValuePair<int, int> pair in limit)
                Assert.Equal(pair.Value, axe.TreeLimit(pair.Key));

            // Pickaxes fell a single tree with no reach, even at the top level.
            foreach (ForgeTool pick in OfKind(ForgeKind.Pickaxe))
            {
                Assert.Equal(0f, pick.TreeRadius(50));
                Assert.Equal(1, pick.TreeLimit(50));
            }
        }

        [Fact]
        public void UpgradeCostsAndForgeLevelFollowTheAuthorsTables()
        {
            // Expected costs at levels 2, 10, 25 and 50. Metal depends on the tool's metal, while
            // wood and the rare slot are the same for every tool.
            int[] levels = { 2, 10, 25, 50 };
            var metal = new Dictionary<string, int[]> { [Forge.Flametal] = new[] { 3, 7, 32, 123 }, [Forge.Bloodgold] = new[] { 3, 8, 38, 147 } };
            int[] wood = { 2, 4, 14, 50 };
            // The rare slot is zero at some levels, so rare material is needed only at certain
            // steps.
            int[] rare = { 0, 1, 0, 5 };
            foreach (ForgeTool tool in Forge.Tools)
            {
                Assert.Equal(metal[tool.Metal], levels.Select(l => tool.Cost(ForgeSlot.Metal, l)));
                Assert.Equal(wood, levels.Select(l => tool.Cost(ForgeSlot.Wood, l)));
                Assert.Equal(rare, levels.Select(l => tool.Cost(ForgeSlot.Rare, l)));
                // Level 1 (and anything below) costs the craft recipe.
                foreach (ForgeSlot slot in new[] { ForgeSlot.Metal, ForgeSlot.Wood, ForgeSlot.Rare })
                {
                    // Levels 1 and 0 both return the craft recipe amount, not an upgrade cost.
                    Assert.Equal(tool.CraftAmount(slot), tool.Cost(slot, 1));
                    Assert.Equal(tool.CraftAmount(slot), tool.Cost(slot, 0));
                }
                // Range(2, 49) covers levels 2 to 50, so the total for reaching 50 is the sum of
                // every upgrade step and leaves out the craft recipe.
                Assert.Equal(Enumerable.Range(2, 49).Sum(l => tool.Cost(ForgeSlot.Metal, l)), tool.TotalCost(ForgeSlot.Metal, 50));
                // Every tool needs 15 rare pieces in all on the way to level 50.
                Assert.Equal(15, tool.TotalCost(ForgeSlot.Rare, 50));
                // The metal cost never drops from one upgrade to the next.
                for (int level = 3; level <= Forge.MaxLevel; level++)
                    Assert.True(tool.Cost(ForgeSlot.Metal, level) >= tool.Cost(ForgeSlot.Metal, level - 1), $"{tool.Id} {level}");
            }

            // Flametal: forge 3, from level 10 on 4, 20 on 5, 30 on 6; bloodgold: 4, from 10 on 5, from 25 on 6.
            int[] sample = { 1, 9, 10, 19, 20, 24, 25, 29, 30, 50 };
            // The station steps at the listed thresholds: flametal level 19 needs 4 and level 20
            // needs 5, while bloodgold reaches 6 at level 25 and stays there through 50.
            Assert.Equal(new[] { 3, 3, 4, 4, 5, 5, 5, 5, 6, 6 }, sample.Select(Tool(Forge.PickaxeFlametal).Station));
            Assert.Equal(new[] { 4, 4, 5, 5, 5, 5, 6, 6, 6, 6 }, sample.Select(Tool(Forge.AxeBloodgold).Station));
        }
    }
}
