using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;

namespace Elvatec.Tests
{
    /// <summary>Fishing extras: Rán's net and the mist trout's water.</summary>
    public class RulesFishingTests
    {
        [Fact]
        public void TheNetBringsMoreFishWithSkillAndMistWaterReachesPastTheEdge()
        {
            Assert.Equal(new[] { 2, 2, 3, 4, 5, 5, 5 }, new[] { 0f, 19f, 20f, 40f, 60f, 80f, 100f }.Select(Patches.NetCatchCount));

            using var stage = new RulesStage();
            stage.World(RulesStage.Area(Heightmap.Biome.Mistlands, 1000f, 1000f, 2000f, 2000f));
            Assert.True(Patches.IsMistWater(new Vector3(1500f, 30f, 1500f)));
            // Within 30 m of the Mistlands the water still counts, on every side; farther out it does not.
            Assert.True(Patches.IsMistWater(new Vector3(975f, 30f, 1500f)));
            Assert.True(Patches.IsMistWater(new Vector3(1500f, 30f, 2025f)));
            Assert.False(Patches.IsMistWater(new Vector3(960f, 30f, 1500f)));
            Assert.False(Patches.IsMistWater(new Vector3(1500f, 30f, 0f)));
        }
    }
}
