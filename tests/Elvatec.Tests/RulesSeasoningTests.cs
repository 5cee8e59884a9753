using Elvatec.Content;
using Xunit;

namespace Elvatec.Tests
{
    /// <summary>Seasoning marks: which meals digest slower, and for how long the mark stays.</summary>
    public class RulesSeasoningTests
    {
        [Fact]
        public void AMarkStaysOnlyWhileItsFoodIsOnThePlate()
        {
            using var stage = new RulesStage();
            Player player = stage.Make<Player>("rules seasoning player");
            Assert.Equal(0.25f, Seasoning.SlowerOf(Seasoning.Leek));
            Assert.Equal(0.40f, Seasoning.SlowerOf(Seasoning.Kings));
            Assert.Equal(0f, Seasoning.SlowerOf("Raspberry"));

            player.m_foods.Add(new Player.Food { m_name = "CookedMeat" });
            player.m_foods.Add(new Player.Food { m_name = "Raspberry" });
            Seasoning.Mark(player, "CookedMeat", Seasoning.SlowerOf(Seasoning.Leek));
            Seasoning.Mark(player, "Raspberry", Seasoning.SlowerOf(Seasoning.Kings));
            Assert.Equal(0.25f, Seasoning.Marks(player)["CookedMeat"]);
            Assert.Equal(0.40f, Seasoning.Marks(player)["Raspberry"]);

            // Eaten again without seasoning: that food's mark goes, the other stays.
            Seasoning.Mark(player, "Raspberry", 0f);
            Assert.False(Seasoning.Marks(player).ContainsKey("Raspberry"));
            Assert.True(Seasoning.Marks(player).ContainsKey("CookedMeat"));

            // A food no longer on the plate loses its mark with the next write; nothing left removes the entry.
            player.m_foods.RemoveAll(f => f.m_name == "CookedMeat");
            Seasoning.Mark(player, "Bread", 0.25f);
            Assert.Empty(Seasoning.Marks(player));
            Assert.False(player.m_customData.ContainsKey(Seasoning.DataKey));

            // The stored marks are read back from the player's data; a damaged entry loses only itself.
            player.m_customData[Seasoning.DataKey] = "Raspberry=0.4;broken;CookedMeat=x;Bread=0.25";
            Assert.Equal(2, Seasoning.Marks(player).Count);
            Assert.Equal(0.4f, Seasoning.Marks(player)["Raspberry"]);
        }
    }
}
