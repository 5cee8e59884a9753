using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// The jobs that hang on a player's swing (Humanoid.StartAttack, its hit a frame later) and on picking up what lies
    /// near: the glass sword wears out and shatters, a forged pickaxe tires less and shatters a vein, an axe fells a tree
    /// whose wood the player picks up, Gusir's bow gives arrows back.
    /// </summary>
    public class FlowCombatTests
    {
        /// <summary>Moves the local player to an empty spot of the test's own, looking along +z (both back afterwards).</summary>
        private static Vector3 Spot(RulesStage stage, float x) => SpotLookingAhead(stage, x, 7600f);

        /// <summary>Items of the kind put into the player's inventory; taken off and out again when the stage ends.</summary>
        private static ItemDrop.ItemData Give(RulesStage stage, string id, int stack = 1, int quality = 1) =>
            GiveMore(stage, id, stack, quality);

        [Fact]
        public void AGlassSwordSwungUntilItsDurabilityIsGoneShattersInTheHand()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 7100f);
            CleanUpAround(stage, spot, 10f);
            ItemDrop.ItemData sword = Give(stage, Glass.Sword);
            Hold(sword);
            Assert.Equal(Glass.SwordDurability, sword.m_durability);
            int messages = Me.m_messageLog.Count;

            // Each swing lands a frame later and wears the blade by one; stamina comes back between the swings.
            int swings = 0;
            while (Me.GetInventory().ContainsItem(sword) && swings < 100)
            {
                Assert.True(Me.StartAttack(null, false), "swing " + (swings + 1));
                swings++;
                PlayerLoop.Step(2f);
            }

            // About thirty blows, then it is gone from hand and inventory, in crystal shards, with its message.
            Assert.Equal((int)Glass.SwordDurability, swings);
            Assert.Null(Me.GetRightItem());
            Assert.Equal(0, Count(sword.m_shared.m_name));
            Assert.Single(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None),
                t => t.parent == null && t.name.StartsWith("fx_crystal_destruction") && Vector3.Distance(t.position, spot) < 3f);
            Assert.Contains(new KeyValuePair<MessageHud.MessageType, string>(MessageHud.MessageType.Center, "$km_glass_shatter"),
                Me.m_messageLog.Skip(messages));
        }

        [Fact]
        public void AForgedPickaxeSwungAtAVeinTiresLessAndShattersTheNeighbouringParts()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 7200f);
            CleanUpAround(stage, spot, 15f);
            const int level = 11;
            ItemDrop.ItemData pick = Give(stage, Forge.PickaxeBloodgold, 1, level);
            Hold(pick);
            MineRock5 rock = Place(stage, "rock4_copper_frac", spot + Vector3.forward * 2f).GetComponent<MineRock5>();
            int parts = rock.m_hitAreas.Count;

            float stamina = Me.m_stamina;
            Assert.True(Me.StartAttack(null, false));
            float used = stamina - Me.m_stamina;
            Example.Program.Steps(1);

            // The swing costs the forge's share less than the pick's own attack stamina.
            float plain = pick.m_shared.m_attack.m_attackStamina;
            Assert.Equal(plain * (1f - Forge.Get(Forge.PickaxeBloodgold).StaminaSave(level)), used, 3);
            Assert.True(used < plain, $"{used} of {plain}");
            // The part struck breaks and so do its neighbours within the shatter radius; the far ones stay whole.
            int broken = rock.m_hitAreas.Count(a => a.m_health <= 0f);
            Assert.InRange(broken, 2, parts - 1);
        }

        [Fact]
        public void AnAxeFellsATreeAndThePlayerPicksUpItsWood()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 7300f);
            CleanUpAround(stage, spot, 20f);
            Hold(Give(stage, "AxeIron"));
            Vector3 at = spot + Vector3.forward * 1.2f;
            Place(stage, "Beech1", at);
            string wood = NameOf("Wood");
            int had = Count(wood);

            // Swung at until nothing of it stands: the tree, its log, the halves of the log, its stump.
            bool Stands() => new Component[0]
                .Concat(Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
                .Concat(Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
                .Concat(Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
                .Any(c => c && Vector3.Distance(c.transform.position, at) < 5f);
            for (int swing = 0; swing < 10 && Stands(); swing++)
            {
                Assert.True(Me.StartAttack(null, false));
                PlayerLoop.Step(2f);
            }
            Assert.False(Stands());

            // The player walks over the wood that lies about (once it has lain a moment): it goes into the inventory.
            PlayerLoop.Step(1f);
            List<ItemDrop> lying() => ItemDrop.s_instances
                .Where(d => d && d.m_itemData.m_shared.m_name == wood && Vector3.Distance(d.transform.position, at) < 8f).ToList();
            foreach (ItemDrop drop in lying())
            {
                if (!drop) continue;   // picked up on the way to another
                Me.transform.position = new Vector3(drop.transform.position.x, spot.y, drop.transform.position.z);
                Example.Program.Steps(1);
            }
            Assert.Empty(lying());
            Assert.True(Count(wood) > had, "no wood picked up");
        }

        [Fact]
        public void GusirsBowGivesSomeOfItsArrowsBack()
        {
            using var stage = new RulesStage();
            Random.State state = Random.state;
            stage.Later(() => Random.state = state);
            Random.InitState(7);
            Vector3 spot = Spot(stage, 7400f);
            CleanUpAround(stage, spot, 10f);
            Hold(Give(stage, Mysteries.GusirBow));
            string arrow = NameOf("ArrowWood");
            Give(stage, "ArrowWood", 40);
            int before = Count(arrow);

            const int shots = 20;
            for (int i = 0; i < shots; i++)
            {
                Assert.True(Me.StartAttack(null, false), "shot " + (i + 1));
                PlayerLoop.Step(3f);
            }

            // Each shot takes an arrow; about two in five come back to the quiver.
            int back = Count(arrow) - (before - shots);
            Assert.InRange(back, 1, shots - 1);
        }
    }
}
