using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Elvatec.Tests
{
    /// <summary>
    /// The jobs that hang on a player's swing (Humanoid.StartAttack, its hit a frame later) and on picking up what lies
    /// near: the glass sword wears out and shatters, a forged pickaxe tires less and shatters a vein, an axe fells a tree
    /// whose wood the player picks up, Gusir's bow gives arrows back.
    /// </summary>
    public class FlowCombatTests
    {
        private static Player Me => Player.m_localPlayer;

        /// <summary>Moves the local player to an empty spot of the test's own, looking along +z (both back afterwards).</summary>
        private static Vector3 Spot(RulesStage stage, float x)
        {
            Vector3 before = Me.transform.position;
            Vector3 look = Me.m_lookDir;
            stage.Later(() =>
            {
                Me.transform.position = before;
                Me.SetLookDir(look);
            });
            var spot = new Vector3(x, before.y, 7600f);
            Me.transform.position = spot;
            Me.SetLookDir(Vector3.forward);
            // A while to catch breath after what the tests before did.
            PlayerLoop.Step(10f);
            return spot;
        }

        /// <summary>An instance of a prefab the game knows (ZNetScene), destroyed when the stage ends.</summary>
        private static GameObject Place(RulesStage stage, string prefab, Vector3 at)
        {
            GameObject template = ZNetScene.instance.GetPrefab(prefab);
            Assert.True(template, prefab + " is not in ZNetScene");
            GameObject go = Object.Instantiate(template, at, Quaternion.identity);
            stage.Later(() => { if (go) Object.DestroyImmediate(go); });
            return go;
        }

        /// <summary>Whatever the test leaves around the point (logs, stumps, drops, effects) goes when the stage ends.</summary>
        private static void CleanUpAround(RulesStage stage, Vector3 center, float radius)
        {
            var before = new HashSet<Transform>(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None));
            stage.Later(() =>
            {
                foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (t && t.parent == null && !before.Contains(t) && Vector3.Distance(t.position, center) < radius)
                        Object.DestroyImmediate(t.gameObject);
            });
        }

        /// <summary>Items of the kind put into the player's inventory; taken off and out again when the stage ends.</summary>
        private static ItemDrop.ItemData Give(RulesStage stage, string id, int stack = 1, int quality = 1)
        {
            ItemDrop.ItemData item = Me.GetInventory().AddItem(id, stack, quality, 0, 0L, string.Empty);
            Assert.NotNull(item);
            string name = item.m_shared.m_name;
            int had = Count(name) - stack;
            stage.Later(() =>
            {
                Me.UnequipItem(item, false);
                int extra = Count(name) - had;
                if (extra > 0) Me.GetInventory().RemoveItem(name, extra);
            });
            return item;
        }

        private static int Count(string name) => Me.GetInventory().CountItems(name);

        /// <summary>Takes up the item and holds it, as a player does from the inventory.</summary>
        private static void Hold(ItemDrop.ItemData item)
        {
            Me.UseItem(null, item, true);
            Assert.Same(item, Me.GetCurrentWeapon());
        }

        private static string NameOf(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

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
