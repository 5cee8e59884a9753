/*
 * Builds, once, the content set of cauldron meads. Each entry becomes three definitions linked by
 * id strings: a base item brewed at piece_MeadCauldron, a drinkable mead item that ferments from
 * that base, and a buff the mead applies. Build collects everything in a Cellar. The local Mead
 * helper picks the base prefab with BaseOf and calls Cellar.Add, which derives the three ids from
 * one key and creates the buff and both items. An optional callback then sets BuffDef-only
 * options. Entries whose ids do not follow the key scheme are added by hand at the end, and many
 * recipes use another mead's id as an ingredient.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elvatec.Content.Biomes
{
    /// <summary>
    /// Cauldron meads: each mead is a base brewed at the mead cauldron, fermented into the drink,
    /// plus the status effect the drink applies.
    /// </summary>
    internal static class Meads
    {
        // Template mead prefabs the items are cloned from.
        private const string Strength = "MeadStrength";
        /// <summary>
        /// Each constant names an existing prefab that items are cloned from. BaseOf turns it into
        /// the matching base prefab, so every name here needs a base counterpart that BaseOf can
        /// reach.
        /// </summary>
        private const string Hasty = "MeadHasty";
        private const string Swimmer = "MeadSwimmer";
        /// <summary>
        /// This is the only template that BaseOf maps by an explicit check instead of by inserting
        /// "Base". Its base prefab spells "LightFoot" with a capital F, which the plain Replace
        /// would not produce.
        /// </summary>
        private const string Lightfoot = "MeadLightfoot";
        private const string Health = "MeadHealthMinor";
        /// <summary>
        /// The lingering health mead is the template for the health-regeneration meads (Yarrow,
        /// Eir). The minor one above is the template for Idun's instant heal.
        /// </summary>
        private const string HealthLong = "MeadHealthLingering";
        private const string Stamina = "MeadStaminaMinor";
        private const string Eitr = "MeadEitrMinor";
        private const string EitrLong = "MeadEitrLingering";
        private const string Frost = "MeadFrostResist";
        private const string Poison = "MeadPoisonResist";
        private const string Bzerker = "MeadBzerker";
        private const string Tamer = "MeadTamer";
        private const string Tasty = "MeadTasty";
        /// <summary>
        /// Despite the name, this template is used for the two fire-resistance meads, Ember and
        /// Surtr.
        /// </summary>
        private const string Bugs = "MeadBugRepellent";

        /// <summary>
        /// The static initializer runs Build once, during type initialization. The template names
        /// are const, so they are already fixed when Build reads them.
        /// </summary>
        public static readonly ContentSet Set = Build();

        /// <summary>
        /// Inserts "Base" after "Mead" to name the base prefab. For example, "MeadStrength" becomes
        /// "MeadBaseStrength" and "MeadHealthLingering" becomes "MeadBaseHealthLingering". Replace
        /// changes every occurrence of "Mead", but each template name contains it only once. The
        /// Lightfoot template is special-cased because its base prefab is spelled
        /// "MeadBaseLightFoot".
        /// </summary>
        private static string BaseOf(string template) => template == Lightfoot ? "MeadBaseLightFoot" : template.Replace("Mead", "MeadBase");

        /// <summary>
        /// Accumulator that Build fills and then converts into the ContentSet. Add appends in a
        /// fixed order: buff first, then base, then mead. The lists therefore follow the order of
        /// the Mead calls.
        /// </summary>
        private sealed class Cellar
        {
            /// <summary>
            /// Holds both base items and mead items, interleaved pairwise by Add, plus the
            /// hand-built items appended after the Mead calls.
            /// </summary>
            public readonly List<ItemDef> Items = new List<ItemDef>();
            /// <summary>
            /// One buff per Mead call, plus the two raw buffs that Build adds directly.
            /// </summary>
            public readonly List<BuffDef> Buffs = new List<BuffDef>();

            /// <summary>
            /// Creates one mead's buff and both of its items. The key alone fixes all three ids.
            /// The yield appears both in the base description and as FermentAmount, so the two
            /// always agree. configure edits the SE_Stats through Make.Buff; options that live on
            /// BuffDef are left to the caller, who receives the returned buff.
            /// </summary>
            public BuffDef Add(string key, string name, string desc, string tooltip, float minutes, string category, string template, string baseTemplate, Color tint, int yield, (string, int)[] ingredients, Action<SE_Stats> configure)
            {
                // For key "Porter" this gives "KM_MeadPorter" and "KM_MeadBasePorter", and the
                // buff below becomes "KM_SE_MeadPorter". Other recipes name these strings
                // literally, so renaming a key changes ids that those recipes still refer to.
                string meadId = "KM_Mead" + key, baseId = "KM_MeadBase" + key;
                // The buff is built before the items because the mead item stores buff.Id. The
                // mead id is passed in alongside the display data and category.
                BuffDef buff = Make.Buff("KM_SE_Mead" + key, name, tooltip, minutes, meadId, category, configure);
                // The buff is stored before the caller's special callback runs on the returned
                // value.
                Buffs.Add(buff);
                // The base is the cauldron product. It clones the base prefab and carries the
                // recipe. Its description is assembled from the arguments: for Porter it reads
                // "Becomes 6 × Porter's hazel mead. Effect: Your back remembers being young. +150
                // carry weight."
                Items.Add(new ItemDef
                {
                    Id = baseId,
                    CloneFrom = baseTemplate,
                    Tint = tint,
                    NameEn = "Mead base: " + name,
                    DescEn = $"Ready for the fermenter. Becomes {yield} × {name}. Effect: {tooltip}",
                    Station = "piece_MeadCauldron",
                    Ingredients = ingredients
                });
                // The drinkable result. FermentFrom points back to the base id created just above,
                // and FermentAmount is how many drinks one base ferments into. It clones the mead
                // template, not the base, and shares the base's tint.
                Items.Add(new ItemDef
                {
                    Id = meadId,
                    CloneFrom = template,
                    Tint = tint,
                    NameEn = name,
                    DescEn = desc,
                    Drink = true,
                    Buff = buff.Id,
                    FermentFrom = baseId,
                    FermentAmount = yield
                });
                // The buff is returned so the Mead helper can pass it to its special callback.
                return buff;
            }
        }

        /// <summary>
        /// Declares every mead in sequence, then adds the entries that do not fit Cellar.Add's id
        /// scheme. Recipes refer to other meads only by id strings: LoxBearer needs KM_MeadPorter,
        /// and Poetry needs KM_SkaldsMead. Nothing here checks that those ids exist.
        /// </summary>
        private static ContentSet Build()
        {
            // Shared by the Mead local function through closure, and used directly for the
            // hand-built entries.
            var c = new Cellar();
            // Thin wrapper over Cellar.Add. It derives the base prefab from the template so calls
            // don't repeat it, and it runs special, when given, on the created buff. Meads whose
            // effect lives wholly on BuffDef pass an empty configure and put the effect in
            // special.
            void Mead(string key, string name, string desc, string tooltip, float minutes, string category,
                      string template, Color tint, int yield, (string, int)[] ingredients,
                      Action<SE_Stats> configure, Action<BuffDef> special = null)
            {
                // BaseOf is applied here, so every mead declared through this helper clones a base
                // prefab that matches its mead template.
                BuffDef buff = c.Add(key, name, desc, tooltip, minutes, category, template, BaseOf(template),
                                     tint, yield, ingredients, configure);
                // Null-conditional: when special is omitted, the buff keeps only what configure
                // set.
                special?.Invoke(buff);
            }

            // --- The journey ---------------------------------------------------------------
            Mead("Porter", "Porter's hazel mead", "Brewed from toasted hazelnuts – the first mead a young carl can afford. +150 carry weight for 10 minutes.",
                 "Your back remembers being young. +150 carry weight.", 10, "km_carry", Strength, Make.Rgb(1f, 0.85f, 0.7f), 6,
                 Make.Use(("KM_ToastedHazelnuts", 8), ("Honey", 6), ("KM_Meadowsweet", 2)), se => se.m_addMaxCarryWeight = 150f);
            // Second carry tier. It consumes 2 KM_MeadPorter, the id that Cellar.Add produced for
            // key "Porter" above, and raises the bonus from 150 to 350. It shares category
            // km_carry with the other two carry meads.
            Mead("LoxBearer", "Mead of the lox", "Dark malt mead on heather honey, with lox meat – strong enough to make you a beast of burden. +350 carry weight for 10 minutes.",
                 "You could carry a lox. +350 carry weight.", 10, "km_carry", Strength, Make.Rgb(0.8f, 0.65f, 0.55f), 6,
                 Make.Use(("KM_MeadPorter", 2), ("LoxMeat", 2), ("KM_Malt", 4), ("KM_HoneyHeather", 5)), se => se.m_addMaxCarryWeight = 350f);
            // Third carry tier. It lasts 15 minutes and yields only 4 per base instead of 6,
            // chaining on KM_MeadLoxBearer.
            Mead("Gammeltroll", "Gammeltroll mead", "Brewed on frost honey and the heart of an old frost troll. Only one in twenty carries a heart worth taking. +500 carry weight for 15 minutes.",
                 "The strength of the old trolls. +500 carry weight.", 15, "km_carry", Strength, Make.Rgb(0.7f, 0.85f, 1f), 4,
                 Make.Use(("KM_FrostTrollHeart", 3), ("KM_MarrowBones", 2), ("KM_MeadLoxBearer", 2), ("KM_HoneyFrost", 5)), se => se.m_addMaxCarryWeight = 500f);
            // m_speedModifier is a fraction, so 0.07 matches the "+7 %" in the text. The later
            // speed tiers use 0.25 and 0.5.
            Mead("Deerfoot", "Deerfoot tonic", "Wild cherries and a deer trophy for luck. You run a little faster for 10 minutes (+7 % speed).", "Light as a deer. +7 % movement speed.", 10, "km_speed", Hasty, Make.Rgb(1f, 0.75f, 0.75f), 6,
                 Make.Use(("KM_WildCherries", 6), ("Honey", 6), ("TrophyDeer", 1)), se => se.m_speedModifier = 0.07f);
            // Besides speed, this sets a skill bonus: m_skillLevel picks the skill (Run) and
            // m_skillLevelModifier the amount (+15).
            Mead("Misthare", "Draught of the misthare", "Misthare and jotun puffs on a deerfoot tonic, sweetened with honeydew from the mist. +25 % speed and Run +15 for 10 minutes.",
                 "Quick as a misthare. +25 % movement speed, Run +15.", 10, "km_speed", Hasty, Make.Rgb(0.8f, 0.8f, 1f), 6,
                 Make.Use(("KM_MeadDeerfoot", 2), ("HareMeat", 2), ("MushroomJotunPuffs", 4), ("KM_HoneyHoneydew", 5)), se => { se.m_speedModifier = 0.25f; se.m_skillLevel = Skills.SkillType.Run; se.m_skillLevelModifier = 15f; });
            // The strongest speed tier trades duration for power. It lasts 6 minutes, yields 3 per
            // base, and sets speed 0.5 with Run +20.
            Mead("Sleipnir", "Sleipnir's mead", "Ratatosk would weep: hare trophies, lucky hare's feet and squirrel hamstring on fireweed honey. +50 % speed and Run +20 for 6 minutes.",
                 "Eight legs would not be faster. +50 % movement speed, Run +20.", 6, "km_speed", Hasty, Make.Rgb(1f, 0.95f, 0.6f), 3,
                 Make.Use(("KM_MeadMisthare", 2), ("TrophyHare", 2), ("KM_HareFoot", 4), ("CuredSquirrelHamstring", 2), ("KM_FireweedHoney", 5)),
                 se => { se.m_speedModifier = 0.5f; se.m_skillLevel = Skills.SkillType.Run; se.m_skillLevelModifier = 20f; });
            // The SE_Stats are left unchanged. The whole effect is the BlockStatus list on the
            // buff, which names "Wet".
            Mead("Necktail", "Necktail mead", "Ten neck tails, a slab of serpent and honey. Water rolls off you like off a neck's back – you cannot get wet for 15 minutes.",
                 "Water rolls off you. Immune to Wet.", 15, "km_dry", Poison, Make.Rgb(0.75f, 1f, 0.85f), 6,
                 Make.Use(("NeckTail", 10), ("SerpentMeat", 1), ("Honey", 6)), se => { }, b => b.BlockStatus = new[] { "Wet" });
            // The effect is the BuffDef field TrophyChance: 2 doubles the trophy chance, as the
            // description says.
            Mead("RowanLuck", "Rowan luck mead", "Rowan was Thor's tree; hunters hang its berries over the door. Trophies drop twice as often for 5 minutes.",
                 "The hunt favours you. Trophy chance ×2.", 5, "km_luck", Tamer, Make.Rgb(1f, 0.7f, 0.5f), 4,
                 Make.Use(("KM_RowanBerries", 10), ("KM_Yarrow", 2), ("Honey", 6)), se => { }, b => b.TrophyChance = 2f);
            // TrophyChance 5 is the factor behind the description's "5 % becomes 25 %" (5 × 5). It
            // chains on KM_MeadRowanLuck and yields 3.
            Mead("Skadi", "Mead of Skadi's hunt", "Skadi, huntress of the mountains, takes her share of every hunt – this mead buys her favour with pearls and heather honey from her fells. Trophies drop five times as often for 5 minutes (5 % becomes 25 %).",
                 "Skadi hunts with you. Trophy chance ×5.", 5, "km_luck", Tamer, Make.Rgb(0.85f, 0.85f, 1f), 3,
                 Make.Use(("KM_MeadRowanLuck", 2), ("KM_LeviathanPearl", 1), ("AmberPearl", 1), ("KM_HoneyHeather", 5)), se => { }, b => b.TrophyChance = 5f);
            // Combines an SE_Stats skill bonus (Fishing +10) with the BuffDef field FishingStamina
            // 0.5, which the text describes as half stamina while fishing.
            Mead("Fisherman", "Fisherman's mead", "Mussel and perch mead. It smells of the harbour and steadies the line: Fishing +10 and fishing costs half the stamina for 10 minutes.",
                 "Steady hands, patient line. Fishing +10, half stamina while fishing.", 10, "km_fishing", Swimmer, Make.Rgb(0.8f, 0.9f, 1f), 6,
                 Make.Use(("KM_BlueMussels", 6), ("Fish1", 2), ("Honey", 6)), se => { se.m_skillLevel = Skills.SkillType.Fishing; se.m_skillLevelModifier = 10f; }, b => b.FishingStamina = 0.5f);
            // This tier uses FishingStamina 0.25 for "a quarter of the stamina". It adds swim
            // speed 0.2 for the stated 20 %.
            Mead("Njord", "Njord's mead", "Njord rules the wind and the catch. Fishing +25, fishing costs a quarter of the stamina and you swim 20 % faster for 15 minutes.",
                 "Njord fills your nets. Fishing +25, quarter stamina while fishing, faster swimming.", 15, "km_fishing", Swimmer, Make.Rgb(0.6f, 0.85f, 0.9f), 6,
                 Make.Use(("KM_MeadFisherman", 2), ("Fish8", 2), ("KM_SeaCucumber", 2), ("KM_Kelp", 4), ("Honey", 10)), se => { se.m_skillLevel = Skills.SkillType.Fishing; se.m_skillLevelModifier = 25f; se.m_swimSpeedModifier = 0.2f; }, b => b.FishingStamina = 0.25f);

            // --- Together ------------------------------------------------------------------
            Mead("Yarrow", "Yarrow mead", "Bitter yarrow and elderberry. Wounds close faster: +20 % health regeneration for 10 minutes.",
                 "Your wounds close faster. +20 % health regeneration.", 10, "km_regen_hp", HealthLong, Make.Rgb(1f, 0.9f, 0.9f), 6,
                 Make.Use(("KM_Yarrow", 6), ("KM_Elderberries", 4), ("Honey", 6)), se => se.m_healthRegenMultiplier = 1.2f);
            // The regeneration multipliers are factors: 1.5 is +50 %, against Yarrow's 1.2 for +20
            // %. Both use category km_regen_hp.
            Mead("Eir", "Mead of Eir", "Eir is the best of healers, the old songs say, and she sweetens her draughts with fireweed honey. +50 % health regeneration for 10 minutes.",
                 "Eir's hand on your wounds. +50 % health regeneration.", 10, "km_regen_hp", HealthLong, Make.Rgb(1f, 0.75f, 0.85f), 6,
                 Make.Use(("KM_MeadYarrow", 2), ("Vineberry", 6), ("KM_Fireweed", 4), ("KM_FireweedHoney", 5)), se => se.m_healthRegenMultiplier = 1.5f);
            // m_staminaRegenMultiplier 1.2 gives the stated +20 % stamina regeneration.
            Mead("Meadowsweet", "Meadowsweet mead", "The old mead herb with raspberries. +20 % stamina regeneration for 10 minutes.",
                 "Your breath comes back faster. +20 % stamina regeneration.", 10, "km_regen_st", Stamina, Make.Rgb(1f, 1f, 0.85f), 6,
                 Make.Use(("KM_Meadowsweet", 6), ("Raspberry", 6), ("Honey", 6)), se => se.m_staminaRegenMultiplier = 1.2f);
            // Second stamina-regeneration tier, at 1.5. It chains on KM_MeadMeadowsweet.
            Mead("Hermod", "Mead of Hermod", "Heather honey from the fells, roseroot and cloudberries. Hermod rode nine nights to Hel and back without rest. +50 % stamina regeneration for 10 minutes.",
                 "Hermod's endurance. +50 % stamina regeneration.", 10, "km_regen_st", Stamina, Make.Rgb(1f, 0.85f, 0.6f), 6,
                 Make.Use(("KM_MeadMeadowsweet", 2), ("KM_Roseroot", 4), ("Cloudberry", 6), ("Sap", 4), ("KM_HoneyHeather", 5)), se => se.m_staminaRegenMultiplier = 1.5f);
            // Eitr-regeneration counterpart of Yarrow and Meadowsweet, with the same 1.2 factor.
            Mead("Glowmoss", "Glowmoss mead", "It glows faintly in the dark. +20 % eitr regeneration for 10 minutes.",
                 "Eitr flows a little faster. +20 % eitr regeneration.", 10, "km_regen_eitr", EitrLong, Make.Rgb(0.8f, 1f, 1f), 6,
                 Make.Use(("KM_GlowMoss", 6), ("MushroomMagecap", 2), ("Honey", 6)), se => se.m_eitrRegenMultiplier = 1.2f);
            // Second eitr tier, at 1.5. It chains on KM_MeadGlowmoss.
            Mead("Mimir", "Mead of Mimir", "Honeydew drips from Yggdrasil into Mimir's well. Odin gave an eye to drink from it – this is cheaper. +50 % eitr regeneration for 10 minutes.",
                 "Mimir's wisdom fills you. +50 % eitr regeneration.", 10, "km_regen_eitr", EitrLong, Make.Rgb(0.7f, 0.8f, 1f), 6,
                 Make.Use(("KM_MeadGlowmoss", 2), ("KM_YggaBuds", 4), ("KM_Chaga", 2), ("KM_HoneyHoneydew", 5)), se => se.m_eitrRegenMultiplier = 1.5f);
            // The minutes argument is 2, while the heal itself runs over m_healthOverTimeDuration,
            // which the text gives as 10 seconds. Unlike the regeneration meads, it uses the
            // category "healthpotion". m_cooldownIcon is set on this mead and on the other two
            // restore meads below.
            Mead("Idun", "Mead of Idun", "Brewed with crab apples, as close as mortals get to Idun's golden apples. Restores 175 health over 10 seconds.",
                 "Idun's apples. Restores 175 health.", 2, "healthpotion", Health, Make.Rgb(1f, 0.9f, 0.6f), 6,
                 Make.Use(("KM_CrabApple", 10), ("GiantBloodSack", 4), ("KM_SeaBuckthorn", 4), ("Honey", 10)), se => { se.m_healthOverTime = 175f; se.m_healthOverTimeDuration = 10f; se.m_healthOverTimeInterval = 1f; se.m_cooldownIcon = true; });
            // Restores 250 stamina over 2 seconds (m_staminaOverTimeDuration) under category
            // "staminapotion". No interval is set here, unlike Idun.
            Mead("SecondWind", "Second wind mead", "Hot pepper and vineberries. Restores 250 stamina over 2 seconds.",
                 "A second wind. Restores 250 stamina.", 2, "staminapotion", Stamina, Make.Rgb(1f, 0.8f, 0.6f), 6,
                 Make.Use(("Vineberry", 6), ("KM_EmberPepper", 2), ("MushroomYellow", 6), ("Honey", 10)), se => { se.m_staminaOverTime = 250f; se.m_staminaOverTimeDuration = 2f; se.m_cooldownIcon = true; });
            // The eitr version of the restore drinks: 200 over 10 seconds, under category
            // "eitrpotion".
            Mead("Seidr", "Seidr mead", "What the völvas drink before they sing. Restores 200 eitr over 10 seconds.",
                 "Seidr in your veins. Restores 200 eitr.", 2, "eitrpotion", Eitr, Make.Rgb(1f, 0.8f, 1f), 6,
                 Make.Use(("Sap", 6), ("KM_GlowMoss", 4), ("MushroomMagecap", 6), ("KM_Fireweed", 2), ("Honey", 10)), se => { se.m_eitrOverTime = 200f; se.m_eitrOverTimeDuration = 10f; se.m_cooldownIcon = true; });

            // --- Weather and countryside ----------------------------------------------------
            Mead("Ember", "Ember mead", "Horseradish, coal and a surtling's core. Fire bites a little less for 10 minutes (slightly resistant). The barley wine of the Plains does more.",
                 "Fire bites a little less. Slightly resistant to fire.", 10, "km_fire", Bugs, Make.Rgb(1f, 0.7f, 0.5f), 6,
                 Make.Use(("KM_Horseradish", 4), ("Coal", 4), ("TrophySurtling", 1), ("Honey", 6)), se => se.m_mods.Add(Make.Resist(HitData.DamageType.Fire, HitData.DamageModifier.SlightlyResistant)));
            // Same structure as Ember, but with VeryResistant instead of SlightlyResistant. Both
            // add one fire entry to m_mods through Make.Resist and share km_fire.
            Mead("Surtr", "Mead of Surtr", "Fireweed honey, ember pepper and emberroot. Surtr's fire will end the world – but not today. Very resistant to fire for 10 minutes.",
                 "Surtr's flame cannot touch you. Very resistant to fire.", 10, "km_fire", Bugs, Make.Rgb(1f, 0.5f, 0.35f), 6,
                 Make.Use(("KM_MeadEmber", 2), ("KM_EmberPepper", 4), ("KM_Emberroot", 2), ("KM_FireweedHoney", 5)), se => se.m_mods.Add(Make.Resist(HitData.DamageType.Fire, HitData.DamageModifier.VeryResistant)));
            // Combines an SE_Stats frost resistance with a BuffDef BlockStatus list that names two
            // statuses, "Cold" and "Freezing".
            Mead("Ymir", "Ymir's mead", "Pine nuts, drake glands, angelica and frost honey: the frost giants' own brew. Very resistant to frost, and you neither freeze nor feel the cold for 15 minutes.",
                 "The cold of Ymir is yours. Very resistant to frost, no cold, no freezing.", 15, "km_frost", Frost, Make.Rgb(0.8f, 0.95f, 1f), 6,
                 Make.Use(("KM_PineNuts", 6), ("FreezeGland", 2), ("KM_Angelica", 2), ("KM_HoneyFrost", 5)), se => se.m_mods.Add(Make.Resist(HitData.DamageType.Frost, HitData.DamageModifier.VeryResistant)), b => b.BlockStatus = new[] { "Cold", "Freezing" });
            // Spirit resistance at the middle level, Resistant, cloned from the poison-resist
            // mead.
            Mead("Volva", "Mead of the völva", "Bog myrtle, guck, withered bone and bog honey, stirred at midnight. Resistant to spirit damage for 10 minutes.",
                 "The dead pass you by. Resistant to spirit damage.", 10, "km_spirit", Poison, Make.Rgb(0.8f, 0.8f, 0.9f), 6,
                 Make.Use(("KM_BogMyrtle", 4), ("Guck", 2), ("WitheredBone", 1), ("KM_HoneyBog", 3)), se => se.m_mods.Add(Make.Resist(HitData.DamageType.Spirit, HitData.DamageModifier.Resistant)));
            // Lightning resistance at Resistant, built the same way as the fire and frost meads.
            Mead("Thor", "Thor's mead", "A thunderstone in the brew and rowan from Thor's tree. Resistant to lightning for 10 minutes.",
                 "Thor's hammer spares you. Resistant to lightning.", 10, "km_lightning", Bzerker, Make.Rgb(0.8f, 0.85f, 1f), 6,
                 Make.Use(("Thunderstone", 1), ("KM_RowanBerries", 4), ("Barley", 6), ("Honey", 10)), se => se.m_mods.Add(Make.Resist(HitData.DamageType.Lightning, HitData.DamageModifier.Resistant)));
            // Blunt resistance at SlightlyResistant. Its category is km_blunt, separate from the
            // elemental resistances.
            Mead("Barkskin", "Barkskin mead", "Pine bark and a greydwarf brute's head. Clubs and troll fists hurt a little less for 10 minutes (slightly resistant to blunt).",
                 "Skin like old bark. Slightly resistant to blunt damage.", 10, "km_blunt", Bzerker, Make.Rgb(0.85f, 0.75f, 0.6f), 6,
                 Make.Use(("KM_PineBark", 4), ("TrophyGreydwarfBrute", 1), ("Honey", 6)), se => se.m_mods.Add(Make.Resist(HitData.DamageType.Blunt, HitData.DamageModifier.SlightlyResistant)));

            // --- The trades ---------------------------------------------------------------
            Mead("Hearth", "Hearth mead", "Every cook keeps a cup by the cauldron. Cooking +15 for 15 minutes.",
                 "A cook's confidence. Cooking +15.", 15, "km_skill_cooking", Tasty, Make.Rgb(1f, 0.95f, 0.8f), 6,
                 Make.Use(("KM_WildLeek", 4), ("KM_Hazelnuts", 4), ("Honey", 6)), se => { se.m_skillLevel = Skills.SkillType.Cooking; se.m_skillLevelModifier = 15f; });
            // The trade meads each fill the single skill slot with one skill and a flat bonus.
            // Here it is WoodCutting +15 for 10 minutes.
            Mead("Woodsman", "Woodsman's mead", "Resin and spruce tips. Woodcutting +15 for 10 minutes.",
                 "The axe finds the grain. Woodcutting +15.", 10, "km_skill_wood", Tasty, Make.Rgb(0.85f, 1f, 0.75f), 6,
                 Make.Use(("KM_SpruceTips", 4), ("Resin", 4), ("Honey", 6)), se => { se.m_skillLevel = Skills.SkillType.WoodCutting; se.m_skillLevelModifier = 15f; });
            // Pickaxes +15, using the same skill-slot pattern as Woodsman.
            Mead("Dvergr", "Dvergr mead", "Coal-black and bitter, the way the dvergr like it. Pickaxes +15 for 10 minutes.",
                 "Stone gives way. Pickaxes +15.", 10, "km_skill_mining", Tasty, Make.Rgb(0.7f, 0.7f, 0.75f), 6,
                 Make.Use(("Coal", 5), ("Turnip", 4), ("KM_Horseradish", 2), ("Honey", 6)), se => { se.m_skillLevel = Skills.SkillType.Pickaxes; se.m_skillLevelModifier = 15f; });
            // m_noiseModifier -0.25 is the "quarter less noise" from the text. It pairs with Sneak
            // +10.
            Mead("Fox", "Fox mead", "Chanterelles and spruce: the fox's own forest. Sneak +10 and you make a quarter less noise for 10 minutes.",
                 "Soft-footed as a fox. Sneak +10, less noise.", 10, "km_sneak", Tamer, Make.Rgb(1f, 0.8f, 0.6f), 6,
                 Make.Use(("KM_Chanterelles", 4), ("KM_SpruceTips", 2), ("Honey", 6)), se => { se.m_skillLevel = Skills.SkillType.Sneak; se.m_skillLevelModifier = 10f; se.m_noiseModifier = -0.25f; });
            // Loki adds m_stealthModifier -0.5, the "much harder to spot" part, on top of Sneak
            // +25 and half noise. It chains on KM_MeadFox and shares km_sneak.
            Mead("Loki", "Loki's mead", "Truffles, jotun puffs and a fox mead, brewed by someone who will not tell you his name. Sneak +25, half the noise and much harder to spot for 10 minutes.",
                 "Nobody sees Loki coming. Sneak +25, half noise, harder to spot.", 10, "km_sneak", Tamer, Make.Rgb(0.7f, 0.9f, 0.7f), 6,
                 Make.Use(("KM_MeadFox", 2), ("KM_Truffles", 2), ("MushroomJotunPuffs", 4), ("Honey", 10)), se => { se.m_skillLevel = Skills.SkillType.Sneak; se.m_skillLevelModifier = 25f; se.m_noiseModifier = -0.5f; se.m_stealthModifier = -0.5f; });
            // It uses both skill slots: m_skillLevel2 and m_skillLevelModifier2 carry the second
            // skill (Crossbows), so one buff raises two skills.
            Mead("Ullr", "Mead of Ullr", "Ullr, the archer god, skis and hunts and never misses. Bows and crossbows +15 for 10 minutes.",
                 "Ullr guides your aim. Bows +15, crossbows +15.", 10, "km_skill_bows", Bzerker, Make.Rgb(0.9f, 1f, 0.8f), 6,
                 Make.Use(("Feathers", 6), ("KM_JuniperBerries", 4), ("Barley", 4), ("Honey", 10)), se => { se.m_skillLevel = Skills.SkillType.Bows; se.m_skillLevelModifier = 15f; se.m_skillLevel2 = Skills.SkillType.Crossbows; se.m_skillLevelModifier2 = 15f; });
            // A second two-slot skill mead: ElementalMagic in the first slot, BloodMagic in the
            // second, each +15.
            Mead("Galdr", "Galdr mead", "Honeydew of the great tree, sung over, not stirred. Elemental and blood magic +15 for 10 minutes.",
                 "Your galdr rings true. Elemental magic +15, blood magic +15.", 10, "km_skill_magic", Eitr, Make.Rgb(0.85f, 0.75f, 1f), 6,
                 Make.Use(("MushroomMagecap", 4), ("KM_YggaBuds", 4), ("Sap", 4), ("KM_HoneyHoneydew", 5)), se => { se.m_skillLevel = Skills.SkillType.ElementalMagic; se.m_skillLevelModifier = 15f; se.m_skillLevel2 = Skills.SkillType.BloodMagic; se.m_skillLevelModifier2 = 15f; });
            // Farming +15 for 15 minutes, the longer duration that Hearth also uses.
            Mead("Freyr", "Freyr's mead", "Freyr sends sun and rain to the fields. Farming +15 for 15 minutes.",
                 "Freyr's blessing on your fields. Farming +15.", 15, "km_skill_farming", Tasty, Make.Rgb(1f, 1f, 0.7f), 6,
                 Make.Use(("Barley", 6), ("KM_Peas", 6), ("KM_Rye", 4), ("Honey", 10)), se => { se.m_skillLevel = Skills.SkillType.Farming; se.m_skillLevelModifier = 15f; });
            // Pairs Blocking +15 with m_addArmor 8. Valhalla below consumes this mead.
            Mead("Shieldwall", "Shieldwall mead", "Drunk before the shields lock. Blocking +15 and +8 armor for 10 minutes.",
                 "Hold the line. Blocking +15, armor +8.", 10, "km_shieldwall", Bzerker, Make.Rgb(0.85f, 0.85f, 0.85f), 6,
                 Make.Use(("KM_Mugwort", 4), ("TrophyGoblin", 1), ("Barley", 4), ("Honey", 10)), se => { se.m_skillLevel = Skills.SkillType.Blocking; se.m_skillLevelModifier = 15f; se.m_addArmor = 8f; });

            // --- Study ---------------------------------------------------------------------
            Mead("Valhalla", "Mead of Valhalla", "Heiðrún the goat grazes on the honeydew of Læraðr, and her udders run with this mead for the einherjar. All skills +10 for 10 minutes.",
                 "A taste of Valhalla. All skills +10.", 10, "km_skill_all", Tasty, Make.Rgb(1f, 0.9f, 0.5f), 4,
                 Make.Use(("KM_MeadShieldwall", 2), ("KM_LeviathanPearl", 1), ("KM_Angelica", 4), ("KM_HoneyHoneydew", 5)), se => { se.m_skillLevel = Skills.SkillType.All; se.m_skillLevelModifier = 10f; });
            // m_raiseSkill with SkillType.All and modifier 0.1 gives the stated 10 % faster
            // learning. The learning chain runs from Saga (0.1) to Skald's mead (0.2) to Poetry
            // (0.4), all under km_learning.
            Mead("Saga", "Saga mead", "Cranberry, water mint and dark bog honey. Stories are easier to remember after a cup: you learn 10 % faster for 30 minutes.",
                 "Every lesson sticks a little better. +10 % skill gain.", 30, "km_learning", Tasty, Make.Rgb(1f, 0.8f, 0.8f), 6,
                 Make.Use(("KM_BogCranberries", 6), ("KM_WaterMint", 2), ("KM_HoneyBog", 3)), se => { se.m_raiseSkill = Skills.SkillType.All; se.m_raiseSkillModifier = 0.1f; });
            // Consumes 2 KM_SkaldsMead, an item that is not created by a Mead call but added by
            // hand at the end of Build. It yields only 3 per base.
            Mead("Poetry", "Mead of poetry", "Kvasir's blood, honey and skald's mead – the very mead Odin stole as an eagle. Whoever drinks it learns 40 % faster for 30 minutes. What spilled on the way became the poetaster's share.",
                 "The mead of poetry. +40 % skill gain.", 30, "km_learning", Tasty, Make.Rgb(0.95f, 0.75f, 1f), 3,
                 Make.Use(("KM_SkaldsMead", 2), ("Bloodbag", 4), ("KM_LeviathanPearl", 1), ("Honey", 10)), se => { se.m_raiseSkill = Skills.SkillType.All; se.m_raiseSkillModifier = 0.4f; });

            // --- Berserkir ------------------------------------------------------------------
            Mead("Einherjar", "Einherjar mead", "Roseroot mead fortified with fire morels, fireweed honey and the courage of the charred. Attacks, blocks and dodges cost 35 % less stamina and you hit 5 % harder for 10 minutes.",
                 "Fight like the einherjar. −35 % attack, block and dodge stamina, +5 % damage.", 10, "km_stamina_use", Bzerker, Make.Rgb(1f, 0.75f, 0.6f), 6,
                 Make.Use(("KM_RoserootBrew", 2), ("KM_FireMorels", 4), ("TrophyCharredMelee", 1), ("KM_FireweedHoney", 5)),
                 se => { se.m_attackStaminaUseModifier = -0.35f; se.m_blockStaminaUseModifier = -0.35f; se.m_dodgeStaminaUseModifier = -0.35f; se.m_modifyAttackSkill = Skills.SkillType.All; se.m_damageModifier = 1.05f; });
            // Like the damage part of Einherjar: m_modifyAttackSkill All plus m_damageModifier
            // 1.1, a factor giving +10 %. It lasts 5 minutes.
            Mead("Tyr", "Mead of Tyr", "Tyr gave his hand to bind the wolf. This mead asks less: wolf liver and a seeker's head. You hit 10 % harder for 5 minutes.",
                 "Tyr's courage. +10 % damage.", 5, "km_damage", Bzerker, Make.Rgb(1f, 0.6f, 0.6f), 6,
                 Make.Use(("KM_WolfLiver", 2), ("TrophySeeker", 1), ("Sap", 4), ("Honey", 10)), se => { se.m_modifyAttackSkill = Skills.SkillType.All; se.m_damageModifier = 1.1f; });
            // Lightfoot template, so BaseOf hands Cellar.Add "MeadBaseLightFoot".
            // m_runStaminaDrainModifier -0.3 is the stated 30 % cheaper running.
            Mead("Wolfpack", "Wolfpack mead", "Wolves run all night. Running costs 30 % less stamina for 10 minutes.",
                 "Run with the pack. −30 % running stamina.", 10, "km_run", Lightfoot, Make.Rgb(0.85f, 0.85f, 0.95f), 6,
                 Make.Use(("WolfMeat", 2), ("KM_Crowberries", 6), ("Honey", 6)), se => se.m_runStaminaDrainModifier = -0.3f);
            // Jump height is a Vector3 that changes only y: 0.15 gives +15 %. Jump stamina uses
            // -0.15.
            Mead("Goat", "Goat's mead", "Thyme and crowberries from the high slopes. Jump 15 % higher and jumping costs 15 % less stamina for 10 minutes. The lightfoot mead does better.",
                 "Sure-footed as a goat. +15 % jump height, −15 % jump stamina.", 10, "km_jump", Lightfoot, Make.Rgb(1f, 1f, 0.85f), 6,
                 Make.Use(("KM_WildThyme", 4), ("KM_Crowberries", 6), ("Honey", 6)), se => { se.m_jumpModifier = new Vector3(0f, 0.15f, 0f); se.m_jumpStaminaUseModifier = -0.15f; });
            // The jump tier after Goat (+35 % height, -40 % stamina). It also takes
            // m_fallDamageModifier -0.5, the same half fall damage that Feather gives.
            Mead("Vidar", "Mead of Vidar", "Vidar's thick shoe will tread down the wolf's jaw at the end of days. Jump 35 % higher, jumping costs 40 % less stamina and falls hurt half as much for 10 minutes.",
                 "Vidar's stride. +35 % jump height, −40 % jump stamina, half fall damage.", 10, "km_jump", Lightfoot, Make.Rgb(0.85f, 0.95f, 1f), 6,
                 Make.Use(("KM_MeadGoat", 2), ("Feathers", 4), ("KM_Fireweed", 4), ("Honey", 10)), se => { se.m_jumpModifier = new Vector3(0f, 0.35f, 0f); se.m_jumpStaminaUseModifier = -0.4f; se.m_fallDamageModifier = -0.5f; });
            // m_fallDamageModifier -0.5 gives half fall damage. Freyja below chains on this mead.
            Mead("Feather", "Feather mead", "Feathers and Iceland moss – do not ask how it tastes. Falls hurt half as much for 10 minutes.",
                 "Land softly. Half fall damage.", 10, "km_fall", Lightfoot, Make.Rgb(1f, 1f, 1f), 6,
                 Make.Use(("Feathers", 6), ("KM_IcelandMoss", 4), ("Honey", 6)), se => se.m_fallDamageModifier = -0.5f);
            // m_fallDamageModifier -1 removes fall damage entirely. m_maxMaxFallSpeed 12 is the
            // slow-fall part. It yields 4 per base.
            Mead("Freyja", "Freyja's falcon mead", "Freyja's falcon cloak in a cup. You take no fall damage and fall slowly for 10 minutes.",
                 "Freyja's falcon cloak. No fall damage, slow falling.", 10, "km_fall", Lightfoot, Make.Rgb(0.95f, 0.85f, 0.7f), 4,
                 Make.Use(("KM_MeadFeather", 2), ("Feathers", 10), ("KM_YggaBuds", 4), ("Honey", 10)), se => { se.m_fallDamageModifier = -1f; se.m_maxMaxFallSpeed = 12f; });
            // Swim speed 0.4 and swim stamina -0.6 give the stated +40 % and -60 %. Njord also
            // sets swim speed, at 0.2.
            Mead("Selkie", "Selkie's mead", "Seal blubber and kelp. You swim 40 % faster and swimming costs 60 % less stamina for 10 minutes.",
                 "Swim like a selkie. +40 % swim speed, −60 % swim stamina.", 10, "km_swim", Swimmer, Make.Rgb(0.7f, 0.85f, 0.95f), 6,
                 Make.Use(("SealBlubber", 2), ("KM_Kelp", 6), ("Honey", 10)), se => { se.m_swimSpeedModifier = 0.4f; se.m_swimStaminaUseModifier = -0.6f; });

            // --- Winter and positioning ---------------------------------------------------
            Mead("Glogg", "Glögg", "Hot spiced mead with dried cherries, sloes and caraway, the drink of long winter nights. +15 % health and stamina regeneration for 20 minutes.",
                 "Warm to the toes. +15 % health and stamina regeneration.", 20, "km_regen_st", Tasty, Make.Rgb(0.85f, 0.4f, 0.4f), 6,
                 Make.Use(("KM_KitchenMead", 2), ("KM_DriedCherries", 4), ("KM_Sloes", 4), ("KM_Caraway", 2)), se => { se.m_healthRegenMultiplier = 1.15f; se.m_staminaRegenMultiplier = 1.15f; });
            // The effect is BuffDef.ComfortBonus 2. The SE_Stats are left unchanged.
            Mead("Fireside", "Fireside mead", "Chamomile and dried apple rings in warm honey mead. Drink it before you rest by the fire or go to bed: for 20 minutes your home counts as two comfort levels cosier, so you stay rested longer.",
                 "Warm and drowsy. Comfort +2.", 20, "km_comfort", Tasty, Make.Rgb(1f, 0.7f, 0.4f), 6,
                 Make.Use(("KM_Chamomile", 4), ("KM_DriedAppleRings", 4), ("Honey", 6)), se => { }, buff => buff.ComfortBonus = 2);
            // Frigg sets two BuffDef fields in one callback: ComfortBonus 4 and RestedFactor 1.5,
            // the "half as long again" in the text. It chains on KM_MeadFireside and shares
            // km_comfort.
            Mead("Frigg", "Mead of Frigg", "Frigg keeps the keys of every hall and watches over every hearth. For 30 minutes your home counts as four comfort levels cosier, and any rest by the fire or in bed lasts half as long again.",
                 "Frigg watches over your hearth. Comfort +4, Rested lasts 50 % longer.", 30, "km_comfort", Tasty, Make.Rgb(1f, 0.62f, 0.55f), 4,
                 Make.Use(("KM_MeadFireside", 2), ("KM_YggSpice", 2), ("KM_Prunes", 4), ("Honey", 10)), se => { }, buff => { buff.ComfortBonus = 4; buff.RestedFactor = 1.5f; });

            // --- Hunt, peace and hoard -------------------------------------------------------
            // SpawnRate is read by HuntMeads: 2 halves the spawn interval near the drinker and
            // doubles the cap, 0.25 makes the interval four times as long. Both share km_spawn,
            // so one replaces the other. CoinLuck and NetCatch are read by HuntMeads and Patches.
            Mead("WildHunt", "Mead of the wild hunt", "Wolf meat, crowberries and a wolf's head on dark honey. Odin's wild hunt rides with you: creatures come twice as often around you for 10 minutes.",
                 "The wild hunt rides with you. Creatures spawn twice as often near you.", 10, "km_spawn", Bzerker, Make.Rgb(0.75f, 0.7f, 0.85f), 6,
                 Make.Use(("TrophyWolf", 1), ("WolfMeat", 2), ("KM_Crowberries", 4), ("Honey", 10)), se => { }, b => b.SpawnRate = 2f);
            // SpawnRate 0.25 here, against WildHunt's 2. The two differ in template, duration (20
            // vs 10 minutes) and recipe, but share km_spawn.
            Mead("Peace", "Mead of peace", "Dandelion, chamomile and meadowsweet in mild honey. The land grows quiet around you: creatures come four times as seldom for 20 minutes.",
                 "Frith on the land. Creatures spawn four times as seldom near you.", 20, "km_spawn", Tasty, Make.Rgb(1f, 1f, 0.75f), 6,
                 Make.Use(("Dandelion", 6), ("KM_Chamomile", 4), ("KM_Meadowsweet", 2), ("Honey", 6)), se => { }, b => b.SpawnRate = 0.25f);
            // CoinLuck is a plain flag on the buff, and the SE_Stats are left unchanged. Coins are
            // themselves an ingredient (25 per base).
            Mead("Andvari", "Mead of Andvari's hoard", "Andvari the dwarf hoarded gold under a waterfall. Amber and silver in the brew: for 10 minutes about every second kill pays in coins, and the coins in a found chest double the first time it is opened.",
                 "Andvari's luck. Kills often drop coins, coins in found chests double.", 10, "km_coins", Tasty, Make.Rgb(1f, 0.85f, 0.45f), 6,
                 Make.Use(("Amber", 2), ("Coins", 25), ("Honey", 10)), se => { }, b => b.CoinLuck = true);
            // NetCatch is also only a flag. The catch count in the text (2, plus one per 20
            // fishing skill, up to 5) is worked out by whatever reads the flag, not here.
            Mead("NetCatch", "Rán's net mead", "Rán casts her net over the sea and keeps what she catches. Kelp and mussels in briny honey: for 10 minutes every catch brings 2 fish, one more for every 20 fishing skill, up to 5.",
                 "Rán's net. Every catch brings extra fish, more with fishing skill.", 10, "km_netcatch", Swimmer, Make.Rgb(0.55f, 0.75f, 0.8f), 6,
                 Make.Use(("KM_Kelp", 6), ("KM_BlueMussels", 4), ("Fish1", 1), ("Honey", 6)), se => { }, b => b.NetCatch = true);

            // --- Raw buffs ------------------------------------------------------------------
            c.Buffs.Add(Make.Buff("KM_SE_GoldenRoot", "Golden root", "Roseroot steadies the arm. −15 % attack and block stamina.", 10f,
                 "KM_RoserootBrew", "km_stamina_use",
                 se => { se.m_attackStaminaUseModifier = -0.15f; se.m_blockStaminaUseModifier = -0.15f; }));

            // --- Systemized producers ---------------------------------------------------------
            c.Items.Add(new ItemDef { Id = "KM_MeadBaseRoseroot", CloneFrom = BaseOf(Bzerker), Tint = Make.Rgb(1f, 0.85f, 0.5f),
                NameEn = "Mead base: Roseroot mead", DescEn = "Ready for the fermenter. Becomes 6 × Roseroot mead. Effect: Attacks and blocks cost 15 % less stamina for 10 minutes.", Station = "piece_MeadCauldron",
                Ingredients = Make.Use(("KM_Roseroot", 4), ("KM_WildThyme", 2), ("Honey", 6)) });
            // Built by hand because its id, KM_RoserootBrew, does not have the KM_Mead+key form
            // that Cellar.Add derives. It points at the GoldenRoot buff added directly above, and
            // at the hand-built base just before it. Einherjar consumes it by this id.
            c.Items.Add(new ItemDef { Id = "KM_RoserootBrew", CloneFrom = Bzerker, Tint = Make.Rgb(1f, 0.85f, 0.5f),
                NameEn = "Roseroot mead", Drink = true,
                DescEn = "Golden roseroot mead from the mountains. Attacks and blocks cost 15 % less stamina for 10 minutes. Berserkir mead does more, for a much shorter time.",
                Buff = "KM_SE_GoldenRoot", FermentFrom = "KM_MeadBaseRoseroot", FermentAmount = 6 });

            // The buff for the hand-built Skald's mead. Its modifier is 0.2, between Saga's 0.1
            // and Poetry's 0.4, and it shares km_learning with both.
            c.Buffs.Add(Make.Buff("KM_SE_SkaldsMead", "Skald's mead", "Every lesson sticks. +20 % skill gain.", 30f, "KM_SkaldsMead", "km_learning",
                se => { se.m_raiseSkill = Skills.SkillType.All; se.m_raiseSkillModifier = 0.2f; }));
            // The base id, KM_SkaldsMeadBase, puts "Base" after the name instead of after
            // "KM_Mead", so it too is outside Cellar.Add's scheme. It consumes one KM_MeadSaga.
            c.Items.Add(new ItemDef { Id = "KM_SkaldsMeadBase", CloneFrom = BaseOf(Tasty), Tint = Make.Rgb(0.7f, 0.8f, 1f),
                NameEn = "Mead base: Skald's mead", DescEn = "Kitchen mead, royal jelly, Ygg buds and a saga mead. Ready for the fermenter. Becomes 4 × Skald's mead. Effect: You learn every skill 20 % faster for 30 minutes.",
                Station = "piece_MeadCauldron",
                Ingredients = Make.Use(("KM_KitchenMead", 3), ("RoyalJelly", 2), ("KM_YggaBuds", 2), ("KM_MeadSaga", 1)) });
            // FermentFrom must repeat the base id above exactly. FermentAmount 4 matches the
            // "Becomes 4 ×" written by hand in the base description.
            c.Items.Add(new ItemDef { Id = "KM_SkaldsMead", CloneFrom = Tasty, Tint = Make.Rgb(0.7f, 0.75f, 1f),
                NameEn = "Skald's mead", Drink = true,
                DescEn = "The skalds' mead. You learn every skill 20 % faster for 30 minutes.",
                Buff = "KM_SE_SkaldsMead", FermentFrom = "KM_SkaldsMeadBase", FermentAmount = 4 });

            // ToArray copies the accumulated lists into fixed arrays. Items added to the Cellar
            // after this point would not appear in the set.
            return new ContentSet { Name = "Meads", Items = c.Items.ToArray(), Buffs = c.Buffs.ToArray() };
        }
    }
}
