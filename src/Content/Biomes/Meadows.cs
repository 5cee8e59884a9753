/*
 * Defines the Meadows food content as data: status effects, raw and cooked items, wild pickable
 * plants, plantable crops, one fruit tree, extra creature drops and seasonal feasts, all gathered
 * into one ContentSet. Entries refer to each other only by string ids. A raw item from a plant or
 * drop feeds quern, cauldron, oven or fermenter entries, those products feed soups and drinks, and
 * finished dishes feed the feasts. Items name a buff by id and each buff names its item back, so
 * both sides must change together. The only code is a few helpers that reuse colours, paint and
 * models across the item, plant, crop and tree stages of one ingredient.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elvatec.Content.Biomes
{
    /// <summary>
    /// Static holder with nothing that runs on its own: the type initializer fills its readonly
    /// fields, and Set is the only public member, so anything using this content reads it through
    /// Meadows.Set. Because every field is readonly, the references cannot be reassigned after
    /// initialization. That does not freeze what they point at, though: the arrays, the dictionary
    /// and the definition objects can still be changed through those references.
    /// </summary>
    internal static class Meadows
    {
        /// <summary>
        /// One tint shared by the nettle item, the wild nettle pickable and the planted nettle
        /// crop, so all three stages of the plant match. Change it here rather than in a single
        /// entry, or the stages will drift apart. Make.Rgb yields the Color this field is typed as,
        /// and its three values lie in the 0–1 range that UnityEngine.Color channels use. It must
        /// stay declared above Set, because static field initializers run in textual order. Placed
        /// after Set, it would still be the default all-zero Color when Set's initializer read it.
        /// </summary>
        private static readonly Color NettleGreen = Make.Rgb(0.55f, 0.8f, 0.45f);
        /// <summary>
        /// Paint map keyed by string, built from the onion material name "onion_ripe" and a pale
        /// cream colour. The same Dictionary instance is assigned to the wild leek item, its
        /// pickable and its crop, so a change made through any of those references is seen by all
        /// three. Like NettleGreen, it has to be initialized before Set. If the declaration moved
        /// below Set, the three entries that use it would receive null, because C# runs static
        /// field initializers top to bottom.
        /// </summary>
        private static readonly Dictionary<string, MaterialPaint> LeekBulb = Make.PaintKeep(
            "onion_ripe", Make.Rgb(0.95f, 0.96f, 0.86f));

        /// <summary>
        /// Builds the crab apple model at a caller-chosen scale, with fixed hex colours for the
        /// skin, stem and leaf parts. It is a method rather than a field so that the inventory item
        /// (1.5f) and the tree's fruit (1.8f) can share one colour scheme while differing in size.
        /// Make.Model is called again on each use, so changing a colour here changes both places at
        /// once, while each call site keeps its own scale.
        /// </summary>
        private static ModelRef CrabApple(float scale) =>
            Make.Model("crabapple", scale, ("skin", "B3282D"), ("stem", "5A3A1E"), ("leaf", "4E7A2E"));

        /// <summary>
        /// Hazelnut counterpart of CrabApple: fixed shell, cap and husk colours, with the scale set
        /// by the caller. It is used at 1.5f for the KM_Hazelnuts item and at 1.6f for the fruit
        /// shown on KM_HazelBush. KM_ToastedHazelnuts calls Make.Model with the same "hazelnuts"
        /// model name but its own darker colours instead of this helper. Recolouring here therefore
        /// leaves the toasted nuts unchanged, and a change to the part names must be made in both
        /// places.
        /// </summary>
        private static ModelRef Hazelnuts(float scale) =>
            Make.Model("hazelnuts", scale, ("shell", "8B5A2B"), ("cap", "C9A66B"), ("husk", "6E8B3D"));

        /// <summary>
        /// The whole biome as one object graph, built once by the type initializer from the helpers
        /// and shared values above. Links go through Id strings, so an id used as Item, Seed,
        /// Fruit, CookFrom, FermentFrom, Buff or ingredient must match its definition character for
        /// character; a misspelt id compiles without complaint. Traced example: KM_MeadMust takes 6
        /// honey and 3 meadowsweet, and KM_KitchenMead's FermentAmount of 6 matches "Becomes 6 ×
        /// Kitchen mead" in the must's description. The honey mead stew and the steamed mussels
        /// each take one kitchen mead, so one must covers six such dishes.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Meadows",

            Buffs = new[]
            {
                Make.Buff("KM_SE_MeadWarmth", "Mead warmth",
                    "Warm honey mead in the belly. +15 % stamina regeneration.",
                    30f, "KM_HoneyMeadStew", null,
                    se => { se.m_staminaRegenMultiplier = 1.15f; }),
                Make.Buff("KM_SE_LightFooted", "Light-footed",
                    "Crisp cider makes the legs light. −20 % running stamina.",
                    10f, "KM_CrabAppleCider", "km_run",
                    se => { se.m_runStaminaDrainModifier = -0.2f; }),
                Make.Buff("KM_SE_YarrowMending", "Yarrow mending",
                    "Old warriors drank yarrow to close their wounds. +10 % health regeneration.",
                    10f, "KM_YarrowTea", "km_regen_hp",
                    se => { se.m_healthRegenMultiplier = 1.10f; }),
                Make.Buff("KM_SE_KitchenMead", "Kitchen mead",
                    "A mild everyday mead. +10 % stamina regeneration.",
                    5f, "KM_KitchenMead", "km_regen_st",
                    se => { se.m_staminaRegenMultiplier = 1.10f; }),
                Make.Buff("KM_SE_ChamomileCalm", "Calm",
                    "Chamomile settles the nerves. You are staggered less easily.",
                    10f, "KM_ChamomileTea", "km_calm",
                    se => { se.m_staggerModifier = -0.25f; }),
                Make.Buff("KM_SE_Kraftskiva", "Crayfish party",
                    "Songs, crayfish and far too much ale. +20 % stamina regeneration, +10 % skill gain.",
                    50f, "KM_FeastKraftskiva_Material", null,
                    se =>
                    {
                        // Feast buff set through the effect object se. Multiplier fields take a
                        // factor and modifier fields take a signed fraction, and the descriptions
                        // read them that way. Here 1.20 is the "+20 % stamina regeneration" of the
                        // text, 1.15 elsewhere reads as +15 %, and −0.2 on run drain reads as −20
                        // %. Nothing in this file ties a number to its description string, so
                        // changing one means editing the other by hand. The duration argument 50f
                        // is shared by all three feast buffs and is larger than any dish or drink
                        // buff uses.
                        se.m_staminaRegenMultiplier = 1.20f;
                        // SkillType.All targets every skill at once rather than a single one,
                        // which is what backs the general "+10 % skill gain" in the description.
                        // It is set as a pair with m_raiseSkillModifier on the next line. It is
                        // the only skill-related setting among all the buffs in this set, so the
                        // crayfish party is the one source of faster learning here.
                        se.m_raiseSkill = Skills.SkillType.All;
                        // 0.1 is the fraction behind "+10 %" in the text. Unlike the stamina
                        // multiplier two lines up, which is written as one plus the bonus, this
                        // modifier holds the bonus alone. That matches the other modifier fields
                        // in this file: −0.2 and −0.1 on run drain, −0.25 on stagger and 0.05 on
                        // speed. Writing 1.1 here would break that pattern and no longer match the
                        // "+10 %" the description promises.
                        se.m_raiseSkillModifier = 0.1f;
                    }),
                Make.Buff("KM_SE_Haymaker", "Haymaker",
                    "Fed like a harvest crew. +15 % stamina regeneration, −10 % running stamina.",
                    50f, "KM_FeastHaymaking_Material", null,
                    se =>
                    {
                        // Uses the same 1.15 regeneration factor as the honey mead stew's Mead
                        // warmth buff, and pairs it with a smaller version of the cider's
                        // running-cost cut. The haymaking feast thus blends two effects that
                        // single items give separately. Unlike the other two feasts, its FeastDef
                        // below sets no OnlyInMonth.
                        se.m_staminaRegenMultiplier = 1.15f;
                        // −0.1 is the "−10 % running stamina" of the description. The sign follows
                        // the cider buff, whose −0.2 is described as running costing 20 % less, so
                        // a negative value here reads as cheaper running. A positive value would
                        // mean the opposite in the descriptions' terms. This is half the cider's
                        // cut, so the feast's own number is the weaker of the two.
                        se.m_runStaminaDrainModifier = -0.1f;
                    }),
                Make.Buff("KM_SE_Midsummer", "Midsummer",
                    "You danced around the maypole all night. +5 % movement speed, +15 % stamina regeneration.",
                    50f, "KM_FeastMidsummer_Material", null,
                    se =>
                    {
                        // m_speedModifier is read as "+5 % movement speed" in the text. No other
                        // buff in this set assigns it, so this is the only place the Meadows
                        // content changes movement speed. Like every lambda passed to Make.Buff,
                        // this one only assigns fields on se, and anything it leaves unassigned
                        // keeps whatever value the effect object already has.
                        se.m_speedModifier = 0.05f;
                        // The same 1.15 as Haymaker and Mead warmth, so the Midsummer table adds
                        // speed on top of that common regeneration level rather than raising it.
                        // The regeneration factors across this set are 1.10 (Kitchen mead), 1.15
                        // (three buffs) and 1.20 (Crayfish party). The Kräftskiva buff is
                        // therefore the strongest regeneration here, and any retuning should keep
                        // the descriptions' percentages in step with these factors.
                        se.m_staminaRegenMultiplier = 1.15f;
                    }),
            },

            Items = new[]
            {
                // ---- ingredients ---------------------------------------
                new ItemDef
                {
                    // First item and the pattern for the rest. CloneFrom names an existing game
                    // item to copy, and Paint, Tint or Model change its look. Station with
                    // Ingredients and an optional Amount give a crafting recipe. CookFrom with
                    // CookStation and CookSeconds turn one named raw item into this one, and
                    // FermentFrom with FermentAmount give a fermenter result. Only some entries
                    // carry Food; nettles and elderberries, whose descriptions warn against eating
                    // them raw, have none. IconFrom points at the plant id KM_Pickable_WildLeek in
                    // Plants, so that id must keep matching.
                    Id = "KM_WildLeek", CloneFrom = "Onion", Paint = LeekBulb,
                    IconFrom = "KM_Pickable_WildLeek",
                    NameEn = "Wild leek",
                    DescEn = "Pungent wild leek, eaten raw by hungry wanderers. Grows in small patches " +
                             "in the Meadows – only in land you have not explored yet. Replant it with " +
                             "the cultivator.",
                    Food = Make.Food(5, 12, 1, 10, 0),
                },
                new ItemDef
                {
                    Id = "KM_Hazelnuts", CloneFrom = "Raspberry",
                    NameEn = "Hazelnuts", Model = Hazelnuts(1.5f),
                    DescEn = "A handful of hazelnuts from the hazel bushes of the Meadows. Toast " +
                             "them in a clay oven – and plant new hazel bushes with the seed pouch.",
                    Food = Make.Food(10, 18, 1, 20, 0),
                },
                new ItemDef
                {
                    Id = "KM_Nettles", CloneFrom = "Kale", Tint = NettleGreen,
                    NameEn = "Nettles",
                    DescEn = "Stinging nettles, best not eaten raw. They grow wild in the Meadows and " +
                             "the Black Forest and can be replanted with the cultivator.",
                },
                new ItemDef
                {
                    Id = "KM_CrabApple", CloneFrom = "Raspberry",
                    NameEn = "Crab apple", Model = CrabApple(1.5f),
                    DescEn = "Small, sour red apples from the crab apple trees of the Meadows. Better " +
                             "dried or cooked than raw. Plant one with the seed pouch to grow a tree.",
                    Food = Make.Food(8, 22, 1, 15, 0),
                },
                new ItemDef
                {
                    Id = "KM_Sorrel", CloneFrom = "Raspberry",
                    NameEn = "Sorrel",
                    Model = Make.Model("herb_bundle", 1.4f,
                        ("leaf", "6FA040"), ("stem", "4A6B2A"), ("twine", "B59A6A")),
                    DescEn = "Sour leaves from the meadows. The old folk chewed them against the scurvy.",
                    Food = Make.Food(4, 14, 1, 10, 0),
                },
                new ItemDef
                {
                    Id = "KM_Meadowsweet", CloneFrom = "Raspberry",
                    NameEn = "Meadowsweet",
                    Model = Make.Model("flower_bunch", 1.4f,
                        ("stem", "4E7A2E"), ("flower", "F2E6C8"), ("leaf", "5C8F3A")),
                    DescEn = "Fragrant cream-white blossoms from damp meadows. The name says it all: the mead herb.",
                },
                new ItemDef
                {
                    Id = "KM_Goosefoot", CloneFrom = "Raspberry",
                    NameEn = "Goosefoot",
                    Model = Make.Model("herb_bundle", 1.4f,
                        ("leaf", "7F9A6A"), ("stem", "4A6B2A"), ("twine", "B59A6A")),
                    DescEn = "Fat hen: greens and seeds for the porridge pot. It grows wherever people once lived.",
                },
                new ItemDef
                {
                    Id = "KM_Yarrow", CloneFrom = "Raspberry",
                    NameEn = "Yarrow",
                    Model = Make.Model("flower_bunch", 1.4f,
                        ("stem", "4E7A2E"), ("flower", "F5F3EA"), ("leaf", "6E8F4A")),
                    DescEn = "Bitter white blossoms. Warriors used yarrow to stop bleeding, brewers to bitter their ale.",
                },
                new ItemDef
                {
                    Id = "KM_Elderberries", CloneFrom = "Raspberry",
                    NameEn = "Elderberries",
                    Model = Make.Model("berry_umbel", 1.4f, ("berry", "2A1830"), ("stem", "6B4A2A")),
                    DescEn = "Dark berries in heavy clusters from the elder bushes of the Meadows. " +
                             "Never eat them raw – cook them first.",
                },
                new ItemDef
                {
                    Id = "KM_Rosehips", CloneFrom = "Raspberry",
                    NameEn = "Rosehips",
                    Model = Make.Model("rosehips", 1.4f,
                        ("skin", "C8401E"), ("tip", "3A2A1A"), ("stem", "4E6B2A")),
                    DescEn = "Bright red hips of the wild rose. Hairy inside, sweet when cooked.",
                },
                new ItemDef
                {
                    Id = "KM_BlueMussels", CloneFrom = "Raspberry",
                    NameEn = "Blue mussels",
                    Model = Make.Model("mussels", 1.4f, ("shell", "2A2F45"), ("inner", "D9A86A")),
                    DescEn = "Blue mussels from the rocks at the shore. Steam them in mead.",
                },
                new ItemDef
                {
                    Id = "KM_Dill", CloneFrom = "Raspberry",
                    NameEn = "Wild dill",
                    Model = Make.Model("herb_bundle", 1.4f,
                        ("leaf", "8DB85A"), ("stem", "6A8A3A"), ("twine", "B59A6A")),
                    DescEn = "Feathery wild dill with yellow umbels. Fish, crayfish and pickles are " +
                             "nothing without it.",
                },
                new ItemDef
                {
                    Id = "KM_Chamomile", CloneFrom = "Raspberry",
                    NameEn = "Chamomile",
                    Model = Make.Model("flower_bunch", 1.4f,
                        ("stem", "5C8A3A"), ("flower", "F4EFC8"), ("leaf", "7AA050")),
                    DescEn = "Little daisy-like flowers that smell of apples. Brewed into tea, they settle the nerves.",
                },
                new ItemDef
                {
                    Id = "KM_Crayfish", CloneFrom = "Raspberry",
                    NameEn = "Crayfish", Weight = 0.30f, StackSize = 30,
                    Model = Make.Model("crayfish", 1.4f,
                        ("shell", "4A4434"), ("claw", "5A5038"), ("eye", "151515")),
                    DescEn = "Freshwater crayfish, caught among the stones at the water's edge. " +
                             "They turn red in the pot.",
                },
                new ItemDef
                {
                    Id = "KM_Burdock", CloneFrom = "Raspberry",
                    NameEn = "Burdock root",
                    Model = Make.Model("root", 1.6f, ("root", "8A6A4A"), ("leaf", "4E7A2E")),
                    DescEn = "A long, earthy root from under the big burdock leaves. Roast it and it tastes almost sweet.",
                },
                new ItemDef
                {
                    Id = "KM_BoarFat", CloneFrom = "Raspberry",
                    NameEn = "Boar fat", Weight = 0.50f, StackSize = 30,
                    Model = Make.Model("fat_chunk", 1.3f, ("fat", "EFE3D0")),
                    DescEn = "A slab of boar fat. Some boars carry more than others. Render it into " +
                             "lard in a clay oven.",
                },
                new ItemDef
                {
                    Id = "KM_BoarBelly", CloneFrom = "Raspberry",
                    NameEn = "Boar belly", Weight = 1.0f, StackSize = 20,
                    Model = Make.Model("bacon_slab", 1.3f, ("meat", "C0605A"), ("fat", "F2E2D2"), ("rind", "D8B0A0")),
                    DescEn = "The fatty belly of a boar. Smoke it over the fire on the cooking station " +
                             "to make bacon – or in a smokehouse, which gets two pieces out of it.",
                },
                new ItemDef
                {
                    Id = "KM_DeerLiver", CloneFrom = "Raspberry",
                    NameEn = "Deer liver", Weight = 0.50f, StackSize = 20,
                    Model = Make.Model("liver", 1.3f, ("liver", "6E1F1A")),
                    DescEn = "Rich and dark. Grill it on the cooking station or bake it into liver pâté.",
                },
                new ItemDef
                {
                    Id = "KM_NeckEggs", CloneFrom = "Raspberry",
                    NameEn = "Neck eggs", StackSize = 30,
                    Model = Make.Model("frogspawn", 1.4f, ("jelly", "C8D6A0"), ("dot", "1E1E1E")),
                    DescEn = "Slimy neck eggs from the shallows. Better baked than raw.",
                },

                // ---- pantry --------------------------------------------
                new ItemDef
                {
                    Id = "KM_WildLeekPaste", CloneFrom = "QueensJam", Tint = Make.Rgb(0.55f, 1.0f, 0.45f),
                    NameEn = "Wild leek paste",
                    DescEn = "Wild leek ground with hazelnuts on the quern. A seasoning that turns " +
                             "plain dishes into something better.",
                    Station = "KM_piece_Quern", Amount = 2,
                    Ingredients = Make.Use(("KM_WildLeek", 3), ("KM_Hazelnuts", 2)),
                },
                new ItemDef
                {
                    Id = "KM_Lard", CloneFrom = "QueensJam", Paint = Make.PaintFlat("jamjar", Make.Hex("F2ECDC")),
                    NameEn = "Lard",
                    DescEn = "Boar fat rendered in a clay oven. Every good Viking kitchen runs on lard.",
                    CookFrom = "KM_BoarFat", CookStation = "KM_piece_ClayOven", CookSeconds = 30f,
                },
                new ItemDef
                {
                    Id = "KM_AcornFlour", CloneFrom = "OatFlour", Tint = Make.Rgb(0.72f, 0.58f, 0.42f),
                    NameEn = "Acorn meal",
                    DescEn = "Acorns, leached and ground on the quern. Bread for lean winters.",
                    Station = "KM_piece_Quern", Amount = 2,
                    Ingredients = Make.Use(("Acorn", 5)),
                },
                new ItemDef
                {
                    Id = "KM_GroundHazelnuts", CloneFrom = "Raspberry",
                    NameEn = "Hazelnut meal", Model = Make.Pile("C49A6A", 1.4f),
                    DescEn = "Hazelnuts ground to a coarse meal on the quern. Sweetens bread and cake.",
                    Station = "KM_piece_Quern", Amount = 2,
                    Ingredients = Make.Use(("KM_Hazelnuts", 4)),
                },
                new ItemDef
                {
                    Id = "KM_CrabAppleSauce", CloneFrom = "QueensJam", Tint = Make.Rgb(1.0f, 0.85f, 0.5f),
                    NameEn = "Crab apple sauce",
                    DescEn = "Tart apple sauce. Made for roast boar.",
                    Station = "piece_cauldron", Amount = 2,
                    Ingredients = Make.Use(("KM_CrabApple", 4), ("Honey", 1)),
                },
                new ItemDef
                {
                    Id = "KM_BoneStock", CloneFrom = "OatMilk", Tint = Make.Rgb(1.0f, 0.92f, 0.8f),
                    NameEn = "Bone stock",
                    DescEn = "Bones boiled for a long, long time. The base of every good broth.",
                    Station = "piece_cauldron", Amount = 2,
                    Ingredients = Make.Use(("BoneFragments", 4), ("KM_WildLeek", 1)),
                },
                new ItemDef
                {
                    Id = "KM_SorrelSauce", CloneFrom = "QueensJam", Tint = Make.Rgb(0.75f, 1.0f, 0.6f),
                    NameEn = "Sorrel sauce",
                    DescEn = "Sour green sorrel sauce, whipped with lard. The old way to serve fish.",
                    Station = "piece_cauldron", Amount = 2,
                    Ingredients = Make.Use(("KM_Sorrel", 3), ("KM_Lard", 1)),
                },
                new ItemDef
                {
                    Id = "KM_FishStock", CloneFrom = "OatMilk", Tint = Make.Rgb(0.7f, 0.8f, 0.95f),
                    NameEn = "Fish stock",
                    DescEn = "Perch simmered with wild leek and dill. Smells of the harbour.",
                    Station = "piece_cauldron", Amount = 2,
                    Ingredients = Make.Use(("Fish1", 2), ("KM_WildLeek", 1), ("KM_Dill", 1)),
                },
                new ItemDef
                {
                    Id = "KM_ElderberrySyrup", CloneFrom = "QueensJam", Tint = Make.Rgb(0.5f, 0.3f, 0.6f),
                    NameEn = "Elderberry syrup",
                    DescEn = "Dark elderberry syrup, boiled long enough to be safe.",
                    Station = "piece_cauldron", Amount = 2,
                    Ingredients = Make.Use(("KM_Elderberries", 4), ("Honey", 1)),
                },

                // ---- fermenter bases -----------------------------------
                new ItemDef
                {
                    Id = "KM_MeadMust", CloneFrom = "MeadBaseTasty", Tint = Make.Rgb(1.0f, 0.9f, 0.55f),
                    NameEn = "Mead base: Kitchen mead",
                    DescEn = "Honey and meadowsweet. Ready for the fermenter. Becomes 6 × Kitchen mead.",
                    Station = "piece_MeadCauldron",
                    Ingredients = Make.Use(("Honey", 6), ("KM_Meadowsweet", 3)),
                },
                new ItemDef
                {
                    Id = "KM_KitchenMead", CloneFrom = "MeadTasty", Tint = Make.Rgb(1.0f, 0.85f, 0.45f),
                    NameEn = "Kitchen mead", Drink = true,
                    DescEn = "Plain everyday mead. Cooks braise, glaze and stew with it – drink it and " +
                             "your breath comes back a little faster for 5 minutes.",
                    Buff = "KM_SE_KitchenMead", FermentFrom = "KM_MeadMust", FermentAmount = 6,
                },
                new ItemDef
                {
                    Id = "KM_CiderMust", CloneFrom = "BarleyWineBase", Tint = Make.Rgb(0.9f, 1.0f, 0.6f),
                    NameEn = "Cider base",
                    DescEn = "Crushed crab apples with honey. Ready for the fermenter. Becomes " +
                             "6 × Crab apple cider.",
                    Station = "piece_MeadCauldron",
                    Ingredients = Make.Use(("KM_CrabApple", 8), ("Honey", 2)),
                },
                new ItemDef
                {
                    Id = "KM_CiderVinegar", CloneFrom = "MeadTasty", Tint = Make.Rgb(0.90f, 0.88f, 0.65f),
                    NameEn = "Cider vinegar",
                    DescEn = "Cider left in the fermenter far too long. Sour enough to pickle anything.",
                    FermentFrom = "KM_CrabAppleCider", FermentAmount = 2,
                },

                // ---- cooked ingredients --------------------------------
                new ItemDef
                {
                    Id = "KM_Bacon", CloneFrom = "Raspberry",
                    NameEn = "Bacon", Weight = 0.50f, StackSize = 20,
                    Model = Make.Model("bacon_slab", 1.3f, ("meat", "8A3A22"), ("fat", "E0C8A0"), ("rind", "9A5A30")),
                    DescEn = "Boar belly smoked over the fire or in the smokehouse. " +
                             "Good alone, better in everything.",
                    Food = Make.Food(32, 20, 2, 25, 0),
                    CookFrom = "KM_BoarBelly", CookStation = "piece_cookingstation", CookSeconds = 40f,
                },
                new ItemDef
                {
                    Id = "KM_ToastedHazelnuts", CloneFrom = "Raspberry",
                    NameEn = "Toasted hazelnuts",
                    Model = Make.Model("hazelnuts", 1.5f, ("shell", "5E3A1A"), ("cap", "A07A48"), ("husk", "6A5A30")),
                    DescEn = "Hazelnuts toasted in the clay oven. Crunchy and long-lasting – and the " +
                             "start of a porter's mead.",
                    Food = Make.Food(12, 22, 1, 25, 0),
                    CookFrom = "KM_Hazelnuts", CookStation = "KM_piece_ClayOven", CookSeconds = 20f,
                },
                new ItemDef
                {
                    Id = "KM_FriedNeckEggs", CloneFrom = "CookedEgg", Tint = Make.Rgb(0.95f, 1.0f, 0.85f),
                    NameEn = "Ember-baked neck eggs",
                    DescEn = "Neck eggs baked in the hot clay oven. Nobody asks where they came from.",
                    Food = Make.Food(20, 20, 2, 20, 0),
                    CookFrom = "KM_NeckEggs", CookStation = "KM_piece_ClayOven", CookSeconds = 20f,
                },
                new ItemDef
                {
                    Id = "KM_GrilledDeerLiver", CloneFrom = "Raspberry",
                    NameEn = "Grilled deer liver", Weight = 0.50f, StackSize = 20,
                    Model = Make.Model("liver", 1.3f, ("liver", "4A2416")),
                    DescEn = "Liver grilled over the fire. Strength for the hunt.",
                    Food = Make.Food(45, 14, 3, 20, 0),
                    CookFrom = "KM_DeerLiver", CookStation = "piece_cookingstation", CookSeconds = 25f,
                },
                new ItemDef
                {
                    Id = "KM_RoastedBurdock", CloneFrom = "Raspberry",
                    NameEn = "Roasted burdock", Model = Make.Model("root", 1.6f, ("root", "5E3E24"), ("leaf", "4A4A2A")),
                    DescEn = "Burdock root roasted in the clay oven until it is soft and sweet.",
                    Food = Make.Food(12, 26, 1, 20, 0),
                    CookFrom = "KM_Burdock", CookStation = "KM_piece_ClayOven", CookSeconds = 25f,
                },
                new ItemDef
                {
                    Id = "KM_DriedAppleRings", CloneFrom = "BoarJerky", Tint = Make.Rgb(1.0f, 0.85f, 0.5f),
                    NameEn = "Dried apple rings",
                    DescEn = "Crab apple rings dried on the rack or in the warm clay oven. Light to carry, slow to fade.",
                    Food = Make.Food(10, 26, 1, 45, 0),
                    CookFrom = "KM_CrabApple", CookStation = "KM_piece_ClayOven", CookSeconds = 30f,
                },
                new ItemDef
                {
                    Id = "KM_AcornFlatbread", CloneFrom = "Raspberry",
                    NameEn = "Acorn flatbread", Model = Make.Flatbread("9A7A52", "4A3020"),
                    DescEn = "Acorn meal patted flat and baked on the hot floor of the clay oven. " +
                             "Hard as a shield – and it keeps you going for ages.",
                    Food = Make.Food(16, 30, 2, 40, 0),
                    CookFrom = "KM_AcornFlour", CookStation = "KM_piece_ClayOven", CookSeconds = 30f,
                },
                new ItemDef
                {
                    Id = "KM_AppleCakeUnbaked", CloneFrom = "Raspberry",
                    NameEn = "Unbaked apple cake", Model = Make.Dough("D8C08A", "F2EEE4"),
                    DescEn = "Hazelnut meal, apple sauce and neck eggs worked into a dough. " +
                             "Bake it in a clay oven.",
                    Station = "piece_preptable",
                    Ingredients = Make.Use(("KM_GroundHazelnuts", 2), ("KM_CrabAppleSauce", 1), ("KM_NeckEggs", 1)),
                },
                new ItemDef
                {
                    Id = "KM_AppleCake", CloneFrom = "VikingCupcake", Tint = Make.Rgb(1.0f, 0.85f, 0.65f),
                    NameEn = "Äppelkaka",
                    DescEn = "Swedish apple cake: sweet hazelnut crumb over tart crab apples, baked in the clay oven.",
                    Food = Make.Food(20, 60, 2, 30, 0),
                    CookFrom = "KM_AppleCakeUnbaked", CookStation = "KM_piece_ClayOven", CookSeconds = 40f,
                },

                // ---- soups ---------------------------------------------
                new ItemDef
                {
                    Id = "KM_WildLeekSoup", CloneFrom = "OnionSoup", Tint = Make.Rgb(0.62f, 1.0f, 0.45f),
                    NameEn = "Wild leek soup",
                    DescEn = "A hearty broth of wild leek and mushrooms.",
                    Food = Make.Food(20, 30, 2, 25, 0),
                    Station = "KM_piece_HarvestCauldron",
                    Ingredients = Make.Use(("KM_WildLeek", 3), ("Mushroom", 1)),
                },
                new ItemDef
                {
                    Id = "KM_HerbCrustedBoar", CloneFrom = "CookedMeat", NameEn = "Boar braised in wild leek",
                    Paint = Make.PaintKeep("Meat_Cooked", Make.Rgb(0.56f, 0.52f, 0.28f)),
                    DescEn = "Roast boar braised in wild leek paste. Better and longer lasting than plain cooked meat.",
                    Food = Make.Food(46, 14, 3, 30, 0),
                    Station = "KM_piece_HunterCauldron",
                    Ingredients = Make.Use(("CookedMeat", 1), ("KM_WildLeekPaste", 1)),
                },
                new ItemDef
                {
                    Id = "KM_SpringStew", NameEn = "Nettle and boar stew", CloneFrom = "DeerStew", Tint = Make.Rgb(0.75f, 1.0f, 0.6f),
                    DescEn = "Boar meat simmered with nettles and wild leek. The stinging is gone, the strength stays.",
                    Food = Make.Food(40, 22, 3, 25, 0),
                    Station = "KM_piece_HunterCauldron",
                    Ingredients = Make.Use(("RawMeat", 1), ("KM_Nettles", 2), ("KM_WildLeek", 2)),
                },
                new ItemDef
                {
                    Id = "KM_BoarAppleSauce", CloneFrom = "MeatPlatter", Tint = Make.Rgb(1.0f, 0.95f, 0.8f),
                    NameEn = "Boar in crab apple sauce",
                    DescEn = "Roast boar simmered in tart crab apple sauce. A dish for a jarl.",
                    Food = Make.Food(34, 28, 3, 30, 0),
                    Station = "piece_cauldron",
                    Ingredients = Make.Use(("CookedMeat", 1), ("KM_CrabAppleSauce", 1)),
                },
                new ItemDef
                {
                    Id = "KM_RosehipSoup", CloneFrom = "CarrotSoup", Tint = Make.Rgb(1.0f, 0.55f, 0.45f),
                    NameEn = "Nyponsoppa",
                    DescEn = "Sweet, warming rosehip soup. Keeps you going.",
                    Food = Make.Food(12, 48, 2, 25, 0),
                    Station = "KM_piece_HarvestCauldron",
                    Ingredients = Make.Use(("KM_Rosehips", 4), ("Honey", 1)),
                },
                new ItemDef
                {
                    Id = "KM_ElderberrySoup", CloneFrom = "MinceMeatSauce", Tint = Make.Rgb(0.75f, 0.5f, 0.85f),
                    NameEn = "Fläderbärssoppa",
                    DescEn = "Dark elderberry soup with apple. Grandmothers swear it keeps winter colds away.",
                    Food = Make.Food(18, 36, 3, 30, 0),
                    Station = "KM_piece_HarvestCauldron",
                    Ingredients = Make.Use(("KM_Elderberries", 4), ("KM_CrabApple", 2)),
                },
                new ItemDef
                {
                    Id = "KM_HoneyMeadStew", NameEn = "Honey mead stew", CloneFrom = "SerpentStew",
                    Tint = Make.Rgb(1.0f, 0.85f, 0.5f),
                    DescEn = "Boar braised in kitchen mead and honey with wild leek. Warms you from the " +
                             "inside – stamina comes back faster.",
                    Food = Make.Food(32, 28, 3, 30, 0),
                    Buff = "KM_SE_MeadWarmth",
                    Station = "piece_cauldron",
                    Ingredients = Make.Use(("RawMeat", 1), ("KM_KitchenMead", 1), ("Honey", 1), ("KM_WildLeek", 1)),
                },
                new ItemDef
                {
                    Id = "KM_GoosefootGruel", CloneFrom = "YggdrasilPorridge", Tint = Make.Rgb(0.85f, 0.9f, 0.75f),
                    NameEn = "Goosefoot graut",
                    DescEn = "A thick gruel of goosefoot and hazelnuts, the everyday food of every farmstead.",
                    Food = Make.Food(16, 42, 2, 30, 0),
                    Station = "KM_piece_HarvestCauldron",
                    Ingredients = Make.Use(("KM_Goosefoot", 3), ("KM_Hazelnuts", 2)),
                },
                new ItemDef
                {
                    Id = "KM_SorrelGreens", CloneFrom = "Salad", Tint = Make.Rgb(0.8f, 1.0f, 0.7f),
                    NameEn = "Wilted sorrel greens",
                    DescEn = "Sorrel wilted in the pot with wild leek and hazelnuts. Sour, green, alive.",
                    Food = Make.Food(10, 38, 2, 20, 0),
                    Station = "KM_piece_HarvestCauldron",
                    Ingredients = Make.Use(("KM_Sorrel", 3), ("KM_WildLeek", 1), ("KM_Hazelnuts", 1)),
                },
                new ItemDef
                {
                    Id = "KM_BaconAndEggs", CloneFrom = "MushroomOmelette", Tint = Make.Rgb(1.0f, 0.9f, 0.8f),
                    NameEn = "Fläsk och ägg",
                    DescEn = "Crispy bacon, neck eggs and wild leek from one pan. Breakfast of raiders.",
                    Food = Make.Food(44, 26, 3, 25, 0),
                    Station = "KM_piece_HunterCauldron",
                    Ingredients = Make.Use(("KM_Bacon", 1), ("KM_NeckEggs", 2), ("KM_WildLeek", 1)),
                },
                new ItemDef
                {
                    Id = "KM_SteamedMussels", CloneFrom = "SerpentStew", Tint = Make.Rgb(0.75f, 0.8f, 1.0f),
                    NameEn = "Mussels steamed in mead",
                    DescEn = "Blue mussels steamed in kitchen mead with wild leek and dill. " +
                             "The shore's best gift.",
                    Food = Make.Food(32, 32, 3, 30, 0),
                    Station = "piece_cauldron",
                    Ingredients = Make.Use(("KM_BlueMussels", 6), ("KM_KitchenMead", 1), ("KM_WildLeek", 1), ("KM_Dill", 1)),
                },
                new ItemDef
                {
                    Id = "KM_NettleBroth", CloneFrom = "TurnipStew", Tint = Make.Rgb(0.8f, 0.95f, 0.7f),
                    NameEn = "Nässelsoppa",
                    DescEn = "Nettle soup on bone stock with wild leek. Simple food that mends.",
                    Food = Make.Food(22, 26, 4, 30, 0),
                    Station = "piece_cauldron",
                    Ingredients = Make.Use(("KM_BoneStock", 1), ("KM_Nettles", 2), ("KM_WildLeek", 1)),
                },
                new ItemDef
                {
                    Id = "KM_FishSorrel", CloneFrom = "FishCooked", Tint = Make.Rgb(0.9f, 1.0f, 0.85f),
                    NameEn = "Fish in sorrel sauce",
                    DescEn = "Pike poached in sour sorrel sauce, as it was served in the longhouse.",
                    Food = Make.Food(46, 24, 3, 30, 0),
                    Station = "KM_piece_HunterCauldron",
                    Ingredients = Make.Use(("Fish2", 1), ("KM_SorrelSauce", 1)),
                },
                new ItemDef
                {
                    Id = "KM_FishLeekSoup", CloneFrom = "FishSoup", Tint = Make.Rgb(0.85f, 1.0f, 0.8f),
                    NameEn = "Fish and wild leek soup",
                    DescEn = "Fish stock with wild leek and mushrooms. Fishermen's supper.",
                    Food = Make.Food(30, 34, 3, 30, 0),
                    Station = "piece_cauldron",
                    Ingredients = Make.Use(("KM_FishStock", 1), ("KM_WildLeek", 2), ("Mushroom", 1)),
                },
                new ItemDef
                {
                    Id = "KM_ElderFlatbread", CloneFrom = "Raspberry", NameEn = "Flatbread with elderberry syrup",
                    Model = Make.Flatbread("7A4A6A", "3A1E30"),
                    DescEn = "Acorn flatbread soaked in warm elderberry syrup.",
                    Food = Make.Food(20, 42, 2, 45, 0),
                    Station = "KM_piece_HarvestCauldron",
                    Ingredients = Make.Use(("KM_AcornFlatbread", 1), ("KM_ElderberrySyrup", 1)),
                },
                new ItemDef
                {
                    Id = "KM_Kraftor", CloneFrom = "Raspberry", NameEn = "Kräftor",
                    Model = Make.Model("crayfish", 1.4f, ("shell", "C8341E"), ("claw", "D8462A"), ("eye", "151515")),
                    DescEn = "Crayfish boiled red with dill crowns, eaten cold with your fingers – and loud slurping.",
                    Food = Make.Food(30, 26, 3, 25, 0),
                    Station = "piece_cauldron",
                    Ingredients = Make.Use(("KM_Crayfish", 4), ("KM_Dill", 1)),
                },
                new ItemDef
                {
                    Id = "KM_BurdockHash", CloneFrom = "MinceMeatSauce", Tint = Make.Rgb(0.95f, 0.85f, 0.7f),
                    NameEn = "Burdock and bacon hash",
                    DescEn = "Roasted burdock and bacon tossed together in the pot with wild leek.",
                    Food = Make.Food(36, 30, 3, 25, 0),
                    Station = "piece_cauldron",
                    Ingredients = Make.Use(("KM_RoastedBurdock", 2), ("KM_Bacon", 1), ("KM_WildLeek", 1)),
                },

                // ---- drinks --------------------------------------------
                new ItemDef
                {
                    Id = "KM_CrabAppleCider", CloneFrom = "BarleyWine", Tint = Make.Rgb(1.0f, 1.0f, 0.7f),
                    NameEn = "Crab apple cider", Drink = true,
                    DescEn = "Crisp, sour cider. Your legs feel lighter – running costs 20 % less stamina " +
                             "for 10 minutes.",
                    Buff = "KM_SE_LightFooted", FermentFrom = "KM_CiderMust", FermentAmount = 6,
                },
                new ItemDef
                {
                    Id = "KM_YarrowTea", CloneFrom = "MeadTasty", Model = Make.Kuksa("C8C080"), NameEn = "Yarrow tea", Drink = true,
                    DescEn = "Bitter yarrow tea with honey. Wounds close a little faster for 10 minutes. " +
                             "Yarrow mead does more.",
                    Buff = "KM_SE_YarrowMending",
                    Station = "piece_cauldron",
                    Ingredients = Make.Use(("KM_Yarrow", 3), ("Honey", 1)),
                },
                new ItemDef
                {
                    Id = "KM_ChamomileTea", CloneFrom = "MeadTasty", Model = Make.Kuksa("E0C860"),
                    NameEn = "Chamomile tea", Drink = true,
                    DescEn = "Golden chamomile tea. Calm nerves: you are staggered less easily for 10 minutes.",
                    Buff = "KM_SE_ChamomileCalm",
                    Station = "piece_cauldron",
                    Ingredients = Make.Use(("KM_Chamomile", 3), ("Honey", 1)),
                },
            },

            Plants = new[]
            {
                new PlantDef
                {
                    // First wild pickable. Item, an optional Amount and RespawnMinutes set what is
                    // picked and how soon it returns: the herbs use 240, the bushes, burdock,
                    // mussels and crayfish 300, and the crab apple tree 600. Spawn comes from
                    // Make.Spawn with a biome mask and eight numbers, and most entries wrap it in
                    // Make.Forest with two more. Meadowsweet, mussels and crayfish are passed
                    // unwrapped, and mussels and crayfish alone have a negative seventh argument.
                    // Entries cloned from onion, kale or berry bushes keep the base mesh and
                    // recolour it, while dandelion clones swap in a whole Model.
                    Id = "KM_Pickable_WildLeek", CloneFrom = "Pickable_Onion", Paint = LeekBulb,
                    Item = "KM_WildLeek", RespawnMinutes = 240f,
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows, 0.45f, 4, 7,
                        4f, 0f, 1.5f, 25f, 30f), 0f, 1.05f),
                },
                new PlantDef
                {
                    Id = "KM_HazelBush", CloneFrom = "RaspberryBush", Item = "KM_Hazelnuts", Amount = 2,
                    RespawnMinutes = 300f, Tint = Make.Rgb(0.9f, 1.0f, 0.85f), FruitModel = Hazelnuts(1.6f),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows, 0.65f, 1, 3,
                        5f, 0f, 2f, 60f, 30f), 0.9f, 1.2f),
                    PouchCost = 3, PouchNameEn = "Hazel bush",
                    PouchBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                },
                new PlantDef
                {
                    Id = "KM_Pickable_Nettles", CloneFrom = "Pickable_Kale", Tint = NettleGreen,
                    Item = "KM_Nettles", RespawnMinutes = 240f,
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 0.5f, 3, 5,
                        3f, 0f, 1f, 60f, 30f), 1.0f, 1.2f),
                },
                new PlantDef
                {
                    Id = "KM_Pickable_Sorrel", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_Sorrel", RespawnMinutes = 240f,
                    Model = Make.Model("herb_plant", 0.9f, ("leaf", "6FA040"), ("stem", "4A6B2A")),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows, 0.45f, 3, 5,
                        3f, 0f, 1f, 20f, 30f), 1.0f, 5f),
                },
                new PlantDef
                {
                    Id = "KM_Pickable_Meadowsweet", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_Meadowsweet", RespawnMinutes = 240f,
                    Model = Make.Model("flower_plant", 1.2f,
                        ("stem", "4E7A2E"), ("flower", "F2E6C8"), ("leaf", "5C8F3A")),
                    Spawn = Make.Spawn(Heightmap.Biome.Meadows, 0.45f, 3, 5,
                        3f, 0f, 1f, 8f, 25f),
                },
                new PlantDef
                {
                    Id = "KM_Pickable_Goosefoot", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_Goosefoot", RespawnMinutes = 240f,
                    Model = Make.Model("herb_plant", 1.1f,
                        ("leaf", "7F9A6A"), ("stem", "5A6A4A")),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows, 0.45f, 2, 4,
                        3f, 0f, 1f, 20f, 25f), 1.15f, 5f),
                },
                new PlantDef
                {
                    Id = "KM_Pickable_Yarrow", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_Yarrow", RespawnMinutes = 240f,
                    Model = Make.Model("flower_plant", 1.0f,
                        ("stem", "4E7A2E"), ("flower", "F5F3EA"), ("leaf", "6E8F4A")),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows, 0.5f, 2, 4,
                        3f, 0f, 3f, 60f, 35f), 1.1f, 5f),
                },
                new PlantDef
                {
                    Id = "KM_Pickable_Dill", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_Dill", Amount = 2, RespawnMinutes = 240f,
                    Model = Make.Model("flower_plant", 1.2f,
                        ("stem", "6A8A3A"), ("flower", "D8C840"), ("leaf", "8DB85A")),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows | Heightmap.Biome.Plains, 0.5f, 3, 5,
                        3f, 0f, 2f, 60f, 30f), 1.1f, 5f),
                },
                new PlantDef
                {
                    Id = "KM_Pickable_Chamomile", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_Chamomile", Amount = 2, RespawnMinutes = 240f,
                    Model = Make.Model("flower_plant", 0.7f,
                        ("stem", "5C8A3A"), ("flower", "F4EFC8"), ("leaf", "7AA050")),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows, 0.45f, 3, 6,
                        3f, 0f, 1f, 30f, 25f), 1.15f, 5f),
                },
                new PlantDef
                {
                    Id = "KM_Pickable_Burdock", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_Burdock", RespawnMinutes = 300f,
                    Model = Make.Model("herb_plant", 1.4f,
                        ("leaf", "4E7A2E"), ("stem", "7A5A3A")),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 0.4f, 1, 3,
                        3f, 0f, 1f, 40f, 30f), 1.05f, 1.3f),
                },
                new PlantDef
                {
                    Id = "KM_ElderBush", CloneFrom = "BlueberryBush", Item = "KM_Elderberries", Amount = 2,
                    RespawnMinutes = 300f,
                    FruitModel = Make.Model("berry_umbel", 1.4f, ("berry", "2A1830"), ("stem", "6B4A2A")),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows, 0.55f, 1, 3,
                        4f, 0f, 1f, 40f, 30f), 1.0f, 1.2f),
                    PouchCost = 3, PouchNameEn = "Elder bush",
                    PouchBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                },
                new PlantDef
                {
                    Id = "KM_RoseBush", CloneFrom = "RaspberryBush", Item = "KM_Rosehips", Amount = 2,
                    RespawnMinutes = 300f, Tint = Make.Rgb(0.85f, 0.95f, 0.75f),
                    FruitModel = Make.Model("rosehips", 1.6f, ("skin", "C8401E"), ("tip", "3A2A1A"), ("stem", "4E6B2A")),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows, 0.55f, 1, 2,
                        4f, 0f, 2f, 60f, 35f), 1.1f, 1.4f),
                    PouchCost = 3, PouchNameEn = "Wild rose",
                    PouchBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                },
                new PlantDef
                {
                    Id = "KM_Pickable_Mussels", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_BlueMussels", Amount = 2, RespawnMinutes = 300f,
                    Model = Make.Model("mussels", 2.2f, ("shell", "2A2F45"), ("inner", "D9A86A")),
                    Spawn = Make.Spawn(Heightmap.Biome.Meadows, 5.0f, 2, 5,
                        2f, 3f, -0.5f, 0.8f, 30f),
                },
                new PlantDef
                {
                    Id = "KM_Pickable_Crayfish", CloneFrom = "Pickable_Dandelion",
                    Item = "KM_Crayfish", Amount = 2, RespawnMinutes = 300f,
                    Model = Make.Model("crayfish", 2.0f, ("shell", "4A4434"), ("claw", "5A5038"), ("eye", "151515")),
                    Spawn = Make.Spawn(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 12f, 2, 3,
                        2f, 7f, -0.4f, 0.6f, 20f),
                },
            },

            Crops = new[]
            {
                new CropDef
                {
                    // Crop entries make an item plantable. Seed names the item used to plant,
                    // CloneFrom names the sapling to copy, and GrownId names a new id for the
                    // grown plant, copied from GrownCloneFrom. GrownId differs from the wild
                    // KM_Pickable_WildLeek even though both copy Pickable_Onion, so planted and
                    // wild leeks stay separate definitions that only share LeekBulb. DescEn
                    // repeats Yield (2 here, 3 for nettles) and the three Biomes flags as plain
                    // text. Editing either the number or the mask therefore means editing the
                    // description too.
                    Id = "KM_Sapling_WildLeek", CloneFrom = "sapling_onion",
                    Seed = "KM_WildLeek", GrownId = "KM_Pickable_WildLeek_Grown",
                    GrownCloneFrom = "Pickable_Onion", Yield = 2, Paint = LeekBulb,
                    Biomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                    NameEn = "Wild leek", DescEn = "Plant wild leek. Grows in the Meadows, Black Forest and Plains. Yields 2.",
                },
                new CropDef
                {
                    Id = "KM_Sapling_Nettles", CloneFrom = "sapling_Kale",
                    Seed = "KM_Nettles", GrownId = "KM_Pickable_Nettles_Grown",
                    GrownCloneFrom = "Pickable_Kale", Yield = 3, Tint = NettleGreen,
                    Biomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                    NameEn = "Nettles", DescEn = "Plant nettles. Grows in the Meadows, Black Forest and Plains. Yields 3.",
                },
            },

            Trees = new[]
            {
                new TreeDef
                {
                    // The only tree: a copy of Beech_small2 with lightened leaves, bearing
                    // KM_CrabApple and showing it through the CrabApple helper at its largest
                    // scale, 1.8f. FruitCount 16 and Amount 3 are set separately. The sapling
                    // fields define KM_Sapling_CrabApple with the same three-biome mask used by
                    // the bushes' pouches and the crops, and its description names those biomes.
                    // The drops that follow add loot to existing creatures by name. Boar fat and
                    // boar belly are separate entries with chances 0.25 and 0.10, and the Neck
                    // entry alone sets a Min and Max, from 1 to 2 eggs.
                    Id = "KM_CrabAppleTree", CloneFrom = "Beech_small2",
                    NameEn = "Crab apple tree",
                    Fruit = "KM_CrabApple",
                    FruitModel = CrabApple(1.8f),
                    FruitCount = 16, Amount = 3, RespawnMinutes = 600f,
                    LeafTint = Make.Rgb(0.92f, 1.0f, 0.8f),
                    Spawn = Make.Forest(Make.Spawn(Heightmap.Biome.Meadows, 0.75f, 1, 2,
                        8f, 0f, 2f, 40f, 25f), 0.95f, 1.3f),
                    SaplingId = "KM_Sapling_CrabApple",
                    SaplingNameEn = "Crab apple tree",
                    SaplingDescEn = "Plant a crab apple with the seed pouch. Grows into a crab apple " +
                                    "tree in the Meadows, Black Forest and Plains.",
                    SaplingBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                },
            },

            Drops = new[]
            {
                new DropDef { Creature = "Boar", Item = "KM_BoarFat", Chance = 0.25f },
                new DropDef { Creature = "Boar", Item = "KM_BoarBelly", Chance = 0.10f },
                new DropDef { Creature = "Deer", Item = "KM_DeerLiver", Chance = 0.15f },
                new DropDef { Creature = "Neck", Item = "KM_NeckEggs", Min = 1, Max = 2, Chance = 0.20f },
            },

            Feasts = new[]
            {
                new FeastDef
                {
                    // Feasts copy existing game feasts and are built from finished dishes rather
                    // than raw food. Each buff names the feast's Id with a _Material suffix
                    // instead of the Id itself, so renaming a feast means editing that string in
                    // its Make.Buff call as well. Kräftskiva and Midsommarbord set OnlyInMonth,
                    // and the haymaking feast does not. Traced chain: the haymaking feast's 2 crab
                    // apple ciders come from KM_CiderMust (8 crab apples, 2 honey), whose
                    // FermentAmount of 6 on the cider matches "Becomes 6 ×" in its description.
                    // Cider is in turn the FermentFrom base for cider vinegar.
                    Id = "KM_FeastKraftskiva", CloneFrom = "FeastOceans", NameEn = "Kräftskiva",
                    Tint = Make.Rgb(1.0f, 0.75f, 0.7f),
                    DescEn = "The August crayfish party: heaps of red crayfish, crispbread, dill, ale and songs. " +
                             "Only prepared in August (the month of the crayfish). Place it with the serving " +
                             "tray – stamina comes back faster and you learn faster.",
                    Food = Make.Food(56, 50, 4, 50, 0),
                    Buff = "KM_SE_Kraftskiva",
                    OnlyInMonth = 8,   // August: Kräftans natt
                    Ingredients = Make.Use(("KM_Kraftor", 4), ("KM_Knackebrod", 2), ("KM_Dill", 4), ("KM_VikingAle", 2)),
                },
                new FeastDef
                {
                    Id = "KM_FeastHaymaking", CloneFrom = "FeastMeadows", NameEn = "Slåttergille",
                    Tint = Make.Rgb(1.0f, 0.95f, 0.8f),
                    DescEn = "The haymaking feast at the end of a long day in the fields: apple cake, bacon and eggs, " +
                             "nettle soup, flatbread and cider. Place it with the serving tray – stamina comes " +
                             "back faster and running costs less.",
                    Food = Make.Food(40, 40, 3, 50, 0),
                    Buff = "KM_SE_Haymaker",
                    Ingredients = Make.Use(("KM_AppleCake", 2), ("KM_BaconAndEggs", 2),
                        ("KM_NettleBroth", 2), ("KM_ElderFlatbread", 2), ("KM_CrabAppleCider", 2)),
                },
                new FeastDef
                {
                    Id = "KM_FeastMidsummer", CloneFrom = "FeastPlains", NameEn = "Midsommarbord",
                    Tint = Make.Rgb(1.0f, 1.0f, 0.85f),
                    DescEn = "The Midsummer table: pickled herring on crispbread, eggs with roe, wild " +
                             "strawberries, dill and cider. Only prepared in June. Place it with the serving " +
                             "tray – you move faster and recover faster.",
                    Food = Make.Food(50, 56, 4, 50, 0),
                    Buff = "KM_SE_Midsummer",
                    OnlyInMonth = 6,   // June: Midsommar
                    Ingredients = Make.Use(("KM_SillSmorgas", 2), ("KM_KaviarEgg", 2),
                        ("KM_HoneyedStrawberries", 2), ("KM_CrabAppleCider", 2), ("KM_Dill", 2)),
                },
            },
        };
    }
}
