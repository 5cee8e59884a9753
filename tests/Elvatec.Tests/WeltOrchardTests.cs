using System.Collections.Generic;
using System.Linq;
using Elvatec.Content;
using UnityEngine;
using Xunit;
using static Elvatec.Tests.Play;

namespace Elvatec.Tests
{
    /// <summary>
    /// Jobs of the orchard and its hidden things that the world test checks, reached as a player does: an orchard tree
    /// takes only an axe, the hammer's build menu shows each orchard wood in a tab of its own, a boar struck down with
    /// the cook's ladle drops its meat cooked.
    /// </summary>
    public class WeltOrchardTests
    {
        /// <summary>Moves the local player to an empty spot of the test's own, looking along +z (both back afterwards).</summary>
        private static Vector3 Spot(RulesStage stage, float x) => SpotLookingAhead(stage, x, 7900f);

        /// <summary>Items of the kind put into the player's inventory; taken off and out again when the stage ends.</summary>
        private static ItemDrop.ItemData Give(RulesStage stage, string id, int stack = 1) => GiveMore(stage, id, stack);

        /// <summary>What the player carries of the item is as before when the stage ends.</summary>
        private static void CarriedAsBefore(RulesStage stage, string name)
        {
            int had = Count(name);
            stage.Later(() =>
            {
                if (Count(name) > had) Me.GetInventory().RemoveItem(name, Count(name) - had);
            });
        }

        [Fact]
        public void AClubGlancesOffAGrownOrchardTreeWhileAnAxeFellsIt()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 7100f);
            CleanUpAround(stage, spot, 20f);
            OrchardWood wood = Orchard.Woods.First(w => w.ToolTier == 0);
            GameObject tree = Place(stage, wood.Tree, spot + Vector3.forward * 1.2f);
            Example.Program.Steps(2);
            Assert.True(tree.GetComponent<OrchardTree>().IsMature());

            // Clubbed, the wild grown tree takes no harm.
            Me.UseItem(null, Give(stage, "Club"), true);
            for (int swing = 0; swing < 3; swing++)
            {
                Assert.True(Me.StartAttack(null, false));
                PlayerLoop.Step(2f);
            }
            Assert.True(tree);
            ZDO zdo = tree.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(wood.Health, zdo.GetFloat(ZDOVars.s_health, wood.Health));

            // An axe fells it.
            Me.UseItem(null, Give(stage, "AxeIron"), true);
            for (int swing = 0; swing < 10 && tree; swing++)
            {
                Assert.True(Me.StartAttack(null, false));
                PlayerLoop.Step(2f);
            }
            Assert.False(tree);
        }

        [Fact]
        public void WithTheHammerInHandTheAppleWoodPiecesShowInTheirOwnTabOnceAppleWoodIsFound()
        {
            using var stage = new RulesStage();
            OrchardWood apple = Orchard.Woods.First(w => w.Key == "Apple");
            string floor = OrchardBuild.Id(apple, "Floor");
            ItemDrop.ItemData hammer = Give(stage, "Hammer");
            PieceTable table = hammer.m_shared.m_buildPieces;
            List<Piece> applePieces = table.m_pieces.Where(p => p).Select(p => p.GetComponent<Piece>())
                .Where(p => p && p.m_resources.Any(r => r.m_resItem && r.m_resItem.name == apple.Item)).ToList();
            KnownAsBefore(stage);
            Me.m_knownRecipes.ExceptWith(applePieces.Select(p => p.m_name));
            Me.m_knownMaterial.Remove(NameOf(apple.Item));
            Give(stage, "Wood", 10);

            // Taken in hand, the hammer is what the player builds from; the apple pieces are not known yet.
            Me.UseItem(null, hammer, true);
            Assert.Same(table, Me.m_buildPieces);
            Assert.DoesNotContain(table.m_availablePieces, p => p.name == floor);

            // Apple wood in the pack: its pieces become known and the build menu shows them under the apple wood's tab.
            Give(stage, apple.Item, 10);
            Hud.instance.TogglePieceSelection();
            stage.Later(Hud.HidePieceSelection);
            BuildMenu menu = Hud.instance.m_buildUi;
            PieceList list = menu.m_pieceLists[menu.m_currentPieceList];
            int tab = Enumerable.Range(0, list.TagCount).Single(i => list.GetTagDisplayName(i) == OrchardBuild.Category(apple));
            var shown = new List<Piece>();
            list.GetAvailablePiecesWithTag(list.GetTagIdByIndex(tab), table, shown);
            Assert.Contains(shown, p => p.name == floor);
            Assert.All(shown.Where(p => !p.m_repairPiece && !p.m_removePiece), p => Assert.Contains(applePieces, a => a == p));

            // Put away, it no longer is.
            Me.UseItem(null, hammer, true);
            Assert.Null(Me.m_buildPieces);
        }

        [Fact]
        public void ABoarStruckDownWithTheCooksLadleDropsItsMeatCooked()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 7200f);
            CleanUpAround(stage, spot, 10f);
            string raw = NameOf("RawMeat"), cooked = NameOf("CookedMeat");
            int Got(string name) => Count(name) + ItemDrop.s_instances
                .Where(d => d && d.m_itemData.m_shared.m_name == name && Vector3.Distance(d.transform.position, spot) < 6f)
                .Sum(d => d.m_itemData.m_stack);
            CarriedAsBefore(stage, raw);
            CarriedAsBefore(stage, cooked);
            int rawBefore = Got(raw), cookedBefore = Got(cooked);

            // Struck down with a club, a boar drops raw meat.
            Me.UseItem(null, Give(stage, "Club"), true);
            Character boar = Place(stage, "Boar", spot + Vector3.forward * 1.2f).GetComponent<Character>();
            for (int swing = 0; swing < 5 && boar && !boar.IsDead(); swing++)
            {
                Assert.True(Me.StartAttack(null, false));
                PlayerLoop.Step(2f);
            }
            Assert.True(!boar || boar.IsDead());
            Assert.True(Got(raw) > rawBefore, "no raw meat");
            Assert.Equal(cookedBefore, Got(cooked));
            rawBefore = Got(raw);

            // Struck down with the ladle, the next one drops it cooked.
            Me.UseItem(null, Give(stage, Mysteries.Ladle), true);
            boar = Place(stage, "Boar", spot + Vector3.forward * 1.2f).GetComponent<Character>();
            for (int swing = 0; swing < 5 && boar && !boar.IsDead(); swing++)
            {
                Assert.True(Me.StartAttack(null, false));
                PlayerLoop.Step(2f);
            }
            Assert.True(!boar || boar.IsDead());
            Assert.True(Got(cooked) > cookedBefore, "no cooked meat");
            Assert.Equal(rawBefore, Got(raw));
        }
    }
}
