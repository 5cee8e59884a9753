using Xunit;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// Jobs of the world test's basic checks that rest on game flows no other test reaches: the cook's set worn in full,
    /// and a mod mead that keeps the game's mead of its group from being drunk.
    /// </summary>
    public class WeltBasicsTests
    {
        /// <summary>Takes the named status off the player now and when the stage ends.</summary>
        private static void ClearStatus(RulesStage stage, string name)
        {
            Me.GetSEMan().RemoveStatusEffect(name.GetStableHashCode(), true);
            stage.Later(() => Me.GetSEMan().RemoveStatusEffect(name.GetStableHashCode(), true));
        }

        [Fact]
        public void TheChefHatAndTheCooksSmockWornTogetherMakeTheFamilySet()
        {
            using var stage = new RulesStage();
            int family = "KM_SE_FamilyBusiness".GetStableHashCode();
            ItemDrop.ItemData hat = Give(stage, "KM_ChefHat");
            ItemDrop.ItemData smock = Give(stage, "KM_CooksSmock");

            Me.UseItem(null, hat, true);
            Assert.False(Me.GetSEMan().HaveStatusEffect(family));
            Me.UseItem(null, smock, true);
            Assert.True(Me.GetSEMan().HaveStatusEffect(family));
            // The hat taken off again: the set is no longer whole.
            Me.UseItem(null, hat, true);
            Assert.False(Me.GetSEMan().HaveStatusEffect(family));
        }

        [Fact]
        public void AfterPortersMeadTheGamesStrengthMeadCannotBeDrunk()
        {
            using var stage = new RulesStage();
            ItemDrop.ItemData porter = Give(stage, "KM_MeadPorter");
            ItemDrop.ItemData strength = Give(stage, "MeadStrength");
            ClearStatus(stage, porter.m_shared.m_consumeStatusEffect.name);
            ClearStatus(stage, strength.m_shared.m_consumeStatusEffect.name);

            Me.UseItem(null, porter, true);
            Assert.True(Me.GetSEMan().HaveStatusEffect(porter.m_shared.m_consumeStatusEffect.name));
            // The game's mead of the same group stays in the inventory, its effect does not start.
            Me.UseItem(null, strength, true);
            Assert.Equal(1, Me.GetInventory().CountItems(strength.m_shared.m_name));
            Assert.False(Me.GetSEMan().HaveStatusEffect(strength.m_shared.m_consumeStatusEffect.name));
        }
    }
}
