/*
 * Defines the Ashlands content of the mod as one static data set: two buffs, the items built from
 * ember pepper, fire morels, fireweed and emberroot, four wild plants that yield the raw
 * ingredients, and one feast. The only running code is the two buff lambdas. Every other entry is
 * an object initializer. Entries link to each other only through Id strings: plants yield base
 * items, station recipes turn those into intermediates and dishes, and the feast uses six of those
 * dishes and grants the KM_SE_AshHardened buff.
 */
using UnityEngine;
using Elvatec.Content;

// FIRE COUNTRY: the Ashlands cook. Pepper and morels and volture eggs -- the
// hot half of the mod -- served in a slow red fire feast that keeps a little
// heat off the diner.
namespace Elvatec.Content.Biomes
{
    /// <summary>
    /// Holds a single public field and has no methods or instances, so Ashlands.Set is the only way
    /// in. Links inside the set run both ways: KM_FireweedTea names KM_SE_EmberWard as its Buff,
    /// and that buff names KM_FireweedTea back, while the feast names KM_SE_AshHardened.
    /// Ingredients such as KM_Lard, KM_BoneStock, KM_DriedMeat, KM_YggSpice and KM_MagmafishBroth
    /// are not declared here and are reached only by their Id strings. Renaming any Id means
    /// updating every string that names it, in this set and wherever else it is used.
    /// </summary>
    internal static class Ashlands
    {
        /// <summary>
        /// The static initializer builds this field once, the first time Ashlands is touched.
        /// Because it is readonly, the reference cannot be replaced, but the arrays it holds can
        /// still be changed. Worked chain: the quern turns 3 ember peppers and 1 lard into 2 pepper
        /// paste (Amount=2). One paste plus 1 asksvin meat and 2 entrails on the prep table gives 2
        /// raw ember sausages. The iron cooking station then turns those into KM_EmberSausage with
        /// CookSeconds of 35. The fireweed, fire morel and ember pepper plants wrap their spawn
        /// data in Make.Forest, while emberroot uses Make.Spawn alone. Each plant's PouchBiomes ORs
        /// the same four biome flags together.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet
        {
            Name = "Ashlands",

            Buffs = new[]
            {
                Make.Buff("KM_SE_EmberWard", "Ember ward", "Fireweed is the first green after the fire. Resistant to fire.", 10f, "KM_FireweedTea", "km_fire",
                    se => se.m_mods.Add(Make.Resist(HitData.DamageType.Fire, HitData.DamageModifier.Resistant))),
                Make.Buff("KM_SE_AshHardened", "Ash-hardened", "Fire food for fire country. Slightly resistant to fire, +10 % stamina regeneration.", 50f, "KM_FeastEmber_Material", null,
                    se =>
                    {
                        // Adds one fire modifier to the status effect's modifier list instead of
                        // replacing the list, so it sits alongside any modifiers the effect
                        // already has. SlightlyResistant is a weaker grade than the Resistant
                        // given by KM_SE_EmberWard above. The fireweed tea therefore gives the
                        // stronger fire protection, and the feast gives the milder one together
                        // with faster stamina. Changing this value also changes what the buff's
                        // description text promises, so the two should be kept in step.
                        se.m_mods.Add(Make.Resist(HitData.DamageType.Fire, HitData.DamageModifier.SlightlyResistant));
                        // A multiplier of 1 leaves stamina regeneration unchanged. At 1.1, a
                        // regeneration rate of 10 per second becomes 11, which is the +10 % the
                        // buff description states. This line sets the field directly rather than
                        // multiplying onto it, so any earlier value on this status effect is
                        // overwritten. If the figure is changed, the description text of
                        // KM_SE_AshHardened should change with it.
                        se.m_staminaRegenMultiplier = 1.1f;
                    }),
            },

            Items = new[]
            {
                new ItemDef { Id="KM_Fireweed", CloneFrom="Raspberry", NameEn="Fireweed", Model=Make.Model("flower_bunch",1.4f,("stem","6A3A3A"),("flower","D0408A"),("leaf","5C7A3A")), DescEn="Fireweed: the first flower to grow where everything burned." },
                new ItemDef { Id="KM_FireMorels", CloneFrom="Raspberry", NameEn="Fire morels", Model=Make.Model("mushroom_morel",1.5f,("cap","4A3A2A"),("stem","E3D7B5")), DescEn="Morels love burned ground. Smoky, nutty and rare.",
                    Food=Make.Food(24,24,1,15,0) },
                new ItemDef { Id="KM_Emberroot", CloneFrom="Raspberry", NameEn="Emberroot", Model=Make.Model("root",1.5f,("root","C8502A"),("leaf","6A4A3A")), DescEn="A fiery red root from the ash fields. Hot like a coal." },
                new ItemDef { Id="KM_EmberPepper", CloneFrom="Raspberry", NameEn="Ember peppers", Model=Make.Model("rosehips",1.5f,("skin","D8301E"),("tip","2A4A1A"),("stem","3A6A2A")), DescEn="Glossy red pods from a scrubby ash-field plant. Bite one and you will breathe fire for a while." },
                new ItemDef { Id="KM_PepperPaste", CloneFrom="QueensJam", Tint=Make.Rgb(1f,.35f,.25f), NameEn="Ember pepper paste", DescEn="Ember peppers ground with lard on the quern. One spoon is a dare, two is a war cry.",
                    Station="KM_piece_Quern", Amount=2, Ingredients=Make.Use(("KM_EmberPepper",3),("KM_Lard",1)) },
                new ItemDef { Id="KM_DriedMorels", CloneFrom="Raspberry", NameEn="Dried fire morels", Model=Make.Model("mushroom_morel",1.4f,("cap","2E241A"),("stem","B8A888")), DescEn="Fire morels dried on the rack or in the oven. Their smoke flavour only grows stronger.",
                    CookFrom="KM_FireMorels", CookStation="KM_piece_ClayOven", CookSeconds=30f },
                new ItemDef { Id="KM_EmberBreadDough", CloneFrom="Raspberry", NameEn="Ember bread dough", Model=Make.Dough("D8A880","C8402A"), DescEn="Barley dough with ember peppers and lard. Bake it in an oven.",
                    Station="piece_preptable", Amount=2, Ingredients=Make.Use(("BarleyFlour",2),("KM_EmberPepper",1),("KM_Lard",1)) },
                new ItemDef { Id="KM_PepparkakorDough", CloneFrom="Raspberry", NameEn="Pepparkakor dough", Model=Make.Dough("A8643A","D89060"), DescEn="Dark honey dough with Ygg bark spice and a pinch of ember pepper, cut into hearts and stars. Bake it in an oven.",
                    Station="piece_preptable", Amount=2, Ingredients=Make.Use(("BarleyFlour",2),("KM_YggSpice",1),("KM_EmberPepper",1),("Honey",2)) },
                new ItemDef { Id="KM_Pepparkakor", CloneFrom="Raspberry", NameEn="Pepparkakor", Model=Make.Flatbread("A0582E","E8D8C0"), DescEn="Thin spiced biscuits with a hidden burn. Break one in your palm: if it splits in three, make a wish.",
                    Food=Make.Food(28,84,3,60,0), CookFrom="KM_PepparkakorDough", CookStation="KM_piece_ClayOven", CookSeconds=25f },
                new ItemDef { Id="KM_EmberSausageRaw", CloneFrom="Sausages", Tint=Make.Rgb(1,.6f,.5f), NameEn="Raw ember sausage", DescEn="Asksvin meat and ember pepper paste stuffed into entrails. Grill it on the iron cooking station.",
                    Station="piece_preptable", Amount=2, Ingredients=Make.Use(("AsksvinMeat",1),("Entrails",2),("KM_PepperPaste",1)) },
                new ItemDef { Id="KM_FireweedTea", CloneFrom="MeadTasty", Model=Make.Kuksa("D86A8A"), NameEn="Fireweed tea", Drink=true, DescEn="Pink fireweed tea. Resistant to fire for 10 minutes.", Buff="KM_SE_EmberWard",
                    Station="piece_cauldron", StationLevel=6, Ingredients=Make.Use(("KM_Fireweed",3),("Honey",1)) },
                new ItemDef { Id="KM_EmberBread", CloneFrom="Bread", Tint=Make.Rgb(1f,.7f,.55f), NameEn="Ember bread", DescEn="Red-flecked bread with a slow burn. Ashlands soldiers swear by it.",
                    Food=Make.Food(30,88,3,45,0), CookFrom="KM_EmberBreadDough", CookStation="KM_piece_ClayOven", CookSeconds=50f },
                new ItemDef { Id="KM_EmberSausage", CloneFrom="Sausages", Tint=Make.Rgb(.85f,.4f,.3f), NameEn="Ember sausage", DescEn="Fiery asksvin sausage grilled over iron.",
                    Food=Make.Food(108,34,7,20,0), CookFrom="KM_EmberSausageRaw", CookStation="piece_cookingstation_iron", CookSeconds=35f },
                new ItemDef { Id="KM_AsksvinChili", CloneFrom="FierySvinstew", Tint=Make.Rgb(1f,.6f,.5f), NameEn="Asksvin chili", DescEn="Asksvin stewed with ember pepper paste and vineberries on bone stock. It bites back.",
                    Food=Make.Food(106,36,6,30,0), Station="KM_piece_HunterCauldron", StationLevel=6,
                    Ingredients=Make.Use(("AsksvinMeat",1),("KM_PepperPaste",1),("Vineberry",2),("KM_BoneStock",1)) },
                new ItemDef { Id="KM_AsksvinFireweed", CloneFrom="CookedAsksvinMeat", Tint=Make.Rgb(1f,.75f,.8f), NameEn="Asksvin glazed with fireweed honey", DescEn="Asksvin tail turned in a pot of fireweed honey.",
                    Food=Make.Food(88,56,6,30,0), Station="KM_piece_HunterCauldron", StationLevel=6,
                    Ingredients=Make.Use(("CookedAsksvinMeat",1),("KM_FireweedHoney",1)) },
                new ItemDef { Id="KM_VoltureFrittata", CloneFrom="MushroomOmelette", Tint=Make.Rgb(1f,.8f,.6f), NameEn="Volture egg frittata", DescEn="A giant frittata of volture egg and fire morels, fried in lard.",
                    Food=Make.Food(32,96,4,30,0), Station="KM_piece_HarvestCauldron", StationLevel=6,
                    Ingredients=Make.Use(("VoltureEgg",1),("KM_FireMorels",2),("KM_Lard",1)) },
                new ItemDef { Id="KM_MorelStew", CloneFrom="FierySvinstew", Tint=Make.Rgb(.85f,.75f,.65f), NameEn="Fire morel stew", DescEn="Asksvin, fresh and dried fire morels stewed in kitchen mead.",
                    Food=Make.Food(98,40,7,35,0), Station="KM_piece_HunterCauldron", StationLevel=6,
                    Ingredients=Make.Use(("KM_FireMorels",2),("KM_DriedMorels",1),("AsksvinMeat",1),("KM_KitchenMead",1)) },
                new ItemDef { Id="KM_EmberrootBroth", CloneFrom="ScorchingMedley", Tint=Make.Rgb(1f,.85f,.8f), NameEn="Emberroot broth", DescEn="A burning-hot broth of emberroot and vineberries on bone stock.",
                    Food=Make.Food(32,18,4,30,94), Station="piece_cauldron", StationLevel=6,
                    Ingredients=Make.Use(("KM_Emberroot",2),("KM_BoneStock",1),("Vineberry",2)) },
                new ItemDef { Id="KM_EmberJerky", CloneFrom="BoarJerky", Tint=Make.Rgb(.95f,.45f,.35f), NameEn="Ember jerky", DescEn="Dried meat brushed with ember pepper paste and dried again by the heat of the ash fields. Chewy, fiery, endless.",
                    Food=Make.Food(100,30,5,50,0), Station="piece_preptable", Amount=2, Ingredients=Make.Use(("KM_DriedMeat",3),("KM_PepperPaste",1)) },
                new ItemDef { Id="KM_FireAppleChutney", CloneFrom="QueensJam", Tint=Make.Rgb(1f,.55f,.3f), NameEn="Fire-apple chutney", DescEn="Dried apple rings simmered with ember pepper and honey. Sweet first, then it burns.",
                    Station="piece_cauldron", StationLevel=6, Amount=2, Ingredients=Make.Use(("KM_DriedAppleRings",3),("KM_EmberPepper",1),("Honey",1)) },
                new ItemDef { Id="KM_AsksvinChutney", CloneFrom="CookedAsksvinMeat", Tint=Make.Rgb(1f,.7f,.5f), NameEn="Asksvin with fire-apple chutney", DescEn="Roasted asksvin tail with a thick spoon of fire-apple chutney on the side.",
                    Food=Make.Food(104,44,6,35,0), Station="KM_piece_HunterCauldron", StationLevel=6, Ingredients=Make.Use(("CookedAsksvinMeat",1),("KM_FireAppleChutney",1)) },
                new ItemDef { Id="KM_VolcanoSausagePan", CloneFrom="FierySvinstew", Tint=Make.Rgb(.9f,.55f,.45f), NameEn="Volcano sausage pan", DescEn="Plain sausages fried with fire morels and fiddlehead in a pan set right on the lava.",
                    Food=Make.Food(104,36,6,35,0), Station="KM_piece_HunterCauldron", StationLevel=6, Ingredients=Make.Use(("Sausages",2),("KM_FireMorels",1),("Fiddleheadfern",2)) },
                new ItemDef { Id="KM_AsksvinEggOmelette", CloneFrom="MushroomOmelette", Tint=Make.Rgb(1f,.85f,.55f), NameEn="Asksvin egg omelette", DescEn="One asksvin egg feeds a whole table: whisked with wild leek and fried in lard.",
                    Food=Make.Food(34,100,5,35,0), Station="KM_piece_HarvestCauldron", StationLevel=6, Ingredients=Make.Use(("AsksvinEgg",1),("KM_WildLeek",2),("KM_Lard",1)) },
                new ItemDef { Id="KM_MagmafishDill", CloneFrom="Raspberry", NameEn="Magmafish with dill butter", Model=Make.Fillet("E87A4A","3A2A2A"), DescEn="Magmafish fried in lard with a heap of dill. The dill cools what the fish heats.",
                    Food=Make.Food(102,40,6,35,0), Station="KM_piece_HunterCauldron", StationLevel=6, Ingredients=Make.Use(("Fish11",1),("KM_Dill",3),("KM_Lard",1)) },
                new ItemDef { Id="KM_EmberLeftoverStew", CloneFrom="FierySvinstew", Tint=Make.Rgb(.8f,.5f,.4f), NameEn="Ember leftover stew", DescEn="Dried meat, a sausage and wild leek from the chest, sharpened with vineberries. Nobody asks what was in it.",
                    Food=Make.Food(94,32,6,35,0), Station="KM_piece_HunterCauldron", StationLevel=6, Ingredients=Make.Use(("KM_DriedMeat",2),("Sausages",1),("KM_WildLeek",2),("Vineberry",1)) },
            },

            Plants = new[]
            {
                new PlantDef { Id="KM_Pickable_Fireweed", CloneFrom="Pickable_Dandelion", Item="KM_Fireweed", Amount=2, RespawnMinutes=300f,
                    Model=Make.Model("flower_plant",1.3f,("stem","6A3A3A"),("flower","D0408A"),("leaf","5C7A3A")),
                    Spawn=Make.Forest(Make.Spawn(Heightmap.Biome.AshLands, .3f, 3, 6, 4, 0, 3, 1000f, 30f), 1f, 5f), PouchCost=3,
                    PouchBiomes=Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands },
                new PlantDef { Id="KM_Pickable_FireMorels", CloneFrom="Pickable_Mushroom", Item="KM_FireMorels", Amount=2, RespawnMinutes=300f,
                    Model=Make.Model("mushroom_morel",2f,("cap","4A3A2A"),("stem","E3D7B5")),
                    Spawn=Make.Forest(Make.Spawn(Heightmap.Biome.AshLands, .4f, 2, 4, 3, 0, 2, 1000f, 30f), 0f, 1.05f), PouchCost=3,
                    PouchBiomes=Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands },
                new PlantDef { Id="KM_Pickable_Emberroot", CloneFrom="Pickable_Dandelion", Item="KM_Emberroot", RespawnMinutes=300f,
                    Model=Make.Model("herb_plant",.9f,("leaf","6A4A3A"),("stem","8A3A2A")),
                    Spawn=Make.Spawn(Heightmap.Biome.AshLands, .4f, 1, 2, 3, 0, 1, 20f, 25f), PouchCost=3,
                    PouchBiomes=Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands },
                new PlantDef { Id="KM_Pickable_EmberPepper", CloneFrom="Pickable_Dandelion", Item="KM_EmberPepper", Amount=2, RespawnMinutes=300f,
                    Model=Make.Model("herb_plant",1f,("leaf","4A5A2A"),("stem","8A2A1A")),
                    Spawn=Make.Forest(Make.Spawn(Heightmap.Biome.AshLands, .6f, 1, 3, 3, 0, 5, 1000f, 40f), 1.1f, 5f), PouchCost=3,
                    PouchBiomes=Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands },
            },

            Feasts = new[]
            {
                new FeastDef { Id="KM_FeastEmber", CloneFrom="FeastAshlands", NameEn="Glödgille", Tint=Make.Rgb(1f,.85f,.8f),
                    DescEn="The ember feast: asksvin chili, ember bread, ember sausage, volture frittata, magmafish broth and fireweed tea. Place it with the serving tray – slightly resistant to fire, stamina comes back faster.",
                    Food=Make.Food(76,76,6,50,38), Buff="KM_SE_AshHardened",
                    Ingredients=Make.Use(("KM_AsksvinChili",2),("KM_EmberBread",2),("KM_EmberSausage",2),("KM_VoltureFrittata",1),("KM_MagmafishBroth",1),("KM_FireweedTea",2)) },
            },
        };
    }
}
