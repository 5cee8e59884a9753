/*
 * Checks Patches.OfferVisible, which decides from an offer definition and a player whether a
 * trader shows that offer. It tests one condition at a time: boss keys, month, cooking skill,
 * known material, inventory rows and a one-time purchase key. A RulesStage supplies the object
 * database, the player and an added item, and undoes the addition when disposed. Each step changes
 * the player or a global key that the next assertions read, so the steps must run in this order.
 */
using System;
using Elvatec.Content;
using Xunit;

namespace Elvatec.Tests
{
    /// <summary>Which of the plug-in's offers a trader shows to a player.</summary>
    public class RulesTraderTests
    {
        [Fact]
        public void AnOfferShowsOnlyWhileItsKeysMonthSkillKnowledgeRowsAndPurchaseAllowIt()
        {
            using var stage = new RulesStage();
            ObjectDB db = stage.Db();
            Player player = stage.Make<Player>("rules trader player");
            ItemDrop ware = stage.Item("RulesWare");
            db.m_items.Add(ware.gameObject);
            // Registers the removal, so the shared database is left as it was found when the stage
            // is disposed.
            stage.Later(() => db.m_items.Remove(ware.gameObject));
            stage.GlobalKey("rules_boss", false);
            stage.GlobalKey("rules_later", false);

            Assert.True(Patches.OfferVisible(new TraderOfferDef { Trader = "Haldor", Item = "RulesWare" }, player));
            // With a null player and no trader, the offer is hidden.
            Assert.False(Patches.OfferVisible(new TraderOfferDef { Item = "RulesWare" }, null));

            // Shown only once rules_boss is set, and only until rules_later is set.
            var keyed = new TraderOfferDef { Item = "RulesWare", RequiredKey = "rules_boss", HiddenWithKey = "rules_later" };
            Assert.False(Patches.OfferVisible(keyed, player));
            stage.GlobalKey("rules_boss", true);
            Assert.True(Patches.OfferVisible(keyed, player));
            stage.GlobalKey("rules_later", true);
            Assert.False(Patches.OfferVisible(keyed, player));

            // Seasonal offers only in their month (unless the seasonal setting says always).
            int month = DateTime.Now.Month;
            Assert.True(Patches.OfferVisible(new TraderOfferDef { Item = "RulesWare", Month = month }, player));
            // month % 12 + 1 is the next month, wrapping 12 round to 1.
            if (!ContentLoader.SeasonalAlways)
                Assert.False(Patches.OfferVisible(new TraderOfferDef { Item = "RulesWare", Month = month % 12 + 1 }, player));

            var cook = new TraderOfferDef { Item = "RulesWare", MinCooking = 20 };
            // The skill must reach MinCooking: 19 hides the offer and 20 shows it.
            player.GetSkills().GetSkill(Skills.SkillType.Cooking).m_level = 19f;
            Assert.False(Patches.OfferVisible(cook, player));
            player.GetSkills().GetSkill(Skills.SkillType.Cooking).m_level = 20f;
            Assert.True(Patches.OfferVisible(cook, player));

            var known = new TraderOfferDef { Item = "RulesWare", Known = true };
            Assert.False(Patches.OfferVisible(known, player));
            // An id with no item in the database is never shown as known.
            Assert.False(Patches.OfferVisible(new TraderOfferDef { Item = "RulesNoSuchWare", Known = true }, player));
            // Known offers compare against the item's shared name, not its id.
            player.m_knownMaterial.Add(ware.m_itemData.m_shared.m_name);
            Assert.True(Patches.OfferVisible(known, player));

            // Pockets never take the inventory past nine rows.
            player.AddUniqueKeyValue("invrows", "7");
            // 7 stored rows plus 2 reaches nine and shows; plus 3 would make ten and hides.
            Assert.True(Patches.OfferVisible(new TraderOfferDef { Item = "RulesWare", AddRows = 2 }, player));
            Assert.False(Patches.OfferVisible(new TraderOfferDef { Item = "RulesWare", AddRows = 3 }, player));
            player.RemoveUniqueKeyValue("invrows");
            // Without a stored row count, even one extra row is hidden.
            Assert.False(Patches.OfferVisible(new TraderOfferDef { Item = "RulesWare", AddRows = 1 }, player));

            var once = new TraderOfferDef { Item = "RulesWare", BuyKey = "rules_bought" };
            Assert.True(Patches.OfferVisible(once, player));
            // Once the purchase key is on the player, the offer is gone.
            player.AddUniqueKey("rules_bought");
            Assert.False(Patches.OfferVisible(once, player));
        }
    }
}
