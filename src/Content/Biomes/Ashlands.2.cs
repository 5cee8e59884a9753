/*
 * Declares the Ashlands content as one static data table: two buffs, a set of food and drink
 * items, four pickable plants and one feast, built with the statically imported `Make` helpers.
 * Everything is linked by id strings rather than object references. Raw plants feed crafted and
 * cooked items, and those feed the feast. For example, ember peppers and lard become pepper paste
 * on the quern, paste goes into raw ember sausage, and the raw sausage is grilled into ember
 * sausage, one of the feast's ingredients. Buffs and items also refer to each other by id in both
 * directions.
 */
using Jotunn.Entities;
using UnityEngine;
using static Elvatec.Content.Make;

namespace Elvatec.Content.Biomes
{
    /// <summary>
    /// Has no methods or mutable state of its own, so other code can only reach the content through
    /// `Set`. Every `Id`, `CloneFrom`, `Item`, `Buff`, `CookFrom` and ingredient name below is a
    /// plain string key. Renaming one entry means updating every string that mentions it, here and
    /// in any other set. For example, `KM_FireweedTea` names the buff `KM_SE_EmberWard`, and that
    /// buff names `KM_FireweedTea` back. Ingredients such as `KM_Lard`, `KM_BoneStock`,
    /// `KM_KitchenMead` and `KM_MagmafishBroth` are used here but defined in no entry of this
    /// table.
    /// </summary>
    internal static class Ashlands
    {
        /// <summary>
        /// Being `static readonly`, the field is filled once by the type initializer, the first
        /// time `Ashlands` is touched. The order of entries inside each array is therefore fixed at
        /// that moment. `readonly` only pins the reference to this `ContentSet`. Its arrays and the
        /// definition objects inside them can still be modified by any code that reads `Set`.
        /// Cooked items name both a source (`CookFrom`) and a station (`CookStation`). Crafted
        /// items use `Station`, sometimes with a `StationLevel`, plus an `Ingredients` list.
        /// `Amount = 2` on a recipe yields two items per craft.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Ashlands",
            Buffs = new BuffDef[]
            {
                Buff("KM_SE_EmberWard", "Ember ward", "Fireweed is the first green after the fire. Resistant to fire.", 10, "KM_FireweedTea", "km_fire",
                    se => se.m_mods.Add(Resist(HitData.DamageType.Fire, HitData.DamageModifier.Resistant))),
                Buff("KM_SE_AshHardened", "Ash-hardened", "Fire food for fire country. Slightly resistant to fire, +10 % stamina regeneration.", 50, "KM_FeastEmber_Material", null, se =>
                {
                    // The lambda handed to `Buff` receives the status effect `se` and changes its
                    // fields directly. The ember ward buff above adds `Resistant` to fire. This
                    // feast buff adds only `SlightlyResistant`, the weaker modifier, so the tea
                    // gives the stronger fire protection of the two. Each `Resist` call adds a new
                    // entry to `m_mods` rather than replacing one. If the lambda were run twice on
                    // the same effect, the list would hold two fire entries.
                    se.m_mods.Add(Resist(HitData.DamageType.Fire, HitData.DamageModifier.SlightlyResistant));
                    // The value 1.10 is a multiplier, not an added amount. It matches the "+10 %
                    // stamina regeneration" promised in the buff's text. Traced through: a
                    // regeneration rate of 10 per second becomes 10 × 1.10 = 11. Setting it to 1.0
                    // would remove the bonus while the description still claimed it. The tooltip
                    // and feast description would then need editing to match.
                    se.m_staminaRegenMultiplier = 1.10f;
                }),
            },
            Items = new[]
            {
                new ItemDef { Id = "KM_Fireweed", CloneFrom = "Raspberry", NameEn = "Fireweed",
                    Model = Model("flower_bunch", 1.4f, ("stem", "6A3A3A"), ("flower", "D0408A"), ("leaf", "5C7A3A")),
                    DescEn = "Fireweed: the first flower to grow where everything burned." },
                new ItemDef { Id = "KM_FireMorels", CloneFrom = "Raspberry", NameEn = "Fire morels",
                    Model = Model("mushroom_morel", 1.5f, ("cap", "4A3A2A"), ("stem", "E3D7B5")),
                    DescEn = "Morels love burned ground. Smoky, nutty and rare.", Food = Food(24, 24, 1, 15) },
                new ItemDef { Id = "KM_Emberroot", CloneFrom = "Raspberry", NameEn = "Emberroot",
                    Model = Model("root", 1.5f, ("root", "C8502A"), ("leaf", "6A4A3A")),
                    DescEn = "A fiery red root from the ash fields. Hot like a coal." },
                new ItemDef { Id = "KM_EmberPepper", CloneFrom = "Raspberry", NameEn = "Ember peppers",
                    Model = Model("rosehips", 1.5f, ("skin", "D8301E"), ("tip", "2A4A1A"), ("stem", "3A6A2A")),
                    DescEn = "Glossy red pods from a scrubby ash-field plant. Bite one and you will breathe fire for a while." },
                new ItemDef { Id = "KM_PepperPaste", CloneFrom = "QueensJam", Tint = Rgb(1f, .35f, .25f), NameEn = "Ember pepper paste",
                    Station = "KM_piece_Quern", Amount = 2, Ingredients = Use(("KM_EmberPepper", 3), ("KM_Lard", 1)),
                    DescEn = "Ember peppers ground with lard on the quern. One spoon is a dare, two is a war cry." },
                new ItemDef { Id = "KM_DriedMorels", CloneFrom = "Raspberry", NameEn = "Dried fire morels",
                    Model = Model("mushroom_morel", 1.4f, ("cap", "2E241A"), ("stem", "B8A888")),
                    DescEn = "Fire morels dried on the rack or in the oven. Their smoke flavour only grows stronger.",
                    CookFrom = "KM_FireMorels", CookStation = "KM_piece_ClayOven", CookSeconds = 30f },
                new ItemDef { Id = "KM_EmberBreadDough", CloneFrom = "Raspberry", NameEn = "Ember bread dough",
                    Model = Dough("D8A880", "C8402A"), Station = "piece_preptable", Amount = 2, Ingredients = Use(("BarleyFlour", 2), ("KM_EmberPepper", 1), ("KM_Lard", 1)),
                    DescEn = "Barley dough with ember peppers and lard. Bake it in an oven." },
                new ItemDef { Id = "KM_PepparkakorDough", CloneFrom = "Raspberry", NameEn = "Pepparkakor dough",
                    Model = Dough("A8643A", "D89060"),
                    DescEn = "Dark honey dough with Ygg bark spice and a pinch of ember pepper, cut into hearts and stars. Bake it in an oven.",
                    Station = "piece_preptable", Amount = 2, Ingredients = Use(("BarleyFlour", 2), ("KM_YggSpice", 1), ("KM_EmberPepper", 1), ("Honey", 2)) },
                new ItemDef { Id = "KM_Pepparkakor", CloneFrom = "Raspberry", NameEn = "Pepparkakor",
                    Model = Flatbread("A0582E", "E8D8C0"), DescEn = "Thin spiced biscuits with a hidden burn. Break one in your palm: if it splits in three, make a wish.",
                    Food = Food(28, 84, 3, 60),
                    CookFrom = "KM_PepparkakorDough", CookStation = "KM_piece_ClayOven", CookSeconds = 25f },
                new ItemDef { Id = "KM_EmberSausageRaw", CloneFrom = "Sausages", Tint = Rgb(1f, .6f, .5f), NameEn = "Raw ember sausage",
                    Station = "piece_preptable", Amount = 2, Ingredients = Use(("AsksvinMeat", 1), ("Entrails", 2), ("KM_PepperPaste", 1)),
                    DescEn = "Asksvin meat and ember pepper paste stuffed into entrails. Grill it on the iron cooking station." },
                new ItemDef { Id = "KM_FireweedTea", CloneFrom = "MeadTasty", Model = Kuksa("D86A8A"), NameEn = "Fireweed tea", Drink = true,
                    DescEn = "Pink fireweed tea. Resistant to fire for 10 minutes.",
                    Buff = "KM_SE_EmberWard", Station = "piece_cauldron", StationLevel = 6, Ingredients = Use(("KM_Fireweed", 3), ("Honey", 1)) },
                new ItemDef { Id = "KM_EmberBread", CloneFrom = "Bread", Tint = Rgb(1f, .7f, .55f), NameEn = "Ember bread",
                    DescEn = "Red-flecked bread with a slow burn. Ashlands soldiers swear by it.", Food = Food(30, 88, 3, 45),
                    CookFrom = "KM_EmberBreadDough", CookStation = "KM_piece_ClayOven", CookSeconds = 50f },
                new ItemDef { Id = "KM_EmberSausage", CloneFrom = "Sausages", Tint = Rgb(.85f, .4f, .3f), NameEn = "Ember sausage",
                    DescEn = "Fiery asksvin sausage grilled over iron.", Food = Food(108, 34, 7, 20),
                    CookFrom = "KM_EmberSausageRaw", CookStation = "piece_cookingstation_iron", CookSeconds = 35f },
                new ItemDef { Id = "KM_AsksvinChili", CloneFrom = "FierySvinstew", Tint = Rgb(1f, .6f, .5f), NameEn = "Asksvin chili",
                    DescEn = "Asksvin stewed with ember pepper paste and vineberries on bone stock. It bites back.",
                    Food = Food(106, 36, 6, 30), Station = "KM_piece_HunterCauldron", StationLevel = 6,
                    Ingredients = Use(("AsksvinMeat", 1), ("KM_PepperPaste", 1), ("Vineberry", 2), ("KM_BoneStock", 1)) },
                new ItemDef { Id = "KM_AsksvinFireweed", CloneFrom = "CookedAsksvinMeat", Tint = Rgb(1f, .75f, .8f), NameEn = "Asksvin glazed with fireweed honey",
                    DescEn = "Asksvin tail turned in a pot of fireweed honey.",
                    Food = Food(88, 56, 6, 30), Station = "KM_piece_HunterCauldron", StationLevel = 6,
                    Ingredients = Use(("CookedAsksvinMeat", 1), ("KM_FireweedHoney", 1)) },
                new ItemDef { Id = "KM_VoltureFrittata", CloneFrom = "MushroomOmelette", Tint = Rgb(1f, .8f, .6f), NameEn = "Volture egg frittata",
                    DescEn = "A giant frittata of volture egg and fire morels, fried in lard.",
                    Food = Food(32, 96, 4, 30), Station = "KM_piece_HarvestCauldron", StationLevel = 6,
                    Ingredients = Use(("VoltureEgg", 1), ("KM_FireMorels", 2), ("KM_Lard", 1)) },
                new ItemDef { Id = "KM_MorelStew", CloneFrom = "FierySvinstew", Tint = Rgb(.85f, .75f, .65f), NameEn = "Fire morel stew",
                    DescEn = "Asksvin, fresh and dried fire morels stewed in kitchen mead.",
                    Food = Food(98, 40, 7, 35), Station = "KM_piece_HunterCauldron", StationLevel = 6,
                    Ingredients = Use(("KM_FireMorels", 2), ("KM_DriedMorels", 1), ("AsksvinMeat", 1), ("KM_KitchenMead", 1)) },
                new ItemDef { Id = "KM_EmberrootBroth", CloneFrom = "ScorchingMedley", Tint = Rgb(1f, .85f, .8f), NameEn = "Emberroot broth",
                    DescEn = "A burning-hot broth of emberroot and vineberries on bone stock.",
                    Food = Food(32, 18, 4, 30, 94), Station = "piece_cauldron", StationLevel = 6,
                    Ingredients = Use(("KM_Emberroot", 2), ("KM_BoneStock", 1), ("Vineberry", 2)) },
            },
            Plants = new[]
            {
                new PlantDef { Id = "KM_Pickable_Fireweed", CloneFrom = "Pickable_Dandelion", Item = "KM_Fireweed", Amount = 2, RespawnMinutes = 300,
                    Model = Model("flower_plant", 1.3f, ("stem", "6A3A3A"), ("flower", "D0408A"), ("leaf", "5C7A3A")),
                    Spawn = Forest(Spawn(Heightmap.Biome.AshLands, .3f, 3, 6, 4, 0, 3, 1000, 30), 1f, 5f) },
                new PlantDef { Id = "KM_Pickable_FireMorels", CloneFrom = "Pickable_Mushroom", Item = "KM_FireMorels", Amount = 2, RespawnMinutes = 300,
                    Model = Model("mushroom_morel", 2f, ("cap", "4A3A2A"), ("stem", "E3D7B5")),
                    Spawn = Forest(Spawn(Heightmap.Biome.AshLands, .4f, 2, 4, 3, 0, 2, 1000, 30), 0f, 1.05f) },
                new PlantDef { Id = "KM_Pickable_Emberroot", CloneFrom = "Pickable_Dandelion", Item = "KM_Emberroot", RespawnMinutes = 300,
                    Model = Model("herb_plant", .9f, ("leaf", "6A4A3A"), ("stem", "8A3A2A")),
                    Spawn = Spawn(Heightmap.Biome.AshLands, .4f, 1, 2, 3, 0, 1, 20, 25) },
                new PlantDef { Id = "KM_Pickable_EmberPepper", CloneFrom = "Pickable_Dandelion", Item = "KM_EmberPepper", Amount = 2, RespawnMinutes = 300,
                    Model = Model("herb_plant", 1f, ("leaf", "4A5A2A"), ("stem", "8A2A1A")),
                    Spawn = Forest(Spawn(Heightmap.Biome.AshLands, .6f, 1, 3, 3, 0, 5, 1000, 40), 1.1f, 5f) },
            },
            Feasts = new[]
            {
                new FeastDef { Id = "KM_FeastEmber", CloneFrom = "FeastAshlands", NameEn = "Glödgille", Tint = Rgb(1f, .85f, .8f),
                    DescEn = "The ember feast: asksvin chili, ember bread, ember sausage, volture frittata, magmafish broth and fireweed tea. Place it with the serving tray – slightly resistant to fire, stamina comes back faster.",
                    Food = Food(76, 76, 6, 50, 38), Buff = "KM_SE_AshHardened",
                    Ingredients = Use(("KM_AsksvinChili", 2), ("KM_EmberBread", 2), ("KM_EmberSausage", 2), ("KM_VoltureFrittata", 1), ("KM_MagmafishBroth", 1), ("KM_FireweedTea", 2)) },
            }
        };
    }
}
