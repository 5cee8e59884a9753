/*
 * Places game and plug-in pieces and uses items on them the way a player would, then checks the
 * frith rite at a fire pit, a hunter cauldron borrowing its level from a nearby cauldron, and
 * smokehouse output. Each test reads as a short script: Give puts items into the inventory, LookAt
 * aims at a target, Held fetches the item to use, and Seconds lets time pass. Anything a test
 * leaves in the world or on the player is undone through stage.Later.
 */
using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// Jobs that rest on what the game's pieces carry (fuel, station extensions), played as a player does: pieces placed
    /// from ZNetScene, items used on what the player looks at, frames passing.
    /// </summary>
    public class GameDataPiecesTests
    {
        [Fact]
        public void AmberBurntAtAFedFirePitGivesTheFrith()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9600f);
            SEMan seman = Me.GetSEMan();
            // The frith status is removed both before and after the test, so a frith left from
            // elsewhere cannot make the assert pass.
            int frith = Rites.FrithId(LootTier.Meadows).GetStableHashCode();
            seman.RemoveStatusEffect(frith, true);
            stage.Later(() => seman.RemoveStatusEffect(frith, true));

            Fireplace fire = Place(stage, "fire_pit", spot + Vector3.forward * 3f).GetComponent<Fireplace>();
            Give(stage, "Wood", 2);
            // Exactly the amount the Amber gift asks for is given, so an inventory count of zero
            // at the end shows it was all taken.
            Give(stage, "Amber", Rites.GiftOf("Amber").Amount);
            LookAt(stage, fire.gameObject);
            Me.UseItem(null, Held("Wood"), false);
            Me.UseItem(null, Held("Wood"), false);
            // A minute on, the fed fire still burns.
            Seconds(60);
            // The burn is checked before the amber goes in, so the rite is tested at a fire that
            // is still lit after a minute.
            Assert.True(fire.IsBurning());

            Me.UseItem(null, Held("Amber"), false);
            Assert.True(seman.HaveStatusEffect(frith));
            Assert.Equal(0, Me.GetInventory().CountItems(GameItem("Amber").m_itemData.m_shared.m_name));
        }

        [Fact]
        public void AHunterCauldronBesideACauldronWithOneExtensionIsLevelTwo()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9700f);
            CraftingStation hunter = Place(stage, "KM_piece_HunterCauldron", spot).GetComponent<CraftingStation>();
            // Standing alone, the hunter cauldron is at level one.
            Assert.Equal(1, hunter.GetLevel());
            Vector3 cauldron = spot + new Vector3(4f, 0f, 0f);
            GameObject vanilla = Place(stage, "piece_cauldron", cauldron);
            Place(stage, "cauldron_ext1_spice", cauldron + Vector3.forward * 2f);
            // A game cauldron four metres away with one spice extension two metres from it lifts
            // the hunter cauldron to level two.
            Assert.Equal(2, hunter.GetLevel());

            // A cauldron beyond the borrowing range lends nothing.
            vanilla.transform.position = spot + new Vector3(Kitchen.BorrowRange + 2f, 0f, 0f);
            // Moving the cauldron to BorrowRange plus two metres along x puts it just out of
            // range, so the level drops back to one.
            Assert.Equal(1, hunter.GetLevel());
        }

        [Fact]
        public void WoodFedToTheSmokehouseSmokesABoarBellyIntoBacon()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 9800f);
            // First throws unless the smokehouse has a way from KM_BoarBelly.
            Smokehouse.Way way = Smokehouse.Ways.First(w => w.Station == Smokehouse.House && w.From == "KM_BoarBelly");
            // Its front, with the handles, faces the player.
            CookingStation house = Place(stage, Smokehouse.House, spot - Vector3.forward * 3f).GetComponent<CookingStation>();
            // Wood for a little longer than the smoking takes.
            int wood = Mathf.CeilToInt(way.Seconds / Smokehouse.SecondsPerWood) + 1;
            // One wood more than the smoking needs: for example, 100 seconds at 30 seconds per
            // wood rounds up to 4, plus 1 gives 5.
            Give(stage, "Wood", wood);
            Give(stage, way.From, 1);

            LookAt(stage, house.m_addFuelSwitch.gameObject);
            // Each use feeds a single wood through the fuel switch the player is looking at.
            for (int i = 0; i < wood; i++) Me.UseItem(null, Held("Wood"), false);
            LookAt(stage, house.m_addFoodSwitch.gameObject);
            Me.UseItem(null, Held(way.From), false);
            // A count of zero shows the belly went onto the smokehouse and is no longer in the
            // inventory.
            Assert.Equal(0, Me.GetInventory().CountItems(GameItem(way.From).m_itemData.m_shared.m_name));

            // The smoking time rounded up plus five seconds of slack.
            Seconds(Mathf.CeilToInt(way.Seconds) + 5);
            // Drops that already exist are noted, so only drops made by taking from the house are
            // counted.
            var seen = new HashSet<ItemDrop>(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            Me.Interact(house.m_addFoodSwitch.gameObject, false, false);
            List<ItemDrop> made = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => !seen.Contains(d) && Utils.GetPrefabName(d.gameObject) == way.To).ToList();
            made.ForEach(d => stage.Later(() => { if (d) Object.DestroyImmediate(d.gameObject); }));
            // The stacks of the new drops must add up to the way's Yield.
            Assert.Equal(way.Yield, made.Sum(d => d.m_itemData.m_stack));
        }
    }
}
