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
    /// What a player reaches only by aiming, hovering or picking up: treasure chests and caches to aim at, the raven to
    /// talk to, an item's tooltip in the inventory, the pieces of a build tool not in hand, the coins picked from a magpie
    /// nest. (The dump's asset names are checked with the dump itself, in <see cref="DevJobTests"/>.)
    /// </summary>
    public class FlowReachTests
    {
        /// <summary>The coins in a chest.</summary>
        private static int Coins(Container chest) =>
            chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == "Coins").Sum(i => i.m_stack);

        /// <summary>The player uses what it aims at (the use key); the screens close when the stage ends.</summary>
        private static void Use(RulesStage stage)
        {
            stage.Later(() => { if (InventoryGui.instance) InventoryGui.instance.Hide(); });
            Me.Interact(Me.GetHoverObject(), false, false);
        }

        [Fact]
        public void WithAndvarisMeadTheCoinsOfAnOpenedTreasureChestDouble()
        {
            using var stage = new RulesStage();
            Vector3 spot = SpotLookingAhead(stage, 2000f, -15000f);
            CleanUpAround(stage, spot, 30f);
            stage.Later(() => Me.GetSEMan().RemoveStatusEffect(HuntMeads.Andvari.GetStableHashCode(), true));
            Me.UseItem(Me.GetInventory(), GiveMore(stage, "KM_MeadAndvari"), true);
            Assert.True(Me.GetSEMan().HaveStatusEffect(HuntMeads.Andvari));

            // A chest that rolled coins (the others go again).
            Container chest = null;
            for (int tries = 0; tries < 20 && !chest; tries++)
            {
                chest = Place(stage, "TreasureChest_meadows", spot + Vector3.forward * 2f).GetComponent<Container>();
                if (Coins(chest) == 0) Object.DestroyImmediate(chest.gameObject);
            }
            Assert.True(chest, "no chest with coins");
            int coins = Coins(chest);

            LookAt(stage, chest.gameObject);
            Assert.Same(chest, Me.GetHoverObject().GetComponentInParent<Container>());
            Use(stage);
            Assert.Equal(2 * coins, Coins(chest));
        }

        [Fact]
        public void AimingAtACacheShowsItsHint()
        {
            using var stage = new RulesStage();
            Vector3 spot = SpotLookingAhead(stage, 2500f, -14500f);
            CleanUpAround(stage, spot, 30f);
            CacheDef def = LootTables.Caches.First(c => c.Biome == Heightmap.Biome.Meadows);
            GameObject cache = Place(stage, def.Id, spot + Vector3.forward * 2f);

            LookAt(stage, cache);
            Assert.Contains(def.HintEn, Hud.instance.m_hoverText);
        }

        [Fact]
        public void TalkingToTheLandedRavenTellsItsTip()
        {
            using var stage = new RulesStage();
            string key = Hugin.Keys.Welcome;
            Assert.True(Hugin.IsActive(key));
            var heard = new List<string> { key };
            Hugin.Forget(Me, key);
            stage.Later(() => { foreach (string told in heard) Hugin.Forget(Me, told); });
            Vector3 spot = SpotLookingAhead(stage, 3000f, -14000f);
            CleanUpAround(stage, spot, 30f);
            // Something of the mod in the pack: Hugin has his welcome to tell.
            GiveMore(stage, "KM_MeadAndvari");

            // The raven lands in front of the player; what else it has to tell first, the player hears out.
            Raven raven = null;
            for (int frame = 0; frame < 40; frame++)
            {
                PlayerLoop.Step(0.5f);
                raven = Object.FindObjectsByType<Raven>(FindObjectsSortMode.None).FirstOrDefault(r => r.IsSpawned());
                if (raven == null) continue;
                LookAt(stage, raven.gameObject);
                Assert.Same(raven, Me.GetHoverObject().GetComponentInParent<Raven>());
                if (raven.m_currentText?.m_key == key) break;
                heard.Add(raven.m_currentText?.m_key);
                Use(stage);
            }
            Assert.Equal(key, raven?.m_currentText?.m_key);

            Use(stage);
            Assert.True(Me.HaveSeenTutorial(key));
            Assert.True(Me.m_knownTexts.ContainsKey("$" + Hugin.Token(key, "label")));
        }

        [Fact]
        public void HoveringATopLevelForgedPickaxeInTheInventoryShowsTheForgeCanDoNoMore()
        {
            using var stage = new RulesStage();
            ForgeTool tool = Forge.Tools.First(t => t.Kind == ForgeKind.Pickaxe);
            ItemDrop.ItemData pickaxe = GiveMore(stage, tool.Id, 1, Forge.MaxLevel);

            // The inventory open, the pointer on the pickaxe's slot.
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            stage.Later(gui.Hide);
            gui.OnHoverSlot(pickaxe.m_gridPos.x, pickaxe.m_gridPos.y);
            Assert.Equal(Localization.instance.Localize(pickaxe.m_shared.m_name), gui.m_tooltipTopic);
            Assert.Contains(Localization.instance.Localize("$km_forge_max"), gui.m_tooltipText);
        }

        [Fact]
        public void AppleWoodPickedUpWithAnAxeInHandMakesTheHammersAppleWoodPiecesKnown()
        {
            using var stage = new RulesStage();
            Vector3 spot = SpotLookingAhead(stage, 3500f, -13500f);
            SweepLater(stage);
            OrchardWood apple = Orchard.Woods.First(w => w.Key == "Apple");
            PieceTable hammer = Give(stage, "Hammer").m_shared.m_buildPieces;
            // The hammer's pieces that take apple wood and, besides, only what the player knows already.
            List<string> applePieces = hammer.m_pieces.Select(p => p.GetComponent<Piece>())
                .Where(p => p && p.m_resources.Any(r => r.m_resItem.name == apple.Item)
                    && p.m_resources.All(r => r.m_resItem.name == apple.Item || Me.IsMaterialKnown(r.m_resItem.m_itemData.m_shared.m_name)))
                .Select(p => p.m_name).ToList();
            Assert.NotEmpty(applePieces);

            // The player has not found apple wood yet (what it knew comes back after).
            KnownAsBefore(stage);
            ClearFromInventory(stage, apple.Item);
            Me.m_knownRecipes.ExceptWith(applePieces);
            Me.m_knownMaterial.Remove(NameOf(apple.Item));

            // The axe in hand, apple wood lying at the player's feet is picked up.
            Hold(Give(stage, "AxeIron"));
            Place(stage, apple.Item, spot + Vector3.forward * 0.5f);
            Seconds(2f);
            Assert.Equal(1, Count(NameOf(apple.Item)));
            Assert.All(applePieces, p => Assert.True(Me.IsRecipeKnown(p), p));
        }

        [Fact]
        public void AMagpieNestsCoinsFallAsOneStack()
        {
            using var stage = new RulesStage();
            Vector3 spot = Spot(stage, 4000f, -13000f);
            SweepLater(stage);
            LootEntry coins = LootTables.NestShinies.Single(e => e.Item == "Coins");

            // Nests are picked until one gives coins (a shiny comes with 35 %, coins are half of the shinies).
            List<ItemDrop> fell = new List<ItemDrop>();
            for (int nests = 0; nests < 80 && fell.Count == 0; nests++)
            {
                var before = new HashSet<ItemDrop>(ItemDrop.s_instances);
                GameObject nest = Place(stage, "KM_MagpieNest", spot + Vector3.forward);
                Me.Interact(nest, false, false);
                Assert.True(nest.GetComponent<Pickable>().GetPicked());
                fell = ItemDrop.s_instances.Where(d => d && !before.Contains(d) && Utils.GetPrefabName(d.gameObject) == coins.Item).ToList();
                Object.DestroyImmediate(nest);
            }
            ItemDrop stack = Assert.Single(fell);
            Assert.InRange(stack.m_itemData.m_stack, coins.Min, coins.Max);
        }
    }
}
