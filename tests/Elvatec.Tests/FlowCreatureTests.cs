using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using Elvatec.Content.Biomes;
using UnityEngine;
using Xunit;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// The game's creatures as time passes around the player: tame hogs that breed up to their cap and a piglet that
    /// grows up, a struck hog that loses the player who walks away, a tame lox ridden in its saddle, the dead that the
    /// swamp sends hunting by night.
    /// </summary>
    public class FlowCreatureTests
    {
        /// <summary>The first creature of the prefab within the range of the point that was not there before.</summary>
        private static Character NewOne(HashSet<Character> before, string prefab, Vector3 point, float range) =>
            Character.GetAllCharacters().FirstOrDefault(c => c && !before.Contains(c)
                && Utils.GetPrefabName(c.gameObject) == prefab && Utils.DistanceXZ(c.transform.position, point) < range);

        /// <summary>Two wild hogs side by side, beyond the player's pickup reach, grown tame on raspberries dropped
        /// between them.</summary>
        private static (Character Sow, Character Boar) TamePair(RulesStage stage, Vector3 spot)
        {
            Character sow = Place(stage, Fauna.Hog, spot + Vector3.forward * 8f).GetComponent<Character>();
            Character boar = Place(stage, Fauna.Hog, spot + new Vector3(1.5f, 0f, 8f)).GetComponent<Character>();
            ItemDrop.DropItem(GameItem("Raspberry").m_itemData, 10, spot + new Vector3(0.75f, 0f, 9f),
                Quaternion.identity);
            Seconds(2f * sow.GetComponent<Tameable>().m_tamingTime, () => sow.IsTamed() && boar.IsTamed());
            Assert.True(sow.IsTamed() && boar.IsTamed());
            return (sow, boar);
        }

        [Fact]
        public void TwoHogsTamedSideBySideHaveAPigletThatGrowsIntoATameHog()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 6500f, -14500f);
            CleanUpAround(stage, spot, 150f);
            // Two wild hogs, fed, grow tame.
            TamePair(stage, spot);
            var before = new HashSet<Character>(Character.GetAllCharacters());

            // Tame and side by side, they breed: a piglet is born.
            Character piglet = null;
            Seconds(600f, () => (piglet = NewOne(before, Fauna.Piglet, spot, 20f)) != null);
            Assert.NotNull(piglet);
            Vector3 at = piglet.transform.position;
            before.UnionWith(Character.GetAllCharacters());

            // After its grow time a tame hog stands in its place.
            Seconds(piglet.GetComponent<Growup>().m_growTime + 30f, () => !piglet);
            Assert.False(piglet);
            Character grown = NewOne(before, Fauna.Hog, at, 0.1f);
            Assert.NotNull(grown);
            Assert.True(grown.IsTamed());
        }

        [Fact]
        public void ATamePairOfHogsStopsBreedingOncePigletsFillTheirRange()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 5500f, -16500f);
            CleanUpAround(stage, spot, 150f);
            (Character sow, Character boar) = TamePair(stage, spot);
            Procreation breeding = sow.GetComponent<Procreation>();

            // Piglets join them (out of reach of a blow) until four hogs and piglets stand there.
            for (int i = 2; i < breeding.m_maxCreatures; i++)
                Place(stage, Fauna.Piglet, spot + new Vector3(i, 0f, 13f));
            var before = new HashSet<Character>(Character.GetAllCharacters());

            // From then on neither hog becomes pregnant; only a pregnancy begun while the pair stood alone (once one of
            // them was tame) may still end in a birth.
            Character[] hogs = { sow, boar };
            long Pregnant(Character hog) => hog.m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
            long[] pregnant = hogs.Select(Pregnant).ToArray();
            bool conceived = false;
            for (float t = 0f; t < breeding.m_pregnancyDuration + 5f * breeding.m_updateInterval; t += 1f)
            {
                PlayerLoop.Step(1f);
                conceived |= hogs.Where((hog, i) => Pregnant(hog) != 0L && Pregnant(hog) != pregnant[i]).Any();
            }
            Assert.False(conceived);
            int born = Character.GetAllCharacters().Count(c => c && !before.Contains(c) && Utils.GetPrefabName(c.gameObject) == Fauna.Piglet);
            Assert.InRange(born, 0, pregnant.Count(at => at != 0L));
        }

        [Fact]
        public void AStruckHogThatThePlayerWalksAwayFromLosesHimAndForgetsTheBlow()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 4500f, -17500f);
            CleanUpAround(stage, spot, 150f);
            Character hog = Place(stage, Fauna.Hog, spot + Vector3.forward * 5f).GetComponent<Character>();
            var ai = (MonsterAI)hog.GetBaseAI();

            // The player strikes the peaceful hog: it turns on him.
            var hit = new HitData { m_point = hog.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_slash = 1f;
            hit.SetAttacker(Me);
            hog.Damage(hit);
            Assert.Same(Me, ai.m_targetCreature);
            Assert.True(ai.IsAlerted() && ai.IsAggravated());

            // He walks off beyond its hearing: it loses him, calms down and forgets the blow its calm time after it.
            Vector3 away = spot + Vector3.forward * (ai.m_hearRange + 100f);
            Me.transform.position = away;
            CleanUpAround(stage, away, 150f);
            float calm = Fauna.Rules[Fauna.Hog].CalmSeconds;
            Seconds(calm + 2f * FaunaAnimal.Interval, () => !ai.IsAggravated());
            Assert.Null(ai.m_targetCreature);
            Assert.False(ai.IsAlerted());
            Assert.InRange(ai.m_timeSinceHurt, calm, calm + FaunaAnimal.Interval + 1f);
        }

        [Fact]
        public void RidingALoxTamedWithBarleyForFiveMinutesGivesTheGirth()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 7500f, -13500f);
            CleanUpAround(stage, spot, 150f);
            Assert.False(Me.HaveUniqueKey(Mysteries.GirthKey));
            ClearFromInventory(stage, Mysteries.Girth);
            stage.Later(() =>
            {
                Me.RemoveUniqueKey(Mysteries.GirthKey);
                Me.m_customData.Remove(Mysteries.GirthCount);
            });

            // A wild lox has no saddle; fed with barley it grows tame and carries one.
            GameObject lox = Place(stage, "Lox", spot + Vector3.forward * 8f);
            Character character = lox.GetComponent<Character>();
            Sadle saddle = lox.GetComponentInChildren<Sadle>(true);
            Assert.False(saddle.gameObject.activeInHierarchy);
            ItemDrop.DropItem(GameItem("Barley").m_itemData, 5, lox.transform.position + Vector3.forward,
                Quaternion.identity);
            Seconds(2f * lox.GetComponent<Tameable>().m_tamingTime, () => character.IsTamed());
            Assert.True(saddle.gameObject.activeInHierarchy);

            // The player walks up, aims at the saddle and mounts.
            Me.transform.position = lox.transform.position - Vector3.forward * 2.5f;
            LookAt(stage, saddle.gameObject);
            Assert.Same(saddle.gameObject, Me.GetHoverObject());
            Me.Interact(Me.GetHoverObject(), false, false);

            // Five minutes in the saddle: the girth.
            Seconds(Mysteries.GallopSeconds);
            Assert.True(Me.HaveUniqueKey(Mysteries.GirthKey));
            Assert.Equal(1, Count(NameOf(Mysteries.Girth)));
        }

        [Fact]
        public void ADraugrTheSwampSendsHuntingByNightIsNotFooledByTheCarrionPaste()
        {
            using var stage = new RulesStage();
            var foods = new List<Player.Food>(Me.GetFoods());
            stage.Later(() => { Me.GetFoods().Clear(); Me.GetFoods().AddRange(foods); });
            Me.GetFoods().Clear();

            // The player waits in the swamp for nightfall ...
            CleanUpAround(stage, Spot(stage, 25000f, 11000f), 150f);
            Seconds(EnvMan.instance.m_dayLengthSec, () => EnvMan.IsDay());
            Seconds(EnvMan.instance.m_dayLengthSec, () => EnvMan.IsNight());

            // ... and walks on into it, where the spawn system brings a draugr.
            Vector3 spot = Spot(stage, 26000f, 13000f);
            CleanUpAround(stage, spot, 150f);
            var before = new HashSet<Character>(Character.GetAllCharacters());
            Character draugr = null;
            Seconds(300f, () => (draugr = NewOne(before, "Draugr", spot, 150f)) != null);
            Assert.NotNull(draugr);

            // Reeking of the grave, the player walks up to it: the hunter still goes for the player.
            ItemDrop.ItemData paste = Give(stage, Pantry.CarrionPaste);
            StatusEffect reek = paste.m_shared.m_consumeStatusEffect;
            stage.Later(() => Me.GetSEMan().RemoveStatusEffect(reek, true));
            Me.UseItem(null, paste, true);
            Assert.True(Me.GetSEMan().HaveStatusEffect(reek.NameHash()), "reek of the grave");
            Me.transform.position = draugr.transform.position + Vector3.back * 6f;
            Seconds(5f, 0.5f);
            Assert.Same(Me, ((MonsterAI)draugr.GetBaseAI()).m_targetCreature);
        }
    }
}
