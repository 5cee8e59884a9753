using System;
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using Elvatec.Content.Biomes;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// The game's statuses that a hit, a fire or a meal starts, and the cast float that knows its rod: a venomous
    /// creature's swing poisons the player, the antidote cures it, the wound salve keeps it and a fire's burning off, a
    /// Lurkaka empties the stomach, putting the rod away takes its float in, Hjortronlikör keeps the night's cold out.
    /// </summary>
    public class FlowStatusTests
    {
        /// <summary>The player starts with an empty stomach; its foods and health come back when the stage ends.</summary>
        private static void KeepFoodsAndHealth(RulesStage stage)
        {
            var foods = new List<Player.Food>(Me.GetFoods());
            float health = Me.GetHealth();
            stage.Later(() =>
            {
                Me.GetFoods().Clear();
                Me.GetFoods().AddRange(foods);
                Me.SetHealth(health);
            });
            Me.GetFoods().Clear();
        }

        /// <summary>Whether the condition held after any frame (of half a second) while the time passes.</summary>
        private static bool EverWithin(float seconds, Func<bool> condition)
        {
            bool held = false;
            for (float t = 0f; t < seconds; t += 0.5f)
            {
                PlayerLoop.Step(0.5f);
                held |= condition();
            }
            return held;
        }

        private static bool Poisoned() => Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison);

        [Fact]
        public void ABlobsSwingPoisonsThePlayerAndTheAntidoteCuresIt()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, new Vector3(10500f, 0f, -14000f), Vector3.forward);
            ClearStatuses(stage, "Poison", Pantry.AntidoteBuff);
            KeepFoodsAndHealth(stage);
            Place(stage, "Blob", spot + Vector3.forward);

            // Within its reach, the blob strikes once it has found the player: the poison takes hold and hurts.
            Seconds(6f, Poisoned);
            Assert.True(Poisoned(), "poisoned by the blob");
            float health = Me.GetHealth();
            Seconds(2f);
            Assert.True(Me.GetHealth() < health, "the poison hurts");

            // The antidote ends it.
            Me.UseItem(null, Give(stage, Pantry.Antidote), true);
            Assert.False(Poisoned());
        }

        [Fact]
        public void TheWoundSalveKeepsTheBlobsPoisonOff()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, new Vector3(11000f, 0f, -14000f), Vector3.forward);
            ClearStatuses(stage, "Poison", HerbTrade.WoundBuff);
            KeepFoodsAndHealth(stage);
            Me.UseItem(null, Give(stage, HerbTrade.WoundSalve), true);
            Character blob = Place(stage, "Blob", spot + Vector3.forward).GetComponent<Character>();

            // The blob's poisoned swings land, yet the poison never takes hold.
            bool poisoned = EverWithin(6f, Poisoned);
            Assert.Same(blob, Me.m_lastHit?.GetAttacker());
            Assert.True(Me.m_lastHit.m_damage.m_poison > 0f);
            Assert.False(poisoned);
        }

        [Fact]
        public void StandingInALitFireSetsThePlayerBurningUnlessTheWoundSalveKeepsItOff()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, new Vector3(12500f, 0f, -14000f), Vector3.forward);
            ClearStatuses(stage, "Burning", HerbTrade.WoundBuff);
            KeepFoodsAndHealth(stage);
            bool Burning() => Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);

            // In the flames of a lit fire pit the player catches fire.
            Place(stage, "fire_pit", spot);
            Seconds(3f, Burning);
            Assert.True(Burning(), "burning in the fire");

            // With the wound salve the flames no longer take hold.
            Me.UseItem(null, Give(stage, HerbTrade.WoundSalve), true);
            Assert.False(EverWithin(3f, Burning));
        }

        [Fact]
        public void EatingALurkakaEmptiesTheStomach()
        {
            using var stage = new RulesStage();
            Spot(stage, new Vector3(11500f, 0f, -14000f), Vector3.forward);
            ClearStatuses(stage, "Pukeberries");
            KeepFoodsAndHealth(stage);
            Me.UseItem(null, Give(stage, "CookedMeat"), true);
            Me.UseItem(null, Give(stage, "Raspberry"), true);
            Assert.Equal(2, Me.GetFoods().Count);

            // It is eaten, and everything eaten comes back up.
            ItemDrop.ItemData cake = Give(stage, Pantry.Lurkaka);
            Me.UseItem(null, cake, true);
            Assert.False(Me.GetInventory().ContainsItem(cake));
            Assert.Empty(Me.GetFoods());
        }

        [Fact]
        public void PuttingTheRodAwayTakesItsFloatIn()
        {
            using var stage = new RulesStage();
            // On the shore, five metres from the sea, looking out over it.
            Spot(stage, new Vector3(ZoneSystem.instance.m_coastX + 5f, 0f, -14000f), Vector3.left);
            SweepLater(stage);
            stage.Later(() =>
            {
                foreach (FishingFloat line in FishingFloat.GetAllInstances().Where(f => f && f.GetOwner() == Me).ToList())
                    Object.DestroyImmediate(line.gameObject);
            });
            ItemDrop.ItemData rod = Give(stage, "FishingRod");
            Hold(rod);

            // The cast: the float lands in the water and lies there while the rod is held.
            Assert.True(Me.StartAttack(null, false));
            FishingFloat line = null;
            for (int frame = 0; frame < 100 && !(line && line.IsInWater()); frame++)
            {
                PlayerLoop.Step(0.1f);
                line = FishingFloat.GetAllInstances().FirstOrDefault(f => f && f.GetOwner() == Me);
            }
            Assert.True(line && line.IsInWater(), "the float lies in the water");
            PlayerLoop.Step(1f);
            Assert.True(line, "the float stays out while the rod is held");

            // Put away, the rod takes its float in.
            Me.UseItem(null, rod, true);
            PlayerLoop.Step(0.1f);
            Assert.False(line);
        }

        [Fact]
        public void HjortronlikorKeepsTheColdOfTheNightOutWhileItsWarmthLasts()
        {
            using var stage = new RulesStage();
            CleanUpAround(stage, Spot(stage, new Vector3(12000f, 0f, 30500f), Vector3.forward), 150f);
            ClearStatuses(stage, "Cold", "Freezing", "KM_SE_Hjortron");
            KeepFoodsAndHealth(stage);
            SEMan seman = Me.GetSEMan();
            bool Cold() => seman.HaveStatusEffect("Cold");

            // On the Deep North's shore the cold comes on a clear night (a snowy one freezes instead, so
            // it may take some nights); a sip takes it away.
            Seconds(10f * EnvMan.instance.m_dayLengthSec, Cold);
            Assert.True(Cold(), "no Cold in the Deep North's nights");
            ItemDrop.ItemData liqueur = Give(stage, "KM_CloudberryLiqueur");
            var warmth = (SE_Stats)liqueur.m_shared.m_consumeStatusEffect;
            Assert.Equal(1.15f, warmth.m_staminaRegenMultiplier);
            Me.UseItem(null, liqueur, true);
            Seconds(5f);
            Assert.False(Cold());

            // No cold while the warmth lasts (its 20 minutes, a whole day and night); after that the cold comes back.
            bool Warmed() => seman.HaveStatusEffect(warmth.NameHash());
            bool cold = false;
            float warmed = 0f;
            for (; warmed < 2f * warmth.m_ttl && Warmed(); warmed += 1f)
            {
                PlayerLoop.Step(1f);
                cold |= Cold() && Warmed();
            }
            Assert.False(cold, "cold came while warmed by hjortron");
            Assert.InRange(warmed, warmth.m_ttl - 10f, warmth.m_ttl);
            Seconds(10f * EnvMan.instance.m_dayLengthSec, Cold);
            Assert.True(Cold(), "the cold came back once the warmth ended");
        }
    }
}
