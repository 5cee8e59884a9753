using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using Elvatec.Content.Biomes;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// The game's flows of living things, played as a player does: a cast into the sea where the fish bite, the raven
    /// that lands with Hugin's tip, a monster looking for its enemies, goods hung on a drying rack.
    /// </summary>
    public class FlowLifeTests
    {
        /// <summary>Items and floats the game made during the test go again when the stage ends.</summary>
        private static void SweepLater(RulesStage stage)
        {
            stage.Later(() =>
            {
                foreach (FishingFloat line in FishingFloat.GetAllInstances().Where(f => f && f.GetOwner() == Me).ToList())
                    Object.DestroyImmediate(line.gameObject);
            });
            // The stage undoes in reverse order: the items go first, then the floats.
            Play.SweepLater(stage);
        }

        /// <summary>Keeps the game's random rolls as they were before the test.</summary>
        private static void KeepRandom(RulesStage stage, int seed)
        {
            Random.State state = Random.state;
            stage.Later(() => Random.state = state);
            Random.InitState(seed);
        }

        // ---- fishing ----

        [Fact]
        public void NjordsRodCastIntoTheSeaCatchesAFishAndTheNetMeadBringsMore()
        {
            using var stage = new RulesStage();
            KeepRandom(stage, 7);
            SweepLater(stage);
            // On the shore, five metres from the sea, looking out over it.
            Spot(stage, new Vector3(ZoneSystem.instance.m_coastX + 5f, 0f, 0f), Vector3.left);
            Skills.Skill fishing = Me.GetSkills().GetSkill(Skills.SkillType.Fishing);
            (float level, float practice) = (fishing.m_level, fishing.m_accumulator);
            stage.Later(() => (fishing.m_level, fishing.m_accumulator) = (level, practice));
            Inventory inventory = Me.GetInventory();
            List<ItemDrop.ItemData> had = inventory.GetAllItems().ToList();
            stage.Later(() =>
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => !had.Contains(i)).ToList())
                    inventory.RemoveItem(item);
            });

            // Rán's net mead drunk, Njord's rod in hand.
            ItemDrop.ItemData mead = Give(stage, "KM_MeadNetCatch");
            StatusEffect net = mead.m_shared.m_consumeStatusEffect;
            stage.Later(() => Me.GetSEMan().RemoveStatusEffect(net, true));
            Me.UseItem(null, mead, true);
            Assert.True(Me.GetSEMan().HaveStatusEffect(net.NameHash()), "Rán's net");
            ItemDrop.ItemData rod = Give(stage, NjordsRod.Rod);
            Hold(rod);

            // The cast: the rod's attack lets its projectile go from the eye along the look.
            Assert.True(Me.StartAttack(null, false));

            FishingFloat line = null;
            bool floated = false, njords = false, done = false;
            string bitten = null;
            for (int frame = 0; frame < 1200 && !done; frame++)
            {
                PlayerLoop.Step(0.1f);
                if (ReferenceEquals(line, null))
                    line = FishingFloat.GetAllInstances().FirstOrDefault(f => f && f.GetOwner() == Me);
                if (ReferenceEquals(line, null)) continue;
                done = !line;
                if (done) continue;
                floated |= line.IsInWater();
                njords |= NjordsRod.IsNjordFloat(line);
                if (line.GetCatch()) bitten = Utils.GetPrefabName(line.GetCatch().gameObject);
            }
            Assert.True(done, "the float is still out");
            Assert.True(njords, "Njord's rod casts its own float");
            Assert.True(floated, "the float never lay in the water");
            Assert.NotNull(bitten);

            // Landed: the fish that bit, and the net's extra ones of its kind.
            string name = ObjectDB.instance.GetItemPrefab(bitten).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int caught = inventory.GetAllItems().Where(i => !had.Contains(i) && i.m_shared.m_name == name).Sum(i => i.m_stack);
            Assert.True(caught > 1, caught + " fish");
            Assert.Equal(Patches.NetCatchCount(Me.GetSkillLevel(Skills.SkillType.Fishing)), caught);
        }

        // ---- the raven ----

        [Fact]
        public void HuginLandsOnANearClayOvenAndTellsItsTip()
        {
            using var stage = new RulesStage();
            string key = Hugin.Keys.ClayOven;
            Assert.True(Hugin.IsActive(key), "the clay oven has its perch");
            var heard = new List<string> { key };
            Hugin.Forget(Me, key);
            stage.Later(() => { foreach (string told in heard) Hugin.Forget(Me, told); });
            Vector3 spot = Spot(stage, new Vector3(7100f, 0f, 9000f), Vector3.forward);

            GameObject oven = Place(stage, "KM_piece_ClayOven", spot + Vector3.forward * 5f);
            GuidePoint perch = Hugin.FindPerch(oven, key);
            Assert.True(perch, "perch on the oven");

            // The raven comes; what else it has to tell first, the player hears out.
            Raven raven = null;
            for (int frame = 0; frame < 60; frame++)
            {
                PlayerLoop.Step(0.5f);
                raven = Object.FindObjectsByType<Raven>(FindObjectsSortMode.None).FirstOrDefault(r => r.IsSpawned());
                if (raven == null) continue;
                if (raven.m_currentText?.m_key == key) break;
                heard.Add(raven.m_currentText?.m_key);
                Me.Interact(raven.gameObject, false, false);
            }
            Assert.NotNull(raven);
            Assert.Equal(key, raven.m_currentText?.m_key);
            Assert.Equal(perch.transform.position, raven.transform.position);

            Me.Interact(raven.gameObject, false, false);
            Assert.True(Me.HaveSeenTutorial(key));
            Assert.True(Me.m_knownTexts.ContainsKey("$" + Hugin.Token(key, "label")));
            PlayerLoop.Step(0.5f);
            Assert.False(raven.IsSpawned());
            // Told once, it does not land there again.
            Seconds(3f, 0.5f);
            Assert.False(raven.IsSpawned() && raven.m_currentText?.m_key == key);
        }

        // ---- monsters ----

        [Fact]
        public void CarrionPasteHidesThePlayerFromTheDeadUntilItStrikes()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, new Vector3(7200f, 0f, 9000f), Vector3.forward);
            var foods = new List<Player.Food>(Me.GetFoods());
            stage.Later(() => { Me.GetFoods().Clear(); Me.GetFoods().AddRange(foods); });
            Me.GetFoods().Clear();

            MonsterAI draugr = Place(stage, "Draugr", spot + Vector3.forward * 6f).GetComponent<MonsterAI>();
            Character other = Place(stage, "Skeleton", spot + Vector3.right * 6f).GetComponent<Character>();
            ItemDrop.ItemData paste = Give(stage, Pantry.CarrionPaste);
            StatusEffect reek = paste.m_shared.m_consumeStatusEffect;
            stage.Later(() => Me.GetSEMan().RemoveStatusEffect(reek, true));
            Me.UseItem(null, paste, true);
            Assert.True(Me.GetSEMan().HaveStatusEffect(reek.NameHash()), "reek of the grave");

            // Within its view, the draugr takes the player for one of its own.
            Seconds(5f, 0.5f);
            Assert.Null(draugr.m_targetCreature);

            // Striking something ends it: on its next look the draugr goes for the player.
            var hit = new HitData { m_point = other.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_slash = 1f;
            hit.SetAttacker(Me);
            other.Damage(hit);
            Seconds(3f, 0.5f);
            Assert.Same(Me, draugr.m_targetCreature);
            Assert.True(draugr.IsAlerted());
        }

        // ---- hanging goods ----

        [Fact]
        public void FoodPutOnTheDryingRackHangsUnderItsHook()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, new Vector3(7300f, 0f, 9000f), Vector3.forward);
            Smokehouse.Way way = Smokehouse.Ways.First(w => w.Station == Smokehouse.Rack);
            CookingStation rack = Place(stage, Smokehouse.Rack, spot + Vector3.forward * 3f).GetComponent<CookingStation>();
            ItemDrop.ItemData food = Give(stage, way.From);
            // The player looks at the rack's body and uses the food on it.
            Vector3 look = Me.m_lookDir;
            stage.Later(() => Me.SetLookDir(look));
            Me.SetLookDir(rack.GetComponentsInChildren<Collider>().First(c => !c.isTrigger).bounds.center - Me.GetEyePoint());
            PlayerLoop.Step(0.02f);
            Assert.Same(rack, Me.GetHoverObject().GetComponentInParent<CookingStation>());

            Me.UseItem(null, food, false);
            PlayerLoop.Step(0.1f);
            Transform hook = rack.m_slots.FirstOrDefault(s => s.childCount > 0);
            Assert.NotNull(hook);
            Transform goods = hook.GetChild(0);
            Assert.Equal(way.From, goods.name);
            Assert.NotNull(goods.GetComponentInChildren<MeshRenderer>());
            Assert.NotNull(goods.GetComponent<HangingGoods.Hung>());
        }
    }
}
