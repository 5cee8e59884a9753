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
    /// The game's tools, weapons and rocks carry what the plug-in reads: a pickaxe's hit mines a Leviathan, a forge tool
    /// cloned from a game axe is an axe, Njord's rod (cloned from the game's rod) is held and blesses a catch.
    /// </summary>
    public class GameDataToolsTests
    {
        [Fact]
        public void MiningALeviathanWithAPickaxeTurnsUpItsFinds()
        {
            using var stage = new RulesStage();
            Random.State state = Random.state;
            stage.Later(() => Random.state = state);
            Vector3 spot = Spot(stage, 9400f);
            SweepLater(stage);
            ItemDrop.ItemData pickaxe = Give(stage, "PickaxeIron");
            Hold(pickaxe);
            var finds = new HashSet<string>(ContentLoader.MineDrops.Where(d => d.Source == "Leviathan").Select(d => d.Item));
            Assert.NotEmpty(finds);

            // Each Leviathan is mined out blow by blow; the finds roll with every broken area, so a few beasts are enough.
            var found = new List<string>();
            var chitin = 0;
            for (int seed = 1; seed <= 5 && found.Count == 0; seed++)
            {
                Random.InitState(seed);
                Vector3 at = spot + Vector3.forward * 6f;
                MineRock rock = Place(stage, "Leviathan", at).GetComponent<MineRock>();
                Assert.NotEmpty(rock.m_hitAreas);
                foreach (Collider area in rock.m_hitAreas)
                    for (int blow = 0; blow < 50 && area.gameObject.activeInHierarchy; blow++)
                        rock.Damage(Blow(pickaxe, area, Vector3.down));
                Assert.True(rock.m_hitAreas.All(a => !a.gameObject.activeInHierarchy), "the Leviathan is not mined out");

                List<ItemDrop> near = ItemDrop.s_instances.Where(d => d && Vector3.Distance(d.transform.position, at) < 8f).ToList();
                found.AddRange(near.Select(d => Utils.GetPrefabName(d.gameObject)).Where(finds.Contains));
                chitin += near.Count(d => Utils.GetPrefabName(d.gameObject) == "Chitin");
                foreach (ItemDrop drop in near)
                    Object.DestroyImmediate(drop.gameObject);
            }
            Assert.True(chitin > 0, "the Leviathan gave none of its own drops");
            Assert.NotEmpty(found);
        }

        [Fact]
        public void TheFlametalFellingAxeIsHeldAsAnAxeStrongEnoughForAPlumTree()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9450f);
            ItemDrop.ItemData axe = Give(stage, Forge.AxeFlametal);
            Hold(axe);
            // Held in the right hand, the player's data names it, as the forge's yield reads it.
            Assert.Equal(Forge.AxeFlametal.GetStableHashCode(), Me.m_nview.GetZDO().GetInt(ZDOVars.s_rightItem, 0));

            // A grown plum tree tells an axe of high enough tier that it can be felled (an axe that does not chop, or a
            // tool of another skill, gets no line; one of too low a tier is told the wood is too hard).
            OrchardWood plum = Orchard.Woods.Single(w => w.Key == "Plum");
            Assert.True(Forge.Get(Forge.AxeFlametal).ToolTier >= plum.ToolTier);
            Pickable tree = Place(stage, plum.Tree, spot + Vector3.forward * 4f).GetComponent<Pickable>();
            string hover = tree.GetHoverText();
            Assert.Contains(Localization.instance.Localize("$km_orchard_fell"), hover);
            Assert.DoesNotContain(Localization.instance.Localize("$km_orchard_toohard"), hover);
        }

        [Fact]
        public void NjordsRodIsHeldAndBlessesSomeOfItsCatches()
        {
            using var stage = new RulesStage();
            Random.State state = Random.state;
            stage.Later(() => Random.state = state);
            Vector3 spot = Spot(stage, 9500f);
            SweepLater(stage);
            Skills.Skill fishing = Me.GetSkills().GetSkill(Skills.SkillType.Fishing);
            (float level, float practice) = (fishing.m_level, fishing.m_accumulator);
            stage.Later(() => (fishing.m_level, fishing.m_accumulator) = (level, practice));
            Inventory inventory = Me.GetInventory();
            string fishName = ObjectDB.instance.GetItemPrefab("Fish1").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            List<ItemDrop.ItemData> Caught() => inventory.GetAllItems().Where(i => i.m_shared.m_name == fishName).ToList();
            List<ItemDrop.ItemData> had = Caught();
            stage.Later(() =>
            {
                foreach (ItemDrop.ItemData extra in Caught().Where(i => !had.Contains(i)).ToList())
                    inventory.RemoveItem(extra);
            });

            ItemDrop.ItemData rod = Give(stage, NjordsRod.Rod);
            Hold(rod);
            Assert.True(Me.GetSEMan().HaveStatusEffect(NjordsRod.RodEffect.GetStableHashCode()), "Njord's favour while held");

            // The fish is landed (the cast, the float and the bite are not there yet). A roll below the blessing chance
            // raises the catch one quality level; a roll above the storm chance never does, whatever the weather.
            int blessed = 0, plain = 0;
            for (int seed = 1; seed <= 40; seed++)
            {
                Random.InitState(seed);
                float roll = Random.value;
                if (roll >= NjordsRod.BlessingChance && roll < NjordsRod.StormBlessingChance)
                    continue;
                Fish fish = Place(stage, "Fish1", spot + Vector3.forward * 5f).GetComponent<Fish>();
                Random.InitState(seed);
                FishingFloat.Catch(fish, Me);
                ItemDrop.ItemData caught = Assert.Single(Caught(), i => !had.Contains(i));
                Assert.Equal(roll < NjordsRod.BlessingChance ? 2 : 1, caught.m_quality);
                if (caught.m_quality > 1) blessed++; else plain++;
                inventory.RemoveItem(caught);
            }
            Assert.True(blessed > 0 && plain > 0, $"{blessed} blessed, {plain} plain");
        }
    }
}
