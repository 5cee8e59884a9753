using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Elvatec.Content;
using UnityEngine;
using Xunit;

namespace Elvatec.Tests
{
    /// <summary>Refining with idols: certain success and more idols past the top quality, or the game's own rules.</summary>
    public class RulesRefiningTests
    {
        [Fact]
        public void PastTheTopQualityIdolsDoubleAndTheVanillaSettingRestoresTheGamesChance()
        {
            using var stage = new RulesStage();
            // The plug-in's own setting when the game has started, else one of this test's own.
            if (typeof(Refining).GetField("vanillaMode", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null) == null)
            {
                string path = Path.Combine(Path.GetTempPath(), $"rules-refining-{Guid.NewGuid():N}.cfg");
                stage.Later(() => File.Delete(path));
                Refining.Init(new ConfigFile(path, false));
            }
            bool vanillaBefore = Refining.VanillaModeForTest;

            ObjectDB db = stage.Db();
            ItemDrop sword = stage.Item("RulesSword"), iron = stage.Item("RulesIron"), idol = stage.Item("RulesIdol");
            sword.m_itemData.m_shared.m_maxQuality = 4;
            idol.m_itemData.m_shared.m_upgradeChance = 0.4f;
            var metal = new Piece.Requirement { m_resItem = iron, m_amount = 10, m_amountPerLevel = 5 };
            var idols = new Piece.Requirement { m_resItem = idol, m_amount = 2, m_upgraderResource = true };
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = sword;
            recipe.m_resources = new[] { metal, idols };
            db.m_recipes.Add(recipe);
            stage.Later(() =>
            {
                db.m_recipes.Remove(recipe);
                Refining.VanillaModeForTest = vanillaBefore;
                Refining.Resolve();
            });
            Assert.Same(idols, Refining.IdolRequirementOf(recipe));

            // Changing the setting applies at once, through the setting's change event.
            Refining.VanillaModeForTest = true;
            Refining.VanillaModeForTest = false;
            Assert.Equal(1f, idol.m_itemData.m_shared.m_upgradeChance);
            // Up to one past the top (4) the recipe's own amount; then twice the base per step beyond the first.
            Assert.False(Refining.TryIdolCost(idols, 4, out _));
            Assert.False(Refining.TryIdolCost(idols, 5, out _));
            Assert.True(Refining.TryIdolCost(idols, 6, out int six));
            Assert.True(Refining.TryIdolCost(idols, 7, out int seven));
            Assert.True(Refining.TryIdolCost(idols, 8, out int eight));
            Assert.Equal((4, 8, 12), (six, seven, eight));
            Assert.False(Refining.TryIdolCost(metal, 8, out _));

            Refining.VanillaModeForTest = true;
            Assert.Equal(0.4f, idol.m_itemData.m_shared.m_upgradeChance);
            Assert.False(Refining.TryIdolCost(idols, 8, out _));

            // Back again: the chance captured first is kept, not the 1 written in between.
            Refining.VanillaModeForTest = false;
            Refining.VanillaModeForTest = true;
            Assert.Equal(0.4f, idol.m_itemData.m_shared.m_upgradeChance);
        }

        [Fact]
        public void AGiftedIdolIsOfTheHighestTierTheLootTierReaches()
        {
            var rng = new System.Random(7);
            foreach (var (tier, idolTier) in new[] { (LootTier.Meadows, 0), (LootTier.BlackForest, 1), (LootTier.Ocean, 1),
                                                     (LootTier.Swamp, 2), (LootTier.Mistlands, 5), (LootTier.DeepNorth, 7) })
                for (int i = 0; i < 8; i++)
                    Assert.Contains(Refining.IdolFor(tier, rng), new[] { Refining.IdolId(idolTier, false), Refining.IdolId(idolTier, true) });
        }
    }
}
