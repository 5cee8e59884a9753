/*
 * Declares everything the trader Hildir brings as one ContentSet: buffs, foods and ingredients,
 * wearables, two seed-pouch plants, a feast, trader offers, hand-in requests and idle talk. The
 * entries link to each other by id strings. Foods name their buffs and doughs, wearables name
 * their equip and set buffs, and offers and requests name items. The private key constants tie
 * each request to the offers it opens, because the request's SetsKey and those offers' RequiredKey
 * use the same constant. The With helper is the only logic; the rest is data, built once when the
 * static field is first initialized.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elvatec.Content.Biomes
{
    /// <summary>
    /// Internal and static, so it is visible only inside this assembly and is never instantiated.
    /// Other code reaches the content through the public Set field and the two public constants.
    /// </summary>
    internal static class Hildir
    {
        /// <summary>
        /// Set name carried by both the Cook's smock and the Cook's dress, each with SetSize 2 and
        /// SetBuff FamilySetBuff. It is public, unlike the keys below, so code outside this class
        /// can name the same set.
        /// </summary>
        public const string FamilySet = "km_familybusiness";
        /// <summary>
        /// Id of the set buff. It is defined in Buffs with Cooking +10 and a 1.10 stamina
        /// regeneration multiplier, and it is named as SetBuff on both linen wearables. Changing
        /// the string in one place is enough, because both uses go through this constant.
        /// </summary>
        public const string FamilySetBuff = "KM_SE_FamilyBusiness";
        /// <summary>
        /// Used both as the content set's Name and as the Trader on every Hildir offer, request and
        /// talk line. The Haldor entries pass their trader as a literal string instead.
        /// </summary>
        private const string Trader = "Hildir";
        /// <summary>
        /// Set by handing KM_AppleCake to Hildir. It is required by the smock and dress offers,
        /// which cost 350 each.
        /// </summary>
        private const string KeyAppleCake = "km_hildir_applecake";
        /// <summary>
        /// Set by handing in KM_Hallongrottor. It gates five ingredient offers: 10 almonds for 60,
        /// 10 raisins for 50, 10 rice for 80, 5 glögg spice for 90 and 5 cardamom for 60.
        /// </summary>
        private const string KeySweetTooth = "km_hildir_sweettooth";
        /// <summary>
        /// Set by handing in KM_LeviathanPearl. It gates only the smaller saffron offer (3 for
        /// 120). The December offer of 6 for 180 has no RequiredKey, so it does not depend on this
        /// key.
        /// </summary>
        private const string KeyPearl = "km_hildir_pearl";
        /// <summary>
        /// Set by handing in KM_Lussekatt. It gates the Hallon tunic and the Blåbär dress, both
        /// priced at 550.
        /// </summary>
        private const string KeyLucia = "km_hildir_lucia";
        /// <summary>
        /// Set by either of two requests, the KM_FeastNorth_Material and KM_FeastYule_Material
        /// hand-ins. Both also give KM_BespokeCloak under the shared RewardOnceKey km_hildir_cloak.
        /// The cloak offer at 600 needs this key and carries a separate BuyKey.
        /// </summary>
        private const string KeyFeast = "km_hildir_feast";
        /// <summary>
        /// Set by handing in KM_LoxLick. It gates 5 berry cuttings for 80. The request itself also
        /// rewards 2 cuttings under RewardOnceKey km_hildir_cuttings, and a DialogAgainEn line is
        /// given for repeat hand-ins.
        /// </summary>
        private const string KeyLoxTreat = "km_hildir_loxtreat";
        /// <summary>
        /// Set by showing KM_Surstromming with Removes = false. It gates the silk ribbon for 25.
        /// Ribbon plus surströmming is the recipe for KM_GiftForHaldor, which Haldor's request
        /// turns into 100 coins under RewardOnceKey km_haldor_gift.
        /// </summary>
        private const string KeyStench = "km_hildir_stench";

        /// <summary>
        /// Runs change on buff and returns that same buff. This lets fields set outside the
        /// Make.Buff call be filled in inline inside the Buffs array initializer. Here it sets
        /// BlockStatus to Cold and Freezing on Lucia's light, and TrophyChance 2 on the almond
        /// buff.
        /// </summary>
        private static BuffDef With(BuffDef buff, System.Action<BuffDef> change)
        {
            // The change runs before the return, so the element placed in the array is the one
            // after the lambda ran. Passing a null change throws NullReferenceException at this
            // call.
            change(buff);
            // Returning the argument, rather than returning nothing, lets With wrap a Make.Buff
            // call directly as an array element, as in With(Make.Buff(...), buff =>
            // buff.TrophyChance = 2f).
            return buff;
        }

        /// <summary>
        /// Built once during type initialization. Readonly stops the field from being reassigned,
        /// but not the arrays it holds from being changed. Ids must match across sections:
        /// KM_SE_LuciaLight is defined in Buffs and named as the Buff of KM_Lussekatt, and
        /// KM_LussekattDough is both an item and that bun's CookFrom. Wearable buffs pass 0 as the
        /// third Make.Buff argument, while food and feast buffs pass 10 to 50. The mead base
        /// ferments into 6 Hildir's glögg via FermentAmount. Prices work out per unit too:
        /// key-gated saffron costs 40 each, December saffron 30 each.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = Trader,
            Buffs = new[]
            {
                With(Make.Buff("KM_SE_LuciaLight", "Lucia's light", "Saffron warmth for the longest night. You do not feel the cold.", 20f, "KM_Lussekatt", null, se => { }),
                    buff => buff.BlockStatus = new[] { "Cold", "Freezing" }),
                With(Make.Buff("KM_SE_LuckyAlmond", "The almond", "You found the almond in the julgröt! Trophies drop twice as often.", 10f, "KM_Julgrot", null, se => { }),
                    buff => buff.TrophyChance = 2f),
                Make.Buff("KM_SE_MeadHildirGlogg", "Hildir's glögg", "Spiced glögg from the far south. +25 % health and stamina regeneration.", 20f, "KM_MeadHildirGlogg", "km_regen_st", se => { se.m_healthRegenMultiplier = 1.25f; se.m_staminaRegenMultiplier = 1.25f; }),
                Make.Buff("KM_SE_SevenSorts", "Seven sorts", "Seven kinds of cookies on one table. +20 % stamina regeneration, +15 % skill gain.", 50f, "KM_FeastSevenSorts_Material", null,
                    se => { se.m_staminaRegenMultiplier = 1.20f; se.m_raiseSkill = Skills.SkillType.All; se.m_raiseSkillModifier = 0.15f; }),
                // Wearables: Hildir's kitchen linen.
                Make.Buff("KM_SE_Scullion", "Scullion", "A kerchief keeps the hair out of the pot. Cooking +5, you learn cooking 50 % faster.", 0f, "KM_ScullionKerchief", null,
                    se => { se.m_skillLevel = Skills.SkillType.Cooking; se.m_skillLevelModifier = 5f; se.m_raiseSkill = Skills.SkillType.Cooking; se.m_raiseSkillModifier = 0.5f; }),
                Make.Buff("KM_SE_CooksLinen", "Cook's linen", "Hildir's kitchen linen. Cooking +10.", 0f, "KM_CooksSmock", null,
                    se => { se.m_skillLevel = Skills.SkillType.Cooking; se.m_skillLevelModifier = 10f; }),
                Make.Buff(FamilySetBuff, "Family business", "Haldor's hat and Hildir's linen, together at last. Cooking +10, +10 % stamina regeneration.", 0f, "KM_CooksSmock", null,
                    se => { se.m_skillLevel = Skills.SkillType.Cooking; se.m_skillLevelModifier = 10f; se.m_staminaRegenMultiplier = 1.10f; }),
                Make.Buff("KM_SE_FeastWear", "Dressed for dinner", "Fine clothes for a fine table. +10 % health and stamina regeneration.", 0f, "KM_HallonTunic", null,
                    se => { se.m_healthRegenMultiplier = 1.10f; se.m_staminaRegenMultiplier = 1.10f; }),
                Make.Buff("KM_SE_Bespoke", "Bespoke", "Made to measure by Hildir herself. Cooking +15, +10 % health and stamina regeneration.", 0f, "KM_BespokeCloak", null,
                    se => { se.m_skillLevel = Skills.SkillType.Cooking; se.m_skillLevelModifier = 15f; se.m_healthRegenMultiplier = 1.10f; se.m_staminaRegenMultiplier = 1.10f; }),
            },
            Items = new[]
            {
                new ItemDef { Id = "KM_Almonds", CloneFrom = "Raspberry", NameEn = "Almonds", Model = Make.Model("hazelnuts", 1.4f, ("shell", "C49060"), ("cap", "E8D2B0"), ("husk", "B07E52")), DescEn = "Sweet almonds from the far south, out of Hildir's spice chest. Ground into paste they crown a semla.", Food = Make.Food(8f, 22f) },
                new ItemDef { Id = "KM_Raisins", CloneFrom = "Raspberry", NameEn = "Raisins", Model = Make.Model("berry_handful", 1.2f, ("berry", "4E2A22")), DescEn = "Dried grapes from lands where the sun never gives up. Hildir sells them by the handful.", Food = Make.Food(6f, 24f) },
                new ItemDef { Id = "KM_Rice", CloneFrom = "Raspberry", NameEn = "Rice", Model = Make.Pile("EEE8DA", 1.3f), DescEn = "White grains from the far south. Boiled in the pot with spice and almonds it becomes julgröt." },
                new ItemDef { Id = "KM_GloggSpice", CloneFrom = "Raspberry", NameEn = "Glögg spice", Model = Make.Model("bark", 1.2f, ("bark", "8E4E26"), ("inner", "C98A55")), DescEn = "Cinnamon bark and cloves wrapped in linen. One whiff and it is Yule." },
                new ItemDef { Id = "KM_Cardamom", CloneFrom = "Raspberry", NameEn = "Cardamom", Model = Make.Model("pea_pod", 0.9f, ("pod", "A7B57E"), ("pea", "3E3026")), DescEn = "Green cardamom pods. Crushed into dough they make the buns of the north smell of the south." },
                new ItemDef { Id = "KM_Saffron", CloneFrom = "Raspberry", NameEn = "Saffron", Model = Make.Model("herb_bundle", 0.9f, ("leaf", "C2361B"), ("stem", "D8602A"), ("twine", "B59A6A")), DescEn = "Red threads worth their weight in silver. Hildir trades them for Leviathan pearls – and in the month of Lucia for coin." },
                new ItemDef { Id = "KM_HallongrottorDough", CloneFrom = "Raspberry", NameEn = "Hallongrottor dough", Model = Make.Dough("E6CDA0", "B8283A"), DescEn = "Hazelnut dough pressed into little caves and filled with raspberries. Bake it in an oven.", Station = "piece_preptable", Amount = 2, Ingredients = Make.Use(("KM_GroundHazelnuts", 2), ("Raspberry", 4), ("KM_Lard", 1), ("Honey", 1)) },
                new ItemDef { Id = "KM_Hallongrottor", CloneFrom = "Raspberry", NameEn = "Hallongrottor", Model = Make.Flatbread("D9A25E", "B01E36"), DescEn = "Raspberry caves: buttery little biscuits with a raspberry heart. Hildir cannot resist them.", Food = Make.Food(14f, 46f, 2f, 45f), CookFrom = "KM_HallongrottorDough", CookStation = "KM_piece_ClayOven", CookSeconds = 30f },
                new ItemDef { Id = "KM_CardamomBunDough", CloneFrom = "Raspberry", NameEn = "Cardamom bun dough", Model = Make.Dough("DCC090", "8C9A62"), DescEn = "Barley dough with crushed cardamom, twisted into knots. Bake it in an oven.", Station = "piece_preptable", Amount = 2, Ingredients = Make.Use(("BarleyFlour", 2), ("KM_Cardamom", 1), ("Honey", 1), ("KM_Lard", 1)) },
                new ItemDef { Id = "KM_CardamomBun", CloneFrom = "Raspberry", NameEn = "Kardemummabulle", Model = Make.Model("dough_ball", 1.3f, ("dough", "B9803F"), ("flour", "F6F0E2")), DescEn = "A cardamom bun with pearl sugar on top. Fika has never smelled better.", Food = Make.Food(26f, 78f, 3f, 30f), CookFrom = "KM_CardamomBunDough", CookStation = "KM_piece_ClayOven", CookSeconds = 40f },
                new ItemDef { Id = "KM_Semla", CloneFrom = "VikingCupcake", Tint = Make.Rgb(1f, 0.93f, 0.82f), NameEn = "Semla", DescEn = "A cardamom bun filled with almond paste and honey. Kings have eaten themselves to death on these.", Food = Make.Food(26f, 90f, 3f, 20f), Station = "piece_preptable", Ingredients = Make.Use(("KM_CardamomBun", 1), ("KM_Almonds", 2), ("Honey", 1)) },
                new ItemDef { Id = "KM_LussekattDough", CloneFrom = "Raspberry", NameEn = "Lussekatt dough", Model = Make.Dough("E8B040", "4E2A22"), DescEn = "Saffron dough rolled into S-shaped curls with raisins in the curves. Bake it in an oven.", Station = "piece_preptable", Amount = 2, Ingredients = Make.Use(("BarleyFlour", 2), ("KM_Saffron", 1), ("KM_Raisins", 2), ("KM_Lard", 1)) },
                new ItemDef { Id = "KM_Lussekatt", CloneFrom = "Raspberry", NameEn = "Lussekatt", Model = Make.Model("dough_ball", 1.3f, ("dough", "E2A22E"), ("flour", "4A2018")), DescEn = "Golden saffron buns for the longest night. You do not feel the cold for 20 minutes.", Food = Make.Food(26f, 80f, 3f, 40f), Buff = "KM_SE_LuciaLight", CookFrom = "KM_LussekattDough", CookStation = "KM_piece_ClayOven", CookSeconds = 35f },
                new ItemDef { Id = "KM_Julgrot", CloneFrom = "OatmealLingonberryJam", Tint = Make.Rgb(1f, 0.96f, 0.88f), NameEn = "Julgröt", DescEn = "Creamy rice porridge with glögg spice and honey. One almond hides in the pot – whoever finds it has luck (one bowl in four).", Food = Make.Food(20f, 56f, 2f, 40f), Station = "KM_piece_HarvestCauldron", StationLevel = 2, Amount = 2, Ingredients = Make.Use(("KM_Rice", 3), ("KM_GloggSpice", 1), ("KM_Almonds", 1), ("Honey", 1)) },
                new ItemDef { Id = "KM_Kaldolmar", CloneFrom = "MooseKebab", Tint = Make.Rgb(0.75f, 1f, 0.65f), NameEn = "Kåldolmar", DescEn = "Kale leaves rolled around moose and rice, braised and served with lingonsylt. A king brought the idea home from the south.", Food = Make.Food(96f, 50f, 7f, 40f), Station = "KM_piece_HunterCauldron", StationLevel = 7, Amount = 2, Ingredients = Make.Use(("Kale", 2), ("KM_Rice", 2), ("MooseMeat", 1), ("KM_Lingonsylt", 1)) },
                new ItemDef { Id = "KM_MeadBaseHildirGlogg", CloneFrom = "MeadBaseTasty", Tint = Make.Rgb(0.7f, 0.25f, 0.3f), NameEn = "Mead base: Hildir's glögg", DescEn = "Glögg fortified with southern spice, raisins and almonds. Ready for the fermenter. Becomes 6 × Hildir's glögg. Effect: +25 % health and stamina regeneration for 20 minutes.", Station = "piece_MeadCauldron", Ingredients = Make.Use(("KM_MeadGlogg", 2), ("KM_GloggSpice", 2), ("KM_Raisins", 4), ("KM_Almonds", 2)) },
                new ItemDef { Id = "KM_MeadHildirGlogg", CloneFrom = "MeadTasty", Tint = Make.Rgb(0.7f, 0.25f, 0.3f), NameEn = "Hildir's glögg", Drink = true, DescEn = "Glögg the way they drink it in the far south: hotter, sweeter, stronger. +25 % health and stamina regeneration for 20 minutes.", Buff = "KM_SE_MeadHildirGlogg", FermentFrom = "KM_MeadBaseHildirGlogg", FermentAmount = 6 },
                new ItemDef { Id = "KM_LoxLick", CloneFrom = "Raspberry", NameEn = "Lox salt lick", Weight = 2f, StackSize = 10, Model = Make.Model("salt_crystals", 1.8f, ("salt", "E8C8A0")), DescEn = "A block of Leviathan salt pressed with barley and cloudberries. Hildir's lox Hallon and Blåbär would do anything for it.", Station = "piece_preptable", Ingredients = Make.Use(("KM_SeaSalt", 2), ("Barley", 4), ("Cloudberry", 4)) },
                new ItemDef { Id = "KM_BerryCuttings", CloneFrom = "Raspberry", NameEn = "Berry cuttings", Model = Make.Model("herb_bundle", 1.4f, ("leaf", "4E7A2E"), ("stem", "6B3A2A"), ("twine", "D04A6A")), DescEn = "Raspberry and blueberry cuttings from Hildir's garden at home, tied with a rose ribbon. Plant them with the seed pouch." },
                new ItemDef { Id = "KM_SilkRibbon", CloneFrom = "LinenThread", Tint = Make.Rgb(1f, 0.45f, 0.6f), NameEn = "Silk ribbon", DescEn = "Rose-red silk from Hildir's chest. Just the thing for wrapping a very special present." },
                new ItemDef { Id = "KM_GiftForHaldor", CloneFrom = "Raspberry", NameEn = "Gift for Haldor", Weight = 1f, StackSize = 1, Model = Make.Model("seed_pouch", 1.2f, ("leather", "D86A90"), ("string", "E8C860"), ("seed", "8A9A5A")), DescEn = "A beautifully wrapped present for Haldor. Do not open it. Do not sniff it. Give it to him.", Station = "piece_preptable", Ingredients = Make.Use(("KM_Surstromming", 1), ("KM_SilkRibbon", 1)) },
            },
            Wears = new[]
            {
                new WearDef { Id = "KM_ScullionKerchief", CloneFrom = "HelmetHat6", Tint = Make.Rgb(1f, 0.95f, 0.78f), NameEn = "Scullion's kerchief", DescEn = "A plain kitchen kerchief from Hildir. Cooking +5, and you learn cooking 50 % faster.", EquipBuff = "KM_SE_Scullion" },
                new WearDef { Id = "KM_CooksSmock", CloneFrom = "ArmorTunic10", NameEn = "Cook's smock", DescEn = "Undyed kitchen linen, tailored by Hildir. Cooking +10. Wear it with Haldor's chef's hat for the 'Family business' bonus: another Cooking +10 and faster stamina regeneration.", EquipBuff = "KM_SE_CooksLinen", SetName = FamilySet, SetSize = 2, SetBuff = FamilySetBuff },
                new WearDef { Id = "KM_CooksDress", CloneFrom = "ArmorDress10", NameEn = "Cook's dress", DescEn = "Undyed kitchen linen, tailored by Hildir. Cooking +10. Wear it with Haldor's chef's hat for the 'Family business' bonus: another Cooking +10 and faster stamina regeneration.", EquipBuff = "KM_SE_CooksLinen", SetName = FamilySet, SetSize = 2, SetBuff = FamilySetBuff },
                new WearDef { Id = "KM_HallonTunic", CloneFrom = "ArmorTunic6", NameEn = "Hallon feast tunic", DescEn = "Raspberry red with beads, named after Hildir's big lox. +10 % health and stamina regeneration.", EquipBuff = "KM_SE_FeastWear" },
                new WearDef { Id = "KM_BlabarDress", CloneFrom = "ArmorDress6", NameEn = "Blåbär feast dress", DescEn = "Blueberry blue with beads, named after Hildir's little lox. +10 % health and stamina regeneration.", EquipBuff = "KM_SE_FeastWear" },
                new WearDef { Id = "KM_BespokeCloak", CloneFrom = "CapeLinen", Tint = Make.Rgb(0.75f, 0.25f, 0.3f), NameEn = "Bespoke feast cloak", DescEn = "Made to measure by Hildir for whoever fed her kin a whole feast. Cooking +15, +10 % health and stamina regeneration.", EquipBuff = "KM_SE_Bespoke" },
                new WearDef { Id = "KM_KraftskivaHat", CloneFrom = "HelmetPointyHat", Tint = Make.Rgb(1f, 0.6f, 0.45f), NameEn = "Kräftskiva hat", DescEn = "A silly paper-red party hat for the August crayfish party. Purely for looks – and for the songs." },
            },
            // Planting back home with the seed pouch.
            PouchPlants = new[]
            {
                new PouchPlantDef { Id = "KM_Sapling_GardenRaspberry", Grown = "RaspberryBush", Seed = "KM_BerryCuttings", Biomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains, NameEn = "Garden raspberry", DescEn = "Plant a raspberry bush with the seed pouch. It bears again after every harvest. Costs 1 berry cutting." },
                new PouchPlantDef { Id = "KM_Sapling_GardenBlueberry", Grown = "BlueberryBush", Seed = "KM_BerryCuttings", Biomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains, NameEn = "Garden blueberry", DescEn = "Plant a blueberry bush with the seed pouch. It bears again after every harvest. Costs 1 berry cutting." },
            },
            Feasts = new[]
            {
                new FeastDef { Id = "KM_FeastSevenSorts", CloneFrom = "FeastPlains", NameEn = "Sju sorters kakor", Tint = Make.Rgb(1f, 0.85f, 0.88f), DescEn = "Seven kinds of cookies, as every proper household serves them: hallongrottor, lussekatter, cardamom buns, pepparkakor and äppelkaka. Place it with the serving tray – stamina comes back faster and you learn faster.", Food = Make.Food(56f, 104f, 5f, 50f), Buff = "KM_SE_SevenSorts", Ingredients = Make.Use(("KM_Hallongrottor", 2), ("KM_Lussekatt", 2), ("KM_CardamomBun", 2), ("KM_Pepparkakor", 2), ("KM_AppleCake", 1)) },
            },
            Offers = new[]
            {
                // Every viking gets the hat from Haldor once they know how to cook.
                new TraderOfferDef { Trader = "Haldor", Item = "KM_ChefHat", Price = 500, MinCooking = 10 },
                // Every viking gets the scullion's kerchief.
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_ScullionKerchief", Price = 150 },
                // Apple cakes unlock cooks' linen.
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_CooksSmock", Price = 350, RequiredKey = KeyAppleCake },
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_CooksDress", Price = 350, RequiredKey = KeyAppleCake },
                // Hallongrottor unlock the sweet-tooth section.
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_Almonds", Stack = 10, Price = 60, RequiredKey = KeySweetTooth },
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_Raisins", Stack = 10, Price = 50, RequiredKey = KeySweetTooth },
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_Rice", Stack = 10, Price = 80, RequiredKey = KeySweetTooth },
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_GloggSpice", Stack = 5, Price = 90, RequiredKey = KeySweetTooth },
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_Cardamom", Stack = 5, Price = 60, RequiredKey = KeySweetTooth },
                // Leviathan pearls unlock saffron; in December it is sold to everyone.
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_Saffron", Stack = 3, Price = 120, RequiredKey = KeyPearl },
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_Saffron", Stack = 6, Price = 180, Month = 12 },
                // Lussekatter unlock the fashion corner.
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_HallonTunic", Price = 550, RequiredKey = KeyLucia },
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_BlabarDress", Price = 550, RequiredKey = KeyLucia },
                // A feast for her kin unlocks the bespoke cloak.
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_BespokeCloak", Price = 600, RequiredKey = KeyFeast, BuyKey = "km_hildir_cloak_bought" },
                // Feeding Hallon and Blåbär unlocks berry cuttings.
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_BerryCuttings", Stack = 5, Price = 80, RequiredKey = KeyLoxTreat },
                // The ribbon for Haldor's gift.
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_SilkRibbon", Price = 25, RequiredKey = KeyStench },
                // The August crayfish party hat.
                new TraderOfferDef { Trader = Hildir.Trader, Item = "KM_KraftskivaHat", Price = 100, Month = 8 },
            },
            Requests = new[]
            {
                new TraderRequestDef { Trader = Hildir.Trader, Item = "KM_AppleCake", SetsKey = KeyAppleCake, DialogEn = "Äppelkaka! Mother baked this every time we set out trading... Fine, you've bribed your way into my good books. My kitchen line is open – smocks and dresses for cooks." },
                new TraderRequestDef { Trader = Hildir.Trader, Item = "KM_Hallongrottor", SetsKey = KeySweetTooth, DialogEn = "Hallongrottor! Raspberry caves – the only caves I ever want to see again. All right, I'll open the spice chest in the wagon: almonds, raisins, rice, cardamom... Smell that? That's the south." },
                new TraderRequestDef { Trader = Hildir.Trader, Item = "KM_LeviathanPearl", SetsKey = KeyPearl, DialogEn = "A Leviathan pearl! Do you know what I can do with this? Beads, girls. BEADS. Here – saffron, straight from the far south. Don't tell my brother, he'd only have given you gold." },
                new TraderRequestDef { Trader = Hildir.Trader, Item = "KM_Lussekatt", SetsKey = KeyLucia, DialogEn = "Lussekatter, just like back home on the longest night! Proper curls and everything. I've been saving two pieces for someone who understands a festival – one for each of my lox." },
                new TraderRequestDef { Trader = Hildir.Trader, Item = "KM_FeastNorth_Material", SetsKey = KeyFeast, RewardItem = "KM_BespokeCloak", RewardOnceKey = "km_hildir_cloak", DialogEn = "A whole Norrlandsbord, for my kin... I always said I'd tailor you a custom piece one day. Here. Made to measure. Spill on it and I'll know." },
                new TraderRequestDef { Trader = Hildir.Trader, Item = "KM_FeastYule_Material", SetsKey = KeyFeast, RewardItem = "KM_BespokeCloak", RewardOnceKey = "km_hildir_cloak", DialogEn = "A Julbord! In the dark month, for my kin. Mother will weep into the herring. Here – I made you something. Made to measure." },
                // A salt lick for her lox gives berry cuttings once.
                new TraderRequestDef { Trader = Hildir.Trader, Item = "KM_LoxLick", SetsKey = KeyLoxTreat, RewardItem = "KM_BerryCuttings", RewardAmount = 2, RewardOnceKey = "km_hildir_cuttings", DialogEn = "A salt lick! Hallon! Blåbär! Look what the nice viking brought! ...Blåbär, SHARE. They want you to have these: berry cuttings from home. Plant them with your seed pouch.", DialogAgainEn = "Another salt lick? You're spoiling them. Fine, they'll take it – but the cuttings were a one-time gift." },
                new TraderRequestDef { Trader = Hildir.Trader, Item = "KM_ChefHat", Removes = false, DialogEn = "That's MY stitching! 'Won it from a southern cook', did he? I sewed that hat forty winters ago. Wear it with one of my smocks and it'll finally look like something." },
                // Surströmming unlocks the silk ribbon.
                new TraderRequestDef { Trader = Hildir.Trader, Item = "KM_Surstromming", SetsKey = KeyStench, Removes = false, DialogEn = "OUT! Not near the silk! That smell never leaves linen. Never. ...Hm. Wait. Haldor's name day is coming up. I might have a silk ribbon for you." },
                new TraderRequestDef { Trader = Hildir.Trader, Item = "QueensJam", Removes = false, DialogEn = "Raspberries and blueberries, mashed together in a jar? Hallon and Blåbär are standing RIGHT THERE. Have some decency." },
                // Haldor pays 100 coins for the gift, once.
                new TraderRequestDef { Trader = "Haldor", Item = "KM_GiftForHaldor", RewardItem = "Coins", RewardAmount = 100, RewardOnceKey = "km_haldor_gift", DialogEn = "A present? For me? It's beautifully wrapped... *sniff* ...HALSTEIN! That's not– fine. FINE. A hundred coins. Take it away and never tell my sister.", DialogAgainEn = "Oh no. No, no, no. I know that ribbon. Not again." },
            },
            Talk = new[]
            {
                new TraderTalkDef { Trader = Hildir.Trader, TextEn = "Hallon has been sniffing your bag. If that's crab apples, she'll follow you home." },
                new TraderTalkDef { Trader = Hildir.Trader, TextEn = "My brother calls himself a merchant. He sells fishing bait. I rest my case." },
                new TraderTalkDef { Trader = Hildir.Trader, TextEn = "If you ever find a Leviathan pearl, bring it to me. I'll make it worth your while." },
                new TraderTalkDef { Trader = Hildir.Trader, TextEn = "Mother always said: a good cook never wastes the almond." },
                new TraderTalkDef { Trader = Hildir.Trader, TextEn = "Some vikings dress for battle. The clever ones dress for dinner." },
                new TraderTalkDef { Trader = Hildir.Trader, TextEn = "Bake me something nice and I might open the spice chest. Hallongrottor, for instance. Just saying." },
            },
        };
    }
}
