// Stand-in for the game's own prefabs: the plain list of the game's objects that the plug-in clones or looks up by
// name, and one small factory per kind that gives a prefab the components the plug-in reads, with default values;
// also the game's recipes for its equipment and its locations, made from plain lists too.
// Small tables then give pieces the plain values the plug-in reads from them: fuel, what the cooking stations cook,
// effect areas, comfort, regrow time (and the fruit that hides when picked); and traders the inventory rows they sell.
//
// Colliders, where the game's queries look for them: pieces a box on the "piece" layer, trees a trunk (their stumps a
// short one, their logs a body lying along them), creatures, traders and players a body on the "character" layer,
// items a small box on the "item" layer (pickables a small capsule there), treasure chests a box on the "piece" layer,
// the switches of cooking stations and the raven's bird (shown only while it has landed) a box to aim at on the
// "piece_nonsolid" layer (the player aims on the layers of its interact mask). The dungeons (one for
// each room theme that the plug-in's dungeon finds name; the plug-in hooks their generator, not their names) place
// rooms with floors; each stands far above a location of its biome (the locations list: the troll cave with its chests,
// one location for each dungeon theme).
// What the game's objects carry comes from plain lists too: creatures drop their trophy and parts (a venomous one strikes
// with poison), logs break into halves that give wood, stumps give wood, wood takes only an axe's chop, treasure chests
// hold coins and valuables; the game's status effects (Pukeberries' empties the stomach), the one a food starts and the
// one each drink starts; foods fill health and stamina for a while; livestock and mounts are tamed by feeding, and a
// tame mount carries a saddle; the kiln burns wood to coal; effects remove themselves after a while; the player has an
// animated body.
// Pieces are built with the hammer (usage Building), saplings planted with the cultivator.
//
// GamePrefabs.Make() builds them all once under an inactive holder object (so they stay prefabs: no Awake until the
// game instantiates a copy) and returns them. GameStart.Prefabs() (B_Start.cs) calls it and hands them to ZNetScene and
// ObjectDB. Names: `$item_<name>`, `$piece_<name>`, `$enemy_<name>` tokens (lower case). Icons are blank sprites.
// Each prefab shows a blank model (an item's under its "attach" child, a bush's fruit in a child of its own).
using System;
using System.Collections.Generic;
using UnityEngine;
using ComfortGroup = Piece.ComfortGroup;

/// <summary>The game's own prefabs, made from a plain list at the start of the stand-in game.</summary>
public static class GamePrefabs
{
    /// <summary>
    /// Kind, then the names of that kind (blank-separated). A kind names one factory below; item kinds also fix the
    /// item type and stack size. A tool entry may carry its piece table after a colon (`Hammer:_HammerPieceTable`), a chest
    /// entry its width and height (`name:8x4`), a station extension the station it extends (`name:piece_cauldron`), a
    /// weapon or ammo entry its tier (`AxeIron:3`), a rock entry the ore it gives and the tool tier it needs
    /// (`rock4_copper_frac:CopperOre,1`), a livestock or poultry entry its offspring, a young one its grown form, a
    /// pickable entry the item it gives, a tree entry the name of its logs (`Oak1:Oak` gives Oak_log and Oak_log_half;
    /// without, the tree's name).
    /// </summary>
    public static readonly (string Kind, string Names)[] List =
    {
        ("piecetable", "_HammerPieceTable _CultivatorPieceTable _FeastPieceTable"),
        ("tool", "Hammer:_HammerPieceTable Cultivator:_CultivatorPieceTable Feaster:_FeastPieceTable Hoe Torch "
            + "Lantern_hooded Tankard"),
        ("axe", "AxeStone:0 Axe:1 AxeIron:3 AxeBlackMetal:4 AxeJotunBane:4 AxeBerzerkr:4 AxeGold:5"),
        ("pickaxe", "PickaxeAntler:1 PickaxeIron:3 PickaxeBlackMetal:4"),
        ("sword", "Sword:2 SwordIron:3 SwordSilver:4 SwordBlackmetal:4"),
        ("greatsword", "THSwordKrom:5"),
        ("club", "Club:0 Mace:2 MaceBronze:2 MaceIron:3"),
        ("knife", "Knife:1 KnifeSilver:4"),
        ("spear", "SpearFlint:1 Spear:2 SpearBronze:2 SpearElderbark:3 SpearChitin:3 SpearWolfFang:4 SpearGold:5 SpearCarapace:6"),
        ("atgeir", "Atgeir:2 AtgeirIron:3"),
        ("bow", "Bow:1 BowFineWood:2"),
        ("staff", "StaffFireball"),
        ("shield", "ShieldBanded:3 ShieldBronzeBuckler:2 ShieldSilver:4 Shieldwall:4"),
        ("arrow", "ArrowWood:0 ArrowFlint:1 ArrowObsidian:3 ArrowFrost:4 ArrowPoison:4 ArrowNeedle:4 ArrowCarapace:6 ArrowCharred:7"),
        ("bolt", "BoltIron:3 BoltBlackmetal:4 BoltCarapace:6"),
        ("helmet", "HelmetYule HelmetPointyHat HelmetHat1 HelmetHat3 HelmetHat5 HelmetHat6 HelmetMidsummerCrown HelmetTrollLeather"),
        ("body", "ArmorDress1 ArmorDress2 ArmorDress3 ArmorDress5 ArmorDress6 ArmorDress9 ArmorDress10 ArmorTunic1 ArmorTunic5 "
            + "ArmorTunic6 ArmorTunic7 ArmorTunic10 ArmorLeatherChest ArmorRagsChest ArmorIronChest"),
        ("legs", "ArmorLeatherLegs ArmorRagsLegs"),
        ("shoulder", "CapeDeerHide CapeLinen CapeTrollHide"),
        ("utility", "BeltStrength"),
        ("customization", "Hair1 Hair3 Hair5 Hair7 Hair10 Hair12 Beard2 Beard5 Beard7 Beard10"),
        ("material", "Wood FineWood RoundLog ElderBark YggdrasilWood Blackwood Frostwood Stone Flint Grausten BlackMarble Resin Sap "
            + "Coal Tar Coins Amber AmberPearl Ruby SilverNecklace Copper Tin Iron Silver BlackMetal FlametalNew Gold Obsidian Crystal "
            + "Thunderstone Eitr BlackCore MoltenCore FrostCore SurtlingCore DragonTear CelestialFeather Ectoplasm Wisp GreydwarfEye "
            + "LeatherScraps DeerHide ScaleHide WolfPelt MooseHide AskHide BoneFragments WitheredBone CharredBone Charredskull Feathers "
            + "WolfFang WolfClaw WolfHairBundle ElakingHairBundle MoleClaws Mandible Carapace Chitin Needle FreezeGland Bilebag "
            + "Bloodbag Guck Ooze OozeMork Entrails Softtissue AskBladder MorgenHeart MorgenSinew AsksvinCarrionNeck "
            + "AsksvinCarrionPelvic AsksvinCarrionRibcage AsksvinCarrionSkull MechanicalSpring BarrelRings CeramicPlate CharcoalResin "
            + "Ice LinenThread JuteRed JuteBlue BronzeNails GiantBloodSack NeckTail SerpentMeat SerpentScale MushroomYellow "
            + "CuredSquirrelHamstring Acorn BeechSeeds BirchSeeds FirCone FirConeFrost PineCone AncientSeed Barley Flax "
            + "Turnip Onion Carrot CarrotSeeds Kale Poteitr Dandelion Thistle Root Fiddleheadfern GlowWorm QueenBee RoyalJelly BarleyFlour "
            + "OatFlour OatMilk BreadDough RawMeat DeerMeat WolfMeat LoxMeat MooseMeat HareMeat ChickenMeat BjornMeat BjornPaw "
            + "AsksvinMeat VoltureMeat BugMeat BoneMawSerpentMeat RottenMeat SealBlubber ChickenEgg AsksvinEgg VoltureEgg FishRaw "
            + "FishingBait FishingBaitPlains HoneyGlazedChickenUncooked LoxPieUncooked MisthareSupremeUncooked Upgrader0Armor Upgrader1Armor Upgrader2Armor "
            + "Upgrader3Armor Upgrader4Armor Upgrader5Armor Upgrader6Armor Upgrader7Armor Upgrader0Weapon Upgrader1Weapon "
            + "Upgrader2Weapon Upgrader3Weapon Upgrader4Weapon Upgrader5Weapon Upgrader6Weapon Upgrader7Weapon"),
        ("fish", "Fish1 Fish2 Fish3 Fish4_cave Fish5 Fish6 Fish7 Fish8 Fish9 Fish10 Fish11 Fish12"),
        ("meadbase", "MeadBase MeadBaseTasty MeadBaseLightFoot MeadBaseStrength MeadBaseHasty MeadBaseSwimmer MeadBaseTamer "
            + "MeadBaseBzerker MeadBaseFrostResist MeadBasePoisonResist MeadBaseBugRepellent MeadBaseHealthMinor "
            + "MeadBaseHealthLingering MeadBaseStaminaMinor MeadBaseEitrMinor MeadBaseEitrLingering BarleyWineBase"),
        ("food", "Raspberry Blueberries Cloudberry Lingonberry Vineberry Mushroom MushroomJotunPuffs MushroomMagecap "
            + "MushroomSmokePuff Pukeberries Honey QueensJam Bread Sausages DeerStew CookedMeat CookedDeerMeat CookedLoxMeat "
            + "CookedMooseMeat CookedWolfMeat CookedHareMeat CookedChickenMeat CookedAsksvinMeat CookedEgg CookedBoneMawSerpentMeat "
            + "SerpentMeatCooked BoarJerky BlackSoup BloodPudding CarrotSoup TurnipStew OnionSoup FishCooked FishSoup FishWraps "
            + "FishAndBread KaleChips LoxPie MeatPlatter MeatballsMashedPoteitr BakedPoteitr MinceMeatSauce MisthareSupreme MooseKebab "
            + "MushroomOmelette MagicallyStuffedShroom OatmealLingonberryJam Pancakes Salad ScorchingMedley SealSoup SeekerAspic "
            + "SerpentStew ShocklateSmoothie SmokedMooseMeat SpicyMarmalade VikingCupcake WolfMeatSkewer YggdrasilPorridge "
            + "FierySvinstew HoneyGlazedChicken"),
        ("drink", "MeadTasty MeadLightfoot MeadStrength MeadHasty MeadSwimmer MeadTamer MeadBzerker MeadFrostResist MeadPoisonResist "
            + "MeadBugRepellent MeadHealthMinor MeadHealthMajor MeadHealthLingering MeadStaminaMinor MeadEitrMinor MeadEitrLingering "
            + "BarleyWine"),
        ("feast", "FeastMeadows FeastBlackforest FeastSwamps FeastMountains FeastPlains FeastOceans FeastMistlands FeastAshlands "
            + "FeastDeepNorth"),
        ("trophy", "TrophyEikthyr TrophyBoar TrophyDeer TrophyNeck TrophyGreydwarf TrophyGreydwarfBrute TrophyGreydwarfShaman "
            + "TrophyWolf TrophyLox TrophySerpent TrophyHare TrophySeal TrophyAbomination TrophyAsksvin TrophyBarka TrophyBjorn "
            + "TrophyBjornUndead TrophyBlob TrophyBlob_Lava TrophyBlob_Morkhalla TrophyBonemawSerpent TrophyCharredArcher "
            + "TrophyCharredMage TrophyCharredMelee TrophyCultist TrophyCultist_Hildir TrophyDeathsquito TrophyDraugr "
            + "TrophyDraugrElite TrophyDvergr TrophyElaking TrophyFallenValkyrie TrophyFenring TrophyFrostTroll TrophyGhost "
            + "TrophyGjall TrophyGoblin TrophyGoblinBrute TrophyGoblinBruteBrosBrute TrophyGoblinBruteBrosShaman TrophyGoblinShaman "
            + "TrophyGrowth TrophyHatchling TrophyJotunWarrior TrophyJotunWitch TrophyKvastur TrophyLeech TrophyMole TrophyMoose "
            + "TrophyMorgen TrophySGolem TrophySeeker TrophySeekerBrute TrophySkeleton TrophySkeletonHildir TrophySkeletonPoison "
            + "TrophySurtling TrophyTick TrophyUlv TrophyVolture TrophyWraith TrophyWrithan"),
        ("station", "piece_workbench forge blackforge piece_cauldron piece_MeadCauldron piece_preptable UpgradeStation"),
        ("extension", "cauldron_ext1_spice:piece_cauldron cauldron_ext3_butchertable:piece_cauldron cauldron_ext4_pots:piece_cauldron "
            + "cauldron_ext5_mortarandpestle:piece_cauldron cauldron_ext6_rollingpins:piece_cauldron cauldron_ext7_smoker:piece_cauldron "
            + "blackforge_ext1:blackforge blackforge_ext2:blackforge blackforge_ext3:blackforge blackforge_ext4:blackforge "
            + "blackforge_ext5:blackforge piece_workbench_ext1:piece_workbench piece_workbench_ext2:piece_workbench "
            + "piece_workbench_ext3:piece_workbench piece_workbench_ext4:piece_workbench forge_ext1:forge forge_ext2:forge "
            + "forge_ext3:forge forge_ext4:forge forge_ext5:forge forge_ext6:forge"),
        ("cooker", "piece_cookingstation piece_cookingstation_iron piece_oven"),
        ("fermenter", "fermenter"),
        ("smelter", "windmill smelter charcoal_kiln"),
        ("fire", "fire_pit hearth bonfire piece_walltorch piece_groundtorch piece_groundtorch_wood piece_brazierfloor01 "
            + "piece_brazierceiling01"),
        ("hive", "piece_beehive"),
        ("piece", "piece_mistletoe stone_pile wood_beam wood_pole_log wood_roof_top piece_bench01 piece_table crystal_wall_1x1 "
            + "Piece_grausten_stone_ladder deepnorth_lantern_standing darkwood_gate rug_straw rug_deer rug_wolf bed piece_bed02 "
            + "piece_chair piece_chair_runed piece_bench_runed piece_table_oak piece_table_round piece_table_runed woodwall wood_window wood_door wood_gate "
            + "wood_fence wood_fence_gate wood_floor wood_floor_1x1 wood_stair wood_pole wood_pole2 wood_pole_log_4 wood_beam_1 "
            + "wood_beam_26 wood_beam_45 wood_log_26 wood_log_45 wood_dragon1 wood_wall_half wood_wall_quarter wood_wall_log "
            + "wood_wall_log_4x0.5 wood_wall_roof_45 wood_wall_roof_45_upsidedown wood_wall_roof_a wood_wall_roof_top wood_wall_roof_top_45 "
            + "wood_wall_roof_upsidedown wood_roof wood_roof_45 wood_roof_top_45 wood_roof_icorner wood_roof_icorner_45 "
            + "wood_roof_ocorner wood_roof_ocorner_45 darkwood_roof darkwood_roof_45 darkwood_roof_top darkwood_roof_top_45 "
            + "darkwood_roof_icorner darkwood_roof_icorner_45 darkwood_roof_ocorner darkwood_roof_ocorner_45 stone_floor_2x2"),
        ("chest", "piece_chest piece_chest_wood piece_chest_barrel piece_chest_blackmetal:8x4"),
        ("sign", "sign"),
        ("creature", "Neck Wolf Serpent Seeker SeekerBrood TrollFrost Greydwarf Frysling Bjorn Elaking Moose Seal "
            + "Greyling Greydwarf_Shaman Greydwarf_Elite Draugr Skeleton Ghost Wraith"),
        ("venomous", "Blob"),
        ("boss", "gd_king Bonemass Dragon GoblinKing SeekerQueen Fader"),
        ("animal", "Deer Hare"),
        ("livestock", "Boar:Boar_piggy"),
        ("mount", "Lox"),
        ("poultry", "Hen:ChickenEgg"),
        ("young", "Boar_piggy:Boar Chicken:Hen"),
        ("humanoid", "Dverger DvergerMage DvergerMageFire DvergerMageIce DvergerMageSupport DvergerArbalest DvergerAshlands "
            + "DvergerDeepNorth"),
        ("trader", "Haldor Hildir BogWitch"),
        ("player", "Player"),
        ("pickable", "Pickable_Dandelion:Dandelion Pickable_Branch:Wood Pickable_Mushroom:Mushroom Pickable_Barley_Wild:Barley "
            + "Pickable_SeedOnion:Onion RaspberryBush:Raspberry BlueberryBush:Blueberries CloudberryBush:Cloudberry "
            + "LingonberryBush:Lingonberry Pickable_Barley:Barley Pickable_Carrot:Carrot Pickable_Kale:Kale Pickable_Onion:Onion "
            + "Pickable_Turnip:Turnip"),
        ("sapling", "Beech_Sapling sapling_barley sapling_carrot sapling_Kale sapling_onion sapling_turnip"),
        ("tree", "Beech1:beech Birch1 Birch2 Oak1:Oak SwampTree1 FirTree Pinetree Pinetree_01 Birch1_aut Birch2_aut FirTree_big SnowFirTree "
            + "YggaShoot1 YggaShoot2 YggaShoot3 AshlandsTree1 AshlandsTree3 AshlandsTree4 AshlandsTree5 AshlandsTree6 AshlandsTree6_big"),
        ("smalltree", "Beech_small1 Beech_small2"),
        ("ore", "CopperOre TinOre IronOre IronScrap CopperScrap BronzeScrap SilverOre FlametalOreNew GoldOre"),
        ("minerock", "Leviathan:Chitin,2 LeviathanLava:Chitin,5"),
        ("vein", "rock4_copper_frac:CopperOre,1 mudpile2_frac:IronScrap,2 goldvein_frac:GoldOre,5"),
        ("boulder", "MineRock_Tin:TinOre,1 Rock_3 Rock_4 Rock_7"),
        ("effect", "fx_crystal_destruction sfx_dverger_vo_idle fx_odin_despawn"),
        ("odin", "odin"),
        ("raven", "Ravens"),
        ("float", "FishingRodFloat"),
        ("projectile", "FishingRodFloatProjectile"),
        ("rod", "FishingRod"),
        ("dungeon", "Dungeon_ForestCrypt Dungeon_SunkenCrypt Dungeon_Cave Dungeon_DvergerTown"),
        ("container", "TreasureChest_meadows TreasureChest_meadows_buried TreasureChest_blackforest TreasureChest_forestcrypt "
            + "TreasureChest_trollcave TreasureChest_swamp TreasureChest_sunkencrypt TreasureChest_mountains TreasureChest_mountaincave "
            + "TreasureChest_heath TreasureChest_plains_stone TreasureChest_dvergrtown TreasureChest_dvergrtower "
            + "TreasureChest_charredfortress TreasureChest_ashland_stone TreasureChest_morkhalla TreasureChest_deepnorth_village "
            + "TreasureChest_memorial_buried loot_chest_stone TreasureChest_meadows_01 TreasureChest_meadows_02 "
            + "TreasureChest_meadows_combat TreasureChest_fCrypt TreasureChest_dvergr_loose_stone Morkhalla_ChestAncient "
            + "loot_deepNorth_Granary loot_deepNorth_TimberHall shipwreck_karve_chest shipwreck_vikingship_chest"),
    };

    /// <summary>
    /// Prefabs whose visual parts carry named materials that the plug-in reads (one part per material); every other
    /// prefab has one part with a material named after the prefab.
    /// </summary>
    public static readonly (string Prefab, string Materials)[] MaterialList =
    {
        ("wood_beam", "woodwall woodwall_worn"),
        ("crystal_wall_1x1", "crystal_window"),
        ("piece_beehive", "beehive beehive_worn beehive_broken"),
    };

    /// <summary>
    /// The game's recipes for its equipment: item kinds (every item of those kinds in <see cref="List"/>), the station, the
    /// material with its amount for the first quality and per upgrade, and the idol that each upgrade also takes (an
    /// upgrade resource, one a level). These items reach quality <see cref="EquipmentQuality"/>; an idol succeeds
    /// with <see cref="IdolChance"/>.
    /// </summary>
    public static readonly (string Kind, string Station, string Material, int Amount, int PerLevel, string Idol)[] RecipeList =
    {
        ("axe pickaxe sword greatsword club knife spear atgeir staff", "forge", "Iron", 10, 5, "Upgrader0Weapon"),
        ("bow", "piece_workbench", "FineWood", 10, 5, "Upgrader0Weapon"),
        ("shield", "forge", "Iron", 8, 4, "Upgrader0Armor"),
        ("helmet", "piece_workbench", "LeatherScraps", 6, 3, "Upgrader0Armor"),
        ("body", "piece_workbench", "LeatherScraps", 10, 5, "Upgrader0Armor"),
        ("legs", "piece_workbench", "LeatherScraps", 8, 4, "Upgrader0Armor"),
        ("shoulder", "piece_workbench", "LeatherScraps", 6, 3, "Upgrader0Armor"),
    };

    public const int EquipmentQuality = 4;
    public const float IdolChance = 0.5f;

    /// <summary>The station where items are upgraded with idols.</summary>
    public const string UpgradeStation = "UpgradeStation";

    /// <summary>The recipes made by <see cref="Make"/> (ObjectDB.m_recipes at the start).</summary>
    public static readonly List<Recipe> Recipes = new List<Recipe>();

    /// <summary>Creatures whose death leaves a body (a prefab with a Ragdoll, made here too): the creature, then its body.</summary>
    public static readonly (string Prefab, string Ragdoll)[] RagdollList =
    {
        ("Boar", "boar_ragdoll"),
        ("Deer", "Deer_ragdoll"),
        ("Hare", "Hare_ragdoll"),
    };

    /// <summary>What the tameable creatures eat (item names).</summary>
    public const string LivestockFood = "Raspberry Blueberries Mushroom Carrot Turnip Onion";
    public const string PoultryFood = "Barley Flax BeechSeeds BirchSeeds";
    public const string MountFood = "Barley Flax Cloudberry";

    /// <summary>
    /// The game's locations the plug-in looks for: name, biome, and the prefabs that stand inside it: its loot markers
    /// (placed a few metres apart) or its dungeon (far above it, <see cref="InteriorHeight"/>). The troll cave, and a
    /// location for each dungeon theme that the plug-in's dungeon finds name. Made into <see cref="Locations"/>, the
    /// world's location list.
    /// </summary>
    public static readonly (string Name, Heightmap.Biome Biome, string Markers)[] LocationList =
    {
        ("TrollCave", Heightmap.Biome.BlackForest, "TreasureChest_trollcave TreasureChest_trollcave"),
        ("ForestCrypt", Heightmap.Biome.BlackForest, "Dungeon_ForestCrypt"),
        ("SunkenCrypt", Heightmap.Biome.Swamp, "Dungeon_SunkenCrypt"),
        ("MountainCave", Heightmap.Biome.Mountain, "Dungeon_Cave"),
        ("DvergrTown", Heightmap.Biome.Mistlands, "Dungeon_DvergerTown"),
    };

    /// <summary>How far above its location a dungeon stands: its rooms clear of the ground and of what grows there.</summary>
    public const float InteriorHeight = 5000f;

    /// <summary>The locations made by <see cref="Make"/> (ZoneSystem.m_locations at the world's start).</summary>
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();

    /// <summary>The game's status effects the plug-in looks up (type, then names); into ObjectDB.m_StatusEffects.</summary>
    public static readonly (Type Type, string Names)[] StatusList =
    {
        (typeof(SE_Stats), "CampFire Warm Wet Cold Freezing"),
        (typeof(SE_Cozy), "Cozy"),
        (typeof(SE_Rested), "Rested"),
        (typeof(SE_Poison), "Poison"),
        (typeof(SE_Burning), "Burning"),
        (typeof(SE_Puke), "Pukeberries"),
    };

    /// <summary>Foods that start a status effect when eaten (food, then the status from <see cref="StatusList"/>).</summary>
    public static readonly (string Food, string Status)[] ConsumeList =
    {
        ("Pukeberries", "Pukeberries"),
    };

    /// <summary>What a food of the game fills (health, stamina, regeneration) and how many seconds it lasts.</summary>
    public const float FoodHealth = 20f, FoodStamina = 20f, FoodRegen = 1f, FoodSeconds = 1200f;

    /// <summary>What the game's smelters turn into what (station, from, to), before any the plug-in adds.</summary>
    public static readonly (string Station, string From, string To)[] SmeltList =
    {
        ("charcoal_kiln", "Wood", "Coal"),
    };

    /// <summary>Seconds an effect stays in the world before it removes itself.</summary>
    public const float EffectSeconds = 5f;

    /// <summary>
    /// What fires and ovens burn: prefabs, their fuel item, the most fuel they hold and the seconds one fuel burns. A
    /// cooking station with a fuel burns it itself (an oven); one without needs a fire beneath (a spit).
    /// </summary>
    public static readonly (string Prefabs, string Fuel, int MaxFuel, int SecPerFuel)[] FuelList =
    {
        ("fire_pit piece_oven", "Wood", 10, 300),
        ("hearth bonfire", "Wood", 20, 300),
        ("piece_walltorch piece_groundtorch piece_groundtorch_wood", "Resin", 4, 1200),
        ("piece_brazierfloor01 piece_brazierceiling01", "Coal", 5, 1200),
    };

    /// <summary>How long the status effect of a drink runs (seconds).</summary>
    public const float DrinkSeconds = 600f;

    /// <summary>What the game's beehive gives (an item listed before it) and the biome where its bees work.</summary>
    public const string HiveHoney = "Honey";
    public const Heightmap.Biome HiveBiome = Heightmap.Biome.Meadows;

    /// <summary>What the cooking stations turn into when food is left on them too long.</summary>
    public const string OvercookedItem = "Coal";

    /// <summary>What the cooking stations over a fire cook: prefabs, raw:cooked pairs of the item list, seconds it takes.</summary>
    public static readonly (string Prefabs, string Pairs, float Seconds)[] CookList =
    {
        ("piece_cookingstation piece_cookingstation_iron", "RawMeat:CookedMeat DeerMeat:CookedDeerMeat WolfMeat:CookedWolfMeat "
            + "LoxMeat:CookedLoxMeat MooseMeat:CookedMooseMeat HareMeat:CookedHareMeat ChickenMeat:CookedChickenMeat "
            + "AsksvinMeat:CookedAsksvinMeat BoneMawSerpentMeat:CookedBoneMawSerpentMeat SerpentMeat:SerpentMeatCooked FishRaw:FishCooked",
            25f),
    };

    /// <summary>
    /// Effect areas on pieces: prefabs, area type and radius. On a fire the warm areas (heat, fire) sit under the part
    /// that shows while it burns, so they go out with it; a player base area stays.
    /// </summary>
    public static readonly (string Prefabs, EffectArea.Type Type, float Radius)[] AreaList =
    {
        ("piece_workbench fire_pit hearth bonfire bed piece_bed02", EffectArea.Type.PlayerBase, 10f),
        ("fire_pit hearth bonfire", EffectArea.Type.Heat, 3f),
        ("fire_pit hearth bonfire piece_brazierfloor01 piece_brazierceiling01", EffectArea.Type.Fire | EffectArea.Type.Burning, 0.5f),
    };

    /// <summary>Comfort of pieces: prefabs, comfort, group (only the best of a group near a player counts).</summary>
    public static readonly (string Prefabs, int Comfort, ComfortGroup Group)[] ComfortList =
    {
        ("fire_pit bonfire", 1, ComfortGroup.Fire),
        ("hearth", 2, ComfortGroup.Fire),
        ("bed", 1, ComfortGroup.Bed),
        ("piece_bed02", 2, ComfortGroup.Bed),
        ("piece_chair piece_bench01", 1, ComfortGroup.Seat),
        ("piece_chair_runed piece_bench_runed", 2, ComfortGroup.Seat),
        ("piece_table piece_table_round", 1, ComfortGroup.Table),
        ("piece_table_oak piece_table_runed", 2, ComfortGroup.Table),
        ("rug_straw rug_deer rug_wolf", 1, ComfortGroup.Rug),
    };

    /// <summary>Pickables that bear again after picking: prefabs, minutes until they do (their fruit hides meanwhile).</summary>
    public static readonly (string Prefabs, float Minutes)[] RegrowList =
    {
        ("RaspberryBush BlueberryBush CloudberryBush LingonberryBush", 300f),
    };

    /// <summary>
    /// What a tree's log halves and stump give (trees, then their woods, the main one first); a tree not named here
    /// gives Wood. The felled trunk itself gives nothing: its log breaks into halves, and the halves give the wood.
    /// </summary>
    public static readonly (string Trees, string Woods)[] WoodList =
    {
        ("Birch1 Birch2 Oak1", "Wood FineWood"),
        ("SwampTree1", "ElderBark"),
        ("Pinetree", "Wood RoundLog"),
    };

    /// <summary>The parts of a creature that it drops where the item list has them: its name and one of these words
    /// (WolfPelt, DeerMeat, NeckTail).</summary>
    public const string CreatureParts = "Meat Hide Pelt Scale Blubber Tail Eye Fang Claw Paw HairBundle";

    /// <summary>Parts that a creature drops though they are not named after it: the creature, the items (the hen gives
    /// the meat named after its chick, the hare a scaly hide).</summary>
    public static readonly (string Creature, string Items)[] OtherPartsList =
    {
        ("Hen", "ChickenMeat"),
        ("Hare", "ScaleHide"),
    };

    /// <summary>The meat of an animal that has none of its own in the item list.</summary>
    public const string PlainMeat = "RawMeat";

    /// <summary>The chance that a creature drops its trophy ("Trophy" and its name); a boss always drops its own.</summary>
    public const float TrophyChance = 0.1f;

    /// <summary>How high above its feet the player's eyes are (metres).</summary>
    public const float EyeHeight = 1.6f;

    /// <summary>What a treasure chest (the `container` kind) holds at first: one or two of these (item, stack, weight).</summary>
    public static readonly (string Item, int Min, int Max, float Weight)[] TreasureList =
    {
        ("Coins", 5, 15, 3f),
        ("Amber", 1, 2, 1f),
        ("AmberPearl", 1, 1, 1f),
        ("Ruby", 1, 1, 0.5f),
    };

    /// <summary>Items that stack higher than the others of their kind: names, stack size (coins to 999, as the code
    /// counts them).</summary>
    public static readonly (string Items, int Stack)[] StackList =
    {
        ("Coins", 999),
    };

    /// <summary>
    /// The inventory rows that traders sell (bought once each): the trader, the buy key, the world key the row waits for
    /// (bosses the code names). Each adds one row to the player's row count ("invrows"), at the offer's default price,
    /// with a blank icon.
    /// </summary>
    public static readonly (string Trader, string BuyKey, string RequiredKey)[] RowOfferList =
    {
        ("Haldor", "invslot1", "defeated_dragon"),
        ("Haldor", "invslot2", "defeated_queen"),
    };

    /// <summary>The status effects made by <see cref="Make"/>.</summary>
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();

    /// <summary>The inactive parent of all game prefabs.</summary>
    public static GameObject Holder { get; private set; }

    /// <summary>Every prefab made, in list order.</summary>
    public static readonly List<GameObject> All = new List<GameObject>();

    /// <summary>One factory per kind: the components a prefab of that kind gets (its visual parts come after).</summary>
    private static readonly Dictionary<string, Action<GameObject, string>> s_factories = new Dictionary<string, Action<GameObject, string>>
    {
        ["piecetable"] = (go, arg) => go.AddComponent<PieceTable>(),
        // A build tool (one with its piece table) is held in the hand; the other tools are carried.
        ["tool"] = (go, arg) => Item(go, arg != null ? ItemDrop.ItemData.ItemType.Tool : ItemDrop.ItemData.ItemType.Misc, 1, arg),
        ["customization"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Misc, 1, arg),
        ["axe"] = (go, arg) => Weapon(go, arg, "axe", OneHanded, Skills.SkillType.Axes, v => new HitData.DamageTypes { m_chop = v, m_slash = v }),
        ["pickaxe"] = (go, arg) => Weapon(go, arg, "pickaxe", OneHanded, Skills.SkillType.Pickaxes,
            v => new HitData.DamageTypes { m_pickaxe = v, m_pierce = v }),
        ["sword"] = (go, arg) => Weapon(go, arg, "sword", OneHanded, Skills.SkillType.Swords, v => new HitData.DamageTypes { m_slash = v }),
        ["greatsword"] = (go, arg) => Weapon(go, arg, "greatsword", TwoHanded, Skills.SkillType.Swords, v => new HitData.DamageTypes { m_slash = v }),
        ["club"] = (go, arg) => Weapon(go, arg, "club", OneHanded, Skills.SkillType.Clubs, v => new HitData.DamageTypes { m_blunt = v }),
        ["knife"] = (go, arg) => Weapon(go, arg, "knife", OneHanded, Skills.SkillType.Knives, v => new HitData.DamageTypes { m_slash = v }),
        ["spear"] = (go, arg) => Weapon(go, arg, "spear", OneHanded, Skills.SkillType.Spears, v => new HitData.DamageTypes { m_pierce = v }),
        ["atgeir"] = (go, arg) => Weapon(go, arg, "atgeir", TwoHanded, Skills.SkillType.Polearms, v => new HitData.DamageTypes { m_pierce = v })
            .m_animationState = ItemDrop.ItemData.AnimationState.Atgeir,
        ["staff"] = (go, arg) => Weapon(go, arg, "staff", TwoHanded, Skills.SkillType.ElementalMagic, v => new HitData.DamageTypes { m_fire = v }),
        ["bow"] = Bow,
        ["shield"] = Shield,
        ["arrow"] = (go, arg) => Ammo(go, arg, ArrowAmmo),
        ["bolt"] = (go, arg) => Ammo(go, arg, BoltAmmo),
        ["helmet"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Helmet, 1, arg),
        ["body"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Chest, 1, arg),
        ["legs"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Legs, 1, arg),
        ["shoulder"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Shoulder, 1, arg),
        ["utility"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Utility, 1, arg),
        ["material"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Material, 50, arg),
        ["trophy"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Misc, 20, arg),
        ["fish"] = (go, arg) => { Item(go, ItemDrop.ItemData.ItemType.Material, 1, arg).m_maxQuality = MaxQuality; go.AddComponent<Fish>(); },
        ["ore"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Material, 50, null),
        ["minerock"] = (go, arg) => MineRock(Net(go), arg),
        ["vein"] = (go, arg) => Vein(Net(go), arg),
        ["boulder"] = Boulder,
        ["meadbase"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Material, 50, arg),
        ["food"] = (go, arg) => Food(Item(go, ItemDrop.ItemData.ItemType.Consumable, 10, arg)),
        ["drink"] = (go, arg) => Drink(go),
        ["feast"] = Feast,
        ["station"] = (go, arg) => Station(go),
        ["extension"] = Extension,
        ["cooker"] = (go, arg) => Cooker(go),
        ["fermenter"] = (go, arg) => Piece(go).gameObject.AddComponent<Fermenter>().m_name = Token("piece_", go.name),
        ["smelter"] = (go, arg) => Piece(go).gameObject.AddComponent<Smelter>().m_name = Token("piece_", go.name),
        ["fire"] = (go, arg) => Fire(go),
        ["hive"] = (go, arg) => Hive(go),
        ["piece"] = (go, arg) => Piece(go),
        ["chest"] = (go, arg) => Container(Piece(go).gameObject, arg),
        ["sign"] = (go, arg) => Piece(go).gameObject.AddComponent<Sign>(),
        ["container"] = (go, arg) => TreasureChest(go),
        ["creature"] = (go, arg) => Creature<Character, MonsterAI>(go),
        ["venomous"] = (go, arg) => Venomous(go),
        ["boss"] = (go, arg) => Creature<Character, MonsterAI>(go, 1f).m_boss = true,
        ["animal"] = (go, arg) => Creature<Character, AnimalAI>(go),
        ["livestock"] = (go, arg) => Meat(Livestock(go, arg, Character.Faction.ForestMonsters, LivestockFood, 600f, 1200f)),
        ["poultry"] = Poultry,
        ["mount"] = (go, arg) => Mount(go),
        ["young"] = Young,
        ["humanoid"] = (go, arg) => Humanoid(go),
        ["trader"] = Trader,
        ["player"] = Player,
        ["pickable"] = (go, arg) => Pickable(go, arg),
        ["sapling"] = Sapling,
        ["tree"] = Tree,
        ["smalltree"] = (go, arg) => Crown(Destructible(go)),
        ["odin"] = (go, arg) => Odin(go),
        ["raven"] = (go, arg) => Raven(go),
        ["float"] = (go, arg) => Net(go).AddComponent<FishingFloat>(),
        ["projectile"] = (go, arg) => Net(go).AddComponent<Projectile>(),
        ["rod"] = Rod,
        ["effect"] = (go, arg) => Effect(go),
        ["dungeon"] = (go, arg) => Dungeon(go),
    };

    /// <summary>Makes every listed prefab once (later calls return the same list).</summary>
    public static List<GameObject> Make()
    {
        if (Holder)
        {
            return All;
        }
        Holder = new GameObject("Game prefabs");
        Holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Holder);
        // The tools point at their piece tables, so the tables come first in the list.
        foreach ((string kind, string names) in List)
        {
            Action<GameObject, string> factory = s_factories[kind];
            foreach (string entry in names.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = entry.IndexOf(':');
                string name = colon < 0 ? entry : entry.Substring(0, colon);
                var go = new GameObject(name);
                go.transform.SetParent(Holder.transform, false);
                factory(go, colon < 0 ? null : entry.Substring(colon + 1));
                if (kind != "piecetable")
                {
                    (string, string) named = Array.Find(MaterialList, m => m.Prefab == name);
                    // An item's model sits under its "attach" child (what a station's slot or a hand shows).
                    GameObject holder = go.GetComponent<ItemDrop>() ? Child(go, "attach") : go;
                    foreach (string material in (named.Item2 ?? name).Split(' '))
                    {
                        Model(holder, "model", material);
                    }
                }
                All.Add(go);
            }
        }
        PieceData();
        foreach ((string items, int stack) in StackList)
        {
            foreach (GameObject go in Named(items))
            {
                go.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = stack;
            }
        }
        foreach ((string trader, string buyKey, string requiredKey) in RowOfferList)
        {
            Find(trader)?.GetComponent<Trader>().m_items.Add(new Trader.TradeItem
            {
                m_buyKey = buyKey,
                m_requiredGlobalKey = requiredKey,
                m_name = Token("item_", buyKey),
                m_tooltip = Token("item_", buyKey) + "_description",
                m_icon = BlankIcon(buyKey),
                m_incrementKey = "invrows",
                m_incrementAmount = 1,
            });
        }
        // Links between prefabs (offspring, grown forms) once every prefab is made.
        foreach (Action link in s_links)
        {
            link();
        }
        s_links.Clear();
        foreach ((string kind, string station, string material, int amount, int perLevel, string idol) in RecipeList)
        {
            foreach ((string _, string names) in Array.FindAll(List, e => Array.IndexOf(kind.Split(' '), e.Kind) >= 0))
            {
                foreach (string entry in names.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Recipes.Add(Recipe(entry.Split(':')[0], station, material, amount, perLevel, idol));
                }
            }
        }
        Find(UpgradeStation).GetComponent<CraftingStation>().m_upgrader = true;
        Find("piece_cauldron").GetComponent<CraftingStation>().m_craftingSkill = Skills.SkillType.Cooking;
        foreach ((string name, Heightmap.Biome biome, string markers) in LocationList)
        {
            Locations.Add(Location(name, biome, markers));
        }
        foreach ((Type type, string names) in StatusList)
        {
            foreach (string name in names.Split(' '))
            {
                var effect = (StatusEffect)ScriptableObject.CreateInstance(type);
                effect.name = name;
                effect.m_name = Token("se_", name) + "_name";
                effect.m_icon = BlankIcon(name);
                StatusEffects.Add(effect);
            }
        }
        foreach ((string food, string status) in ConsumeList)
        {
            Find(food).GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = StatusEffects.Find(s => s.name == status);
        }
        return All;
    }

    /// <summary>Gives the made pieces what the data tables hold: fuel, what they cook, effect areas, comfort, regrow time.</summary>
    private static void PieceData()
    {
        ItemDrop Drop(string name) => Find(name)?.GetComponent<ItemDrop>();
        foreach ((string prefabs, string fuel, int maxFuel, int secPerFuel) in FuelList)
        {
            foreach (GameObject go in Named(prefabs))
            {
                if (go.GetComponent<Fireplace>() is Fireplace fire)
                {
                    fire.m_fuelItem = Drop(fuel);
                    fire.m_maxFuel = maxFuel;
                    fire.m_secPerFuel = secPerFuel;
                }
                if (go.GetComponent<CookingStation>() is CookingStation oven)
                {
                    oven.m_fuelItem = Drop(fuel);
                    oven.m_maxFuel = maxFuel;
                    oven.m_secPerFuel = secPerFuel;
                    oven.m_useFuel = true;
                    oven.m_requireFire = false;
                    // An oven's own fire smokes.
                    Child(oven.m_haveFireObject, "smoke").AddComponent<SmokeSpawner>();
                }
            }
        }
        foreach (GameObject go in All)
        {
            if (go.GetComponent<CookingStation>() is CookingStation cooker)
            {
                cooker.m_overCookedItem = Drop(OvercookedItem);
            }
        }
        foreach ((string station, string from, string to) in SmeltList)
        {
            Find(station).GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = Drop(from), m_to = Drop(to) });
        }
        foreach ((string prefabs, string pairs, float seconds) in CookList)
        {
            foreach (GameObject go in Named(prefabs))
            {
                foreach (string pair in pairs.Split(' '))
                {
                    string[] names = pair.Split(':');
                    go.GetComponent<CookingStation>().m_conversion.Add(new CookingStation.ItemConversion
                    {
                        m_from = Drop(names[0]), m_to = Drop(names[1]), m_cookTime = seconds,
                    });
                }
            }
        }
        foreach ((string prefabs, EffectArea.Type type, float radius) in AreaList)
        {
            foreach (GameObject go in Named(prefabs))
            {
                GameObject flames = go.GetComponent<Fireplace>()?.m_enabledObject;
                bool warm = (type & ~EffectArea.Type.PlayerBase) != 0;
                EffectArea area = Child(warm && flames ? flames : go, "area_" + type.ToString().Replace(", ", "_").ToLowerInvariant())
                    .AddComponent<EffectArea>();
                area.m_type = type;
                area.m_radius = radius;
            }
        }
        foreach ((string prefabs, int comfort, ComfortGroup group) in ComfortList)
        {
            foreach (GameObject go in Named(prefabs))
            {
                Piece piece = go.GetComponent<Piece>();
                piece.m_comfort = comfort;
                piece.m_comfortGroup = group;
            }
        }
        foreach ((string prefabs, float minutes) in RegrowList)
        {
            foreach (GameObject go in Named(prefabs))
            {
                // What it bears is a model of its own that hides when picked; the plant and its body stay.
                Pickable pickable = go.GetComponent<Pickable>();
                pickable.m_respawnTimeMinutes = minutes;
                pickable.m_hideWhenPicked = Model(go, "berries", "berries").gameObject;
            }
        }
    }

    /// <summary>The made prefabs of the blank-separated names.</summary>
    private static IEnumerable<GameObject> Named(string names)
    {
        foreach (string name in names.Split(' '))
        {
            GameObject go = Find(name);
            if (go)
            {
                yield return go;
            }
        }
    }

    /// <summary>The prefab of that name among the made ones (null if none).</summary>
    public static GameObject Find(string name) => All.Find(go => go && go.name == name);

    /// <summary>A visual part: a child with a blank mesh and a material of its own.</summary>
    private static MeshRenderer Model(GameObject go, string part, string material)
    {
        var child = new GameObject(part);
        child.transform.SetParent(go.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name + "_" + part };
        MeshRenderer renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = material } };
        return renderer;
    }

    /// <summary>A collider on the prefab, or on a new child of that name; the object it sits on goes to the layer.</summary>
    private static T Body<T>(GameObject go, string child, string layer) where T : Collider
    {
        GameObject holder = child == null ? go : Child(go, child);
        holder.layer = LayerMask.NameToLayer(layer);
        return holder.AddComponent<T>();
    }

    /// <summary>The body of a creature or player: an upright capsule from the feet up, on the "character" layer.</summary>
    private static void Standing(GameObject go)
    {
        CapsuleCollider body = Body<CapsuleCollider>(go, null, "character");
        body.radius = 0.4f;
        body.height = 1.8f;
        body.center = new Vector3(0f, 0.9f, 0f);
    }

    /// <summary>The trunk of a tree: an upright capsule from the foot up, on the "static_solid" layer.</summary>
    private static void Trunk(GameObject go, float radius, float height)
    {
        CapsuleCollider trunk = Body<CapsuleCollider>(go, "trunk", "static_solid");
        trunk.radius = radius;
        trunk.height = height;
        trunk.center = new Vector3(0f, height / 2f, 0f);
    }

    /// <summary>A dungeon: its generator with the rooms of the theme its name ends in (an entrance and a hall).</summary>
    private static void Dungeon(GameObject go)
    {
        var theme = (Room.Theme)Enum.Parse(typeof(Room.Theme), go.name.Substring(go.name.IndexOf('_') + 1));
        DungeonGenerator generator = Net(go).AddComponent<DungeonGenerator>();
        generator.m_themes = theme;
        generator.m_rooms.Add(DungeonRoom(go.name + "_entrance", theme, true));
        generator.m_rooms.Add(DungeonRoom(go.name + "_hall", theme, false));
    }

    /// <summary>
    /// A room that a dungeon places: its floor (a box on the "static_solid" layer, its top at the bottom of the room; the
    /// room's position is its middle) and a doorway on the floor at each end.
    /// </summary>
    private static Room DungeonRoom(string name, Room.Theme theme, bool entrance)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder.transform, false);
        Room room = go.AddComponent<Room>();
        room.m_theme = theme;
        room.m_entrance = entrance;
        Vector3 size = room.m_size;
        BoxCollider floor = Body<BoxCollider>(go, "floor", "static_solid");
        floor.size = new Vector3(size.x, 0.2f, size.z);
        floor.center = new Vector3(0f, -size.y / 2f - 0.1f, 0f);
        foreach (float end in new[] { -0.5f, 0.5f })
        {
            Child(go, "doorway").AddComponent<RoomConnection>().transform.localPosition = new Vector3(0f, -size.y / 2f, end * size.z);
        }
        return room;
    }

    /// <summary>The token of a name; a name that already starts with the prefix (piece_cauldron) does not get it twice.</summary>
    private static string Token(string prefix, string name) =>
        "$" + (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? string.Empty : prefix) + name.ToLowerInvariant();

    private static GameObject Net(GameObject go)
    {
        go.AddComponent<ZNetView>().m_persistent = true;
        return go;
    }

    private static Sprite BlankIcon(string name)
    {
        var texture = new Texture2D(64, 64) { name = name };
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    /// <summary>An item: ZNetView, ItemDrop with shared data of the given type; a tool carries its piece table.</summary>
    private static ItemDrop.ItemData.SharedData Item(GameObject go, ItemDrop.ItemData.ItemType type, int stack, string pieceTable)
    {
        ItemDrop drop = Net(go).AddComponent<ItemDrop>();
        Body<BoxCollider>(go, null, "item").size = Vector3.one * 0.2f;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        drop.m_itemData.m_dropPrefab = go;
        shared.m_name = Token("item_", go.name);
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { BlankIcon(go.name) };
        // Equipment (tools, weapons, armour: one to a stack) wears down; materials, food and fish do not.
        shared.m_useDurability = stack == 1 && type != ItemDrop.ItemData.ItemType.Material
            && type != ItemDrop.ItemData.ItemType.Consumable;
        if (pieceTable != null)
        {
            GameObject table = Find(pieceTable);
            shared.m_buildPieces = table ? table.GetComponent<PieceTable>() : null;
        }
        return shared;
    }

    private const ItemDrop.ItemData.ItemType OneHanded = ItemDrop.ItemData.ItemType.OneHandedWeapon;
    private const ItemDrop.ItemData.ItemType TwoHanded = ItemDrop.ItemData.ItemType.TwoHandedWeapon;

    /// <summary>The highest quality a tool, weapon or fish reaches.</summary>
    public const int MaxQuality = 4;

    /// <summary>Damage of a tool or weapon: this much per tier step (tier 0 has one step), and more per quality level.</summary>
    public const float DamagePerTier = 10f;
    public const float DamagePerLevel = 5f;

    /// <summary>The ammo types: what a bow shoots and arrows are, what bolts are.</summary>
    public const string ArrowAmmo = "$ammo_arrows";
    public const string BoltAmmo = "$ammo_bolts";

    /// <summary>
    /// A tool or weapon of one kind: its hands, skill and damage of its kind (<paramref name="damage"/> puts a value into the
    /// kind's damage types), tool tier from the entry, durability that wears by use, and a swing attack named after the kind.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Weapon(GameObject go, string tier, string kind, ItemDrop.ItemData.ItemType type,
        Skills.SkillType skill, Func<float, HitData.DamageTypes> damage)
    {
        int level = tier != null ? int.Parse(tier) : 0;
        ItemDrop.ItemData.SharedData shared = Item(go, type, 1, null);
        shared.m_skillType = skill;
        shared.m_toolTier = level;
        shared.m_damages = damage(DamagePerTier * (level + 1));
        shared.m_damagesPerLevel = damage(DamagePerLevel);
        shared.m_maxQuality = MaxQuality;
        shared.m_maxDurability = 100f + 50f * level;
        shared.m_useDurabilityDrain = 1f;
        shared.m_durabilityDrain = 0f;
        // Worn out, it stays (to be repaired).
        shared.m_destroyBroken = false;
        go.GetComponent<ItemDrop>().m_itemData.m_durability = shared.m_maxDurability;
        shared.m_attack = new Attack
        {
            m_attackType = Attack.AttackType.Horizontal,
            m_attackAnimation = "swing_" + kind,
            m_attackStamina = type == TwoHanded ? 15f : 10f,
        };
        return shared;
    }

    /// <summary>A shield: held in the left hand, it blocks (Blocking skill) with a block power by its tier, as a weapon's
    /// damage goes, and more per quality level; it wears by use.</summary>
    private static void Shield(GameObject go, string tier)
    {
        int level = tier != null ? int.Parse(tier) : 0;
        ItemDrop.ItemData.SharedData shared = Item(go, ItemDrop.ItemData.ItemType.Shield, 1, null);
        shared.m_skillType = Skills.SkillType.Blocking;
        shared.m_blockPower = DamagePerTier * (level + 1);
        shared.m_blockPowerPerLevel = DamagePerLevel;
        shared.m_maxQuality = MaxQuality;
        shared.m_maxDurability = 100f + 50f * level;
        shared.m_useDurabilityDrain = 1f;
        go.GetComponent<ItemDrop>().m_itemData.m_durability = shared.m_maxDurability;
    }

    /// <summary>A drawn attack that lets go of a projectile (a bow's shot, a rod's cast).</summary>
    private static void Drawn(Attack attack, string animation)
    {
        attack.m_attackType = Attack.AttackType.Projectile;
        attack.m_attackAnimation = animation;
        attack.m_bowDraw = true;
        attack.m_drawDurationMin = 1f;
        attack.m_drawStaminaDrain = 5f;
        attack.m_drawAnimationState = animation + "_draw";
    }

    /// <summary>A bow: two hands, pierce damage, a drawn shot that uses arrows.</summary>
    private static void Bow(GameObject go, string tier)
    {
        ItemDrop.ItemData.SharedData shared = Weapon(go, tier, "bow", TwoHanded, Skills.SkillType.Bows, v => new HitData.DamageTypes { m_pierce = v });
        Drawn(shared.m_attack, "bow_fire");
        shared.m_ammoType = ArrowAmmo;
        shared.m_attack.m_ammoType = ArrowAmmo;
    }

    /// <summary>Ammo of its type, with pierce damage by its tier.</summary>
    private static void Ammo(GameObject go, string tier, string ammoType)
    {
        ItemDrop.ItemData.SharedData shared = Item(go, ItemDrop.ItemData.ItemType.Ammo, 100, null);
        shared.m_ammoType = ammoType;
        shared.m_damages = new HitData.DamageTypes { m_pierce = DamagePerTier * (int.Parse(tier) + 1) };
    }

    /// <summary>The fishing rod: held in two hands; its cast throws the float projectile, which leaves the float where it lands.</summary>
    private static void Rod(GameObject go, string arg)
    {
        ItemDrop.ItemData.SharedData shared = Weapon(go, null, "rod", TwoHanded, Skills.SkillType.Fishing, v => default);
        Drawn(shared.m_attack, "fishing_cast");
        Projectile projectile = Find("FishingRodFloatProjectile")?.GetComponent<Projectile>();
        shared.m_attack.m_attackProjectile = projectile ? projectile.gameObject : null;
        if (projectile)
        {
            projectile.m_spawnOnHit = Find("FishingRodFloat");
        }
    }

    /// <summary>What every listed piece costs to build (one of this item).</summary>
    public const string PieceCost = "Wood";

    private static Piece Piece(GameObject go)
    {
        Piece piece = Net(go).AddComponent<Piece>();
        go.layer = LayerMask.NameToLayer("piece");
        Body<BoxCollider>(go, "collider", "piece").center = new Vector3(0f, 0.5f, 0f); // a 1 m block on the spot
        piece.m_name = Token("piece_", go.name);
        piece.m_usage = global::Piece.UsageTagFlags.Building; // built with the hammer
        piece.m_icon = BlankIcon(go.name);
        ItemDrop cost = Find(PieceCost)?.GetComponent<ItemDrop>();
        piece.m_resources = cost ? new[] { new Piece.Requirement { m_resItem = cost, m_amount = 1 } } : new Piece.Requirement[0];
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_new = Child(go, "new");
        wear.m_worn = Child(go, "worn");
        wear.m_broken = Child(go, "broken");
        return piece;
    }

    private static CraftingStation Station(GameObject go)
    {
        Piece(go);
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = Token("piece_", go.name);
        return station;
    }

    /// <summary>A station extension: points at the station it extends (named after the colon).</summary>
    private static void Extension(GameObject go, string station)
    {
        Piece(go).gameObject.AddComponent<StationExtension>().m_craftingStation =
            station != null ? Find(station)?.GetComponent<CraftingStation>() : null;
    }

    /// <summary>A fire: a Fireplace and the part that shows while it burns.</summary>
    private static void Fire(GameObject go)
    {
        Fireplace fire = Piece(go).gameObject.AddComponent<Fireplace>();
        fire.m_name = Token("piece_", go.name);
        fire.m_enabledObject = Child(go, "burning");
    }

    /// <summary>A drink: drinking it starts a status effect of its own (named after it, with no category), which runs
    /// <see cref="DrinkSeconds"/>.</summary>
    private static void Drink(GameObject go)
    {
        ItemDrop.ItemData.SharedData shared = Item(go, ItemDrop.ItemData.ItemType.Consumable, 10, null);
        shared.m_isDrink = true;
        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = "SE_" + go.name;
        effect.m_name = Token("se_", go.name) + "_name";
        effect.m_icon = shared.m_icons[0];
        effect.m_ttl = DrinkSeconds;
        shared.m_consumeStatusEffect = effect;
        StatusEffects.Add(effect);
    }

    /// <summary>A beehive: it works in the <see cref="HiveBiome"/> and gives <see cref="HiveHoney"/>; it looks for cover
    /// over its top and lets its honey out beside it.</summary>
    private static void Hive(GameObject go)
    {
        Beehive hive = Piece(go).gameObject.AddComponent<Beehive>();
        hive.m_name = Token("piece_", go.name);
        hive.m_biome = HiveBiome;
        hive.m_honeyItem = Find(HiveHoney)?.GetComponent<ItemDrop>();
        hive.m_coverPoint = Child(go, "coverpoint").transform;
        hive.m_coverPoint.localPosition = new Vector3(0f, 1f, 0f);
        hive.m_spawnPoint = Child(go, "spawnpoint").transform;
        hive.m_spawnPoint.localPosition = new Vector3(0f, 0.5f, 0.8f);
    }

    /// <summary>A cooking station: slots, the two switches (food, fuel), fire and fuel objects, a spawn point and the point
    /// where it looks for a fire beneath.</summary>
    private static void Cooker(GameObject go)
    {
        Piece(go);
        CookingStation station = go.AddComponent<CookingStation>();
        station.m_name = Token("piece_", go.name);
        station.m_slots = new[] { Slot(go, "slot0"), Slot(go, "slot1"), Slot(go, "slot2") };
        // The switches to aim at: the food one over the top, the fuel one round the foot (the fire box).
        station.m_addFoodSwitch = Handle(go, "addfood", new Vector3(0f, 1.15f, 0f), new Vector3(0.8f, 0.3f, 0.8f));
        station.m_addFuelSwitch = Handle(go, "addfuel", new Vector3(0f, 0.15f, 0f), new Vector3(1.4f, 0.3f, 1.4f));
        // Fire and fuel show only while the station burns and holds fuel (CookingStation.UpdateVisual).
        station.m_haveFireObject = Child(go, "fire");
        station.m_haveFireObject.SetActive(false);
        station.m_haveFuelObject = Child(go, "fuel");
        station.m_haveFuelObject.SetActive(false);
        station.m_spawnPoint = Child(go, "spawnpoint").transform;
        station.m_fireCheckPoints = new[] { Child(go, "firecheck").transform };
    }

    /// <summary>A slot of a cooking station: where the food lies, with the steam and the sizzle of what cooks there.</summary>
    private static Transform Slot(GameObject go, string name)
    {
        GameObject slot = Child(go, name);
        slot.AddComponent<ParticleSystem>();
        slot.AddComponent<ParticleSystemRenderer>();
        slot.AddComponent<AudioSource>();
        return slot.transform;
    }

    /// <summary>A switch with a box to aim at (not solid: it keeps no rain off).</summary>
    private static Switch Handle(GameObject go, string name, Vector3 center, Vector3 size)
    {
        BoxCollider box = Body<BoxCollider>(go, name, "piece_nonsolid");
        box.center = center;
        box.size = size;
        return box.gameObject.AddComponent<Switch>();
    }

    private static GameObject Child(GameObject go, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(go.transform, false);
        return child;
    }

    /// <summary>A container; a size after the colon (`8x4`) sets its width and height (the showcase fills 32 stacks a chest).</summary>
    private static void Container(GameObject go, string size = null)
    {
        Container container = go.AddComponent<Container>();
        container.m_name = Token("piece_", go.name);
        if (size != null)
        {
            string[] wh = size.Split('x');
            container.m_width = int.Parse(wh[0]);
            container.m_height = int.Parse(wh[1]);
        }
    }

    /// <summary>A treasure chest of a location: a container whose default items (TreasureList) are rolled once, and a
    /// 1 m box on the spot.</summary>
    private static void TreasureChest(GameObject go)
    {
        Container(Net(go));
        Body<BoxCollider>(go, "collider", "piece").center = new Vector3(0f, 0.5f, 0f);
        DropTable table = new DropTable { m_dropMin = 1, m_dropMax = 2, m_oneOfEach = true };
        foreach ((string item, int min, int max, float weight) in TreasureList)
        {
            GameObject prefab = Find(item);
            if (prefab)
            {
                table.m_drops.Add(new DropTable.DropData { m_item = prefab, m_stackMin = min, m_stackMax = max, m_weight = weight });
            }
        }
        go.GetComponent<Container>().m_defaultItems = table;
    }

    /// <summary>A feast: an item that is also a piece, and its "_Material" item (made here too).</summary>
    private static void Feast(GameObject go, string arg)
    {
        ItemDrop.ItemData.SharedData shared = Item(go, ItemDrop.ItemData.ItemType.Consumable, 10, null);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = shared.m_name;
        piece.m_icon = shared.m_icons[0];
        go.AddComponent<Feast>().m_foodItem = go.GetComponent<ItemDrop>();
        var material = new GameObject(go.name + "_Material");
        material.transform.SetParent(Holder.transform, false);
        Item(material, ItemDrop.ItemData.ItemType.Material, 10, null);
        Model(material, "model", material.name);
        All.Add(material);
    }

    /// <summary>Links made after every prefab exists (see <see cref="Make"/>).</summary>
    private static readonly List<Action> s_links = new List<Action>();

    /// <summary>A creature: character, body, animated visual (an Animator on a child), AI, drops, and the body its death
    /// leaves when it has one (<see cref="RagdollList"/>).</summary>
    private static TCharacter Creature<TCharacter, TAI>(GameObject go, float trophyChance = TrophyChance)
        where TCharacter : Character where TAI : BaseAI
    {
        TCharacter character = Net(go).AddComponent<TCharacter>();
        Standing(go);
        character.m_name = Token("enemy_", go.name);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncAnimation>();
        Child(go, "visual").AddComponent<Animator>();
        go.AddComponent<TAI>();
        Drops(go.AddComponent<CharacterDrop>(), go.name, trophyChance, typeof(TAI) == typeof(AnimalAI));
        (string, string) body = Array.Find(RagdollList, r => r.Prefab == go.name);
        if (body.Item2 != null)
        {
            GameObject ragdoll = Part(body.Item2);
            ragdoll.AddComponent<Ragdoll>();
            character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } };
        }
        return character;
    }

    /// <summary>
    /// A creature's drops: its trophy ("Trophy" and its name without underscores) at the chance, one whatever its
    /// level; each part of it the item list has (CreatureParts, OtherPartsList), one or two a level; an animal without
    /// meat of its own gives the plain meat.
    /// </summary>
    private static void Drops(CharacterDrop drop, string name, float trophyChance, bool animal)
    {
        GameObject trophy = Find("Trophy" + name.Replace("_", string.Empty));
        if (trophy)
        {
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_chance = trophyChance, m_levelMultiplier = false });
        }
        foreach (string part in CreatureParts.Split(' '))
        {
            GameObject item = Find(name + part);
            if (item)
            {
                drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = item, m_amountMin = 1, m_amountMax = 3 });
            }
        }
        foreach (ItemDrop item in Items(Array.Find(OtherPartsList, p => p.Creature == name).Items ?? string.Empty))
        {
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = item.gameObject, m_amountMin = 1, m_amountMax = 3 });
        }
        GameObject meat = Find(PlainMeat);
        if (animal && !Find(name + "Meat") && meat)
        {
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 1, m_amountMax = 3 });
        }
    }

    /// <summary>Livestock is kept for its meat: without meat of its own in the item list it gives the plain meat, as an
    /// animal does.</summary>
    private static void Meat(Tameable livestock)
    {
        GameObject meat = Find(PlainMeat);
        if (meat && !Find(livestock.gameObject.name + "Meat"))
        {
            livestock.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 1, m_amountMax = 3 });
        }
    }

    /// <summary>A humanoid: equipment, and a head that turns (LookAt) on its visual.</summary>
    private static void Humanoid(GameObject go)
    {
        Creature<Humanoid, MonsterAI>(go).gameObject.AddComponent<VisEquipment>();
        go.GetComponentInChildren<Animator>(true).gameObject.AddComponent<LookAt>();
    }

    /// <summary>A trader: Trader with a body, and a visual with its Animator and LookAt (the trader greets and talks with
    /// both).</summary>
    private static void Trader(GameObject go, string arg)
    {
        Net(go).AddComponent<Trader>().m_name = Token("npc_", go.name);
        Standing(go);
        GameObject visual = Child(go, "visual");
        visual.AddComponent<Animator>();
        visual.AddComponent<LookAt>();
    }

    /// <summary>
    /// A creature that is tamed by feeding and breeds: a humanoid of the faction with an attack, MonsterAI that eats the
    /// foods, Tameable (fed duration, taming time), Procreation with its offspring (after the colon in the list).
    /// </summary>
    private static Tameable Livestock(GameObject go, string offspring, Character.Faction faction, string food, float fedSeconds,
        float tamingSeconds)
    {
        Humanoid humanoid = Creature<Humanoid, MonsterAI>(go);
        humanoid.m_faction = faction;
        humanoid.m_defaultItems = new[] { AttackItem(go.name) };
        go.GetComponent<MonsterAI>().m_consumeItems = Items(food);
        Tameable tameable = go.AddComponent<Tameable>();
        tameable.m_fedDuration = fedSeconds;
        tameable.m_tamingTime = tamingSeconds;
        Procreation procreation = go.AddComponent<Procreation>();
        s_links.Add(() => procreation.m_offspring = Find(offspring));
        return tameable;
    }

    /// <summary>Poultry: livestock of the animals' faction that is tame from the start and flees while not alerted.</summary>
    private static void Poultry(GameObject go, string offspring)
    {
        Livestock(go, offspring, Character.Faction.AnimalsVeg, PoultryFood, 300f, 600f).m_startsTamed = true;
        go.GetComponent<MonsterAI>().m_fleeIfNotAlerted = true;
    }

    /// <summary>A mount: a creature tamed by feeding (it eats the mounts' food) that carries a saddle once tame, a
    /// child above its back with a box to aim at on the "character" layer.</summary>
    private static void Mount(GameObject go)
    {
        Creature<Character, MonsterAI>(go);
        go.GetComponent<MonsterAI>().m_consumeItems = Items(MountFood);
        Tameable tameable = go.AddComponent<Tameable>();
        tameable.m_fedDuration = 600f;
        tameable.m_tamingTime = 1200f;
        BoxCollider saddle = Body<BoxCollider>(go, "saddle", "character");
        saddle.center = new Vector3(0f, 1.6f, 0f);
        saddle.size = new Vector3(1.2f, 0.4f, 1.2f);
        tameable.m_saddle = saddle.gameObject.AddComponent<Sadle>();
        saddle.gameObject.SetActive(false);
    }

    /// <summary>A young creature: it grows into its grown prefab (after the colon in the list).</summary>
    private static void Young(GameObject go, string grown)
    {
        Creature<Character, MonsterAI>(go);
        Growup growup = go.AddComponent<Growup>();
        s_links.Add(() => growup.m_grownPrefab = Find(grown));
    }

    /// <summary>A creature's own attack: a weapon item kept with the prefabs, not registered (no one picks it up); it
    /// does not wear.</summary>
    private static GameObject AttackItem(string creature)
    {
        var go = new GameObject(creature.ToLowerInvariant() + "_attack");
        go.transform.SetParent(Holder.transform, false);
        Item(go, ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, null).m_useDurability = false;
        return go;
    }

    /// <summary>A venomous creature: a humanoid that strikes with its own attack, a swing whose damage is poison.</summary>
    private static void Venomous(GameObject go)
    {
        GameObject attack = AttackItem(go.name);
        ItemDrop.ItemData.SharedData shared = attack.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_damages.m_poison = DamagePerTier;
        shared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "attack" };
        Creature<Humanoid, MonsterAI>(go).m_defaultItems = new[] { attack };
    }

    /// <summary>The item prefabs of the names (blank-separated; names not made are left out).</summary>
    private static List<ItemDrop> Items(string names)
    {
        var items = new List<ItemDrop>();
        foreach (string name in names.Split(' '))
        {
            ItemDrop item = Find(name)?.GetComponent<ItemDrop>();
            if (item)
            {
                items.Add(item);
            }
        }
        return items;
    }

    /// <summary>A recipe for the item: the material at the station, and an idol for each upgrade; the item reaches the
    /// equipment quality, and the idol carries its chance.</summary>
    private static Recipe Recipe(string item, string station, string material, int amount, int perLevel, string idol)
    {
        ItemDrop made = Find(item).GetComponent<ItemDrop>();
        made.m_itemData.m_shared.m_maxQuality = EquipmentQuality;
        ItemDrop idolItem = Find(idol).GetComponent<ItemDrop>();
        idolItem.m_itemData.m_shared.m_upgradeChance = IdolChance;
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = made;
        recipe.m_craftingStation = Find(station).GetComponent<CraftingStation>();
        recipe.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = Find(material).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = perLevel },
            new Piece.Requirement { m_resItem = idolItem, m_amount = 1, m_amountPerLevel = 0, m_upgraderResource = true },
        };
        return recipe;
    }

    /// <summary>A location: its prefab (a Location with copies of the marker prefabs inside, 4 m apart, a dungeon far above)
    /// and its entry.</summary>
    private static ZoneSystem.ZoneLocation Location(string name, Heightmap.Biome biome, string markers)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder.transform, false);
        go.AddComponent<Location>();
        int i = 0;
        foreach (string marker in markers.Split(' '))
        {
            GameObject prefab = Find(marker);
            if (prefab)
            {
                GameObject inside = UnityEngine.Object.Instantiate(prefab, go.transform);
                inside.name = marker;
                inside.transform.localPosition = inside.GetComponent<DungeonGenerator>()
                    ? Vector3.up * InteriorHeight : new Vector3(4f * i++, 0f, 4f);
            }
        }
        return new ZoneSystem.ZoneLocation
        {
            m_prefabName = name,
            m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(go),
            m_biome = biome,
        };
    }

    private static void Player(GameObject go, string arg)
    {
        Player player = Net(go).AddComponent<Player>();
        player.m_name = "Player";
        // What the player aims at: the layers where things to use stand, and the ground that hides what lies under it.
        player.m_interactMask = LayerMask.GetMask("Default", "item", "piece", "piece_nonsolid", "static_solid", "Default_small",
            "terrain", "vehicle", "character");
        Standing(go);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<VisEquipment>();
        go.AddComponent<Skills>();
        // Its animated body (an Animator on a child, with the receiver of its animation events) and its eyes, where it
        // looks from.
        GameObject visual = Child(go, "visual");
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        player.m_eye = Child(go, "EyePos").transform;
        player.m_eye.localPosition = Vector3.up * EyeHeight;
    }

    /// <summary>The raven: its bird, hidden while it is away, a small box to aim at (not solid).</summary>
    private static void Raven(GameObject go)
    {
        BoxCollider bird = Body<BoxCollider>(go, "visual", "piece_nonsolid");
        bird.size = Vector3.one * 0.5f;
        bird.center = new Vector3(0f, 0.25f, 0f);
        bird.gameObject.SetActive(false);
        go.AddComponent<Raven>().m_visual = bird.gameObject;
    }

    /// <summary>Odin: when he leaves, a puff of smoke (an effect of the list) is left where he stood.</summary>
    private static void Odin(GameObject go)
    {
        Odin odin = Net(go).AddComponent<Odin>();
        odin.m_despawn.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Find("fx_odin_despawn") } };
    }

    /// <summary>An effect: it removes itself a while after it appears.</summary>
    private static void Effect(GameObject go)
    {
        TimedDestruction timed = go.AddComponent<TimedDestruction>();
        timed.m_timeout = EffectSeconds;
        timed.m_triggerOnAwake = true;
    }

    /// <summary>A food: what it fills and how long it lasts.</summary>
    private static void Food(ItemDrop.ItemData.SharedData shared)
    {
        shared.m_food = FoodHealth;
        shared.m_foodStamina = FoodStamina;
        shared.m_foodRegen = FoodRegen;
        shared.m_foodBurnTime = FoodSeconds;
    }

    /// <summary>A pickable that gives its item (after the colon in the list), with a small body to aim at (on the
    /// "item" layer).</summary>
    private static Pickable Pickable(GameObject go, string item)
    {
        CapsuleCollider body = Body<CapsuleCollider>(go, null, "item");
        body.radius = 0.2f;
        body.height = 0.5f;
        body.center = new Vector3(0f, 0.25f, 0f);
        Pickable pickable = Net(go).AddComponent<Pickable>();
        pickable.m_overrideName = Token("pickable_", go.name);
        s_links.Add(() => pickable.m_itemPrefab = Find(item));
        return pickable;
    }

    private static void Sapling(GameObject go, string arg)
    {
        Piece(go).m_usage = global::Piece.UsageTagFlags.None; // planted with the cultivator, not a building
        go.AddComponent<Plant>().m_name = Token("piece_", go.name);
    }

    /// <summary>What wood takes (trees, their logs and stumps, small trees): only an axe's chop bites, the rest glances off.</summary>
    private static HitData.DamageModifiers ChopOnly => new HitData.DamageModifiers
    {
        m_blunt = HitData.DamageModifier.Immune, m_slash = HitData.DamageModifier.Immune,
        m_pierce = HitData.DamageModifier.Immune, m_pickaxe = HitData.DamageModifier.Immune,
        m_fire = HitData.DamageModifier.Immune, m_frost = HitData.DamageModifier.Immune,
        m_lightning = HitData.DamageModifier.Immune, m_poison = HitData.DamageModifier.Immune,
        m_spirit = HitData.DamageModifier.Immune,
    };

    /// <summary>A small tree or bush: Destructible with a drop table (its wood).</summary>
    private static GameObject Destructible(GameObject go)
    {
        Destructible destructible = Net(go).AddComponent<Destructible>();
        destructible.m_destructibleType = DestructibleType.Tree;
        destructible.m_damages = ChopOnly;
        go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = WoodTable(go.name, 1, 2, true);
        Trunk(go, 0.15f, 3f);
        return go;
    }

    /// <summary>A tree's woods (WoodList, else Wood), each once with a stack between min and max; the main one only
    /// when asked.</summary>
    private static DropTable WoodTable(string tree, int min, int max, bool mainOnly = false)
    {
        (string, string) named = Array.Find(WoodList, w => Array.IndexOf(w.Trees.Split(' '), tree) >= 0);
        string[] woods = (named.Item2 ?? "Wood").Split(' ');
        return EachOnce(min, max, Array.ConvertAll(mainOnly ? new[] { woods[0] } : woods, Find));
    }

    /// <summary>The layer rocks lie on (MineRock5.m_rayMask looks at it).</summary>
    private static int RockLayer => LayerMask.NameToLayer("static_solid");

    /// <summary>A rock entry's ore and needed tool tier (`CopperOre,1`); no entry: stone only, any tier.</summary>
    private static (GameObject Ore, int Tier) RockArg(string arg)
    {
        if (arg == null)
        {
            return (null, 0);
        }
        string[] parts = arg.Split(',');
        return (Find(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 0);
    }

    /// <summary>A drop table of one stack of each item, in the given stack range.</summary>
    private static DropTable EachOnce(int stackMin, int stackMax, params GameObject[] items)
    {
        var table = new DropTable { m_oneOfEach = true };
        foreach (GameObject item in items)
        {
            if (item)
            {
                table.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = stackMin, m_stackMax = stackMax, m_weight = 1f });
            }
        }
        table.m_dropMin = table.m_dropMax = table.m_drops.Count;
        return table;
    }

    /// <summary>A part of a rock: a child on the rock layer with a box collider of the given size.</summary>
    private static Collider RockPart(GameObject rock, string name, Vector3 at, float size)
    {
        GameObject part = Child(rock, name);
        part.layer = RockLayer;
        part.transform.localPosition = at;
        BoxCollider box = part.AddComponent<BoxCollider>();
        box.size = Vector3.one * size;
        return box;
    }

    /// <summary>A networked creature's back to mine (MineRock): a row of hit areas along it, each dropping its ore (chitin).</summary>
    private static void MineRock(GameObject go, string arg)
    {
        (GameObject ore, int tier) = RockArg(arg);
        MineRock rock = go.AddComponent<MineRock>();
        rock.m_name = Token("piece_", go.name);
        rock.m_health = 50f;
        rock.m_minToolTier = tier;
        rock.m_dropItems = EachOnce(1, 2, ore);
        GameObject areas = Child(go, "areas");
        rock.m_areaRoot = areas;
        for (int i = 0; i < 5; i++)
        {
            RockPart(areas, "area" + i, new Vector3(0f, 1f, (i - 2) * 1.5f), 1.5f);
        }
    }

    /// <summary>A networked vein or broken boulder (MineRock5): a 3×3×3 block of one-metre parts, each giving one to three of
    /// its ore and of stone.</summary>
    private static MineRock5 Vein(GameObject go, string arg)
    {
        (GameObject ore, int tier) = RockArg(arg);
        MineRock5 rock = go.AddComponent<MineRock5>();
        rock.m_name = Token("piece_", go.name);
        rock.m_health = 30f;
        rock.m_minToolTier = tier;
        rock.m_dropItems = EachOnce(1, 3, ore, Find("Stone"));
        for (int x = 0; x < 3; x++)
        {
            for (int y = 0; y < 3; y++)
            {
                for (int z = 0; z < 3; z++)
                {
                    RockPart(go, $"piece{x}{y}{z}", new Vector3(x - 1f, y + 0.5f, z - 1f), 1f);
                }
            }
        }
        return rock;
    }

    /// <summary>
    /// A boulder (Destructible): only pickaxe damage bites. With an ore it breaks into its ore; without, into a broken
    /// rock of its own (`name_frac`) to mine for stone.
    /// </summary>
    private static void Boulder(GameObject go, string arg)
    {
        (GameObject ore, int tier) = RockArg(arg);
        Destructible destructible = Net(go).AddComponent<Destructible>();
        destructible.m_health = 50f;
        destructible.m_minToolTier = tier;
        destructible.m_damages = new HitData.DamageModifiers
        {
            m_blunt = HitData.DamageModifier.Immune, m_slash = HitData.DamageModifier.Immune,
            m_pierce = HitData.DamageModifier.Immune, m_chop = HitData.DamageModifier.Immune,
            m_fire = HitData.DamageModifier.Immune, m_frost = HitData.DamageModifier.Immune,
            m_lightning = HitData.DamageModifier.Immune, m_poison = HitData.DamageModifier.Immune,
            m_spirit = HitData.DamageModifier.Immune,
        };
        RockPart(go, "collider", new Vector3(0f, 1f, 0f), 2f);
        if (ore)
        {
            go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = EachOnce(3, 4, ore);
        }
        else
        {
            destructible.m_spawnWhenDestroyed = Vein(Part(go.name + "_frac"), null).gameObject;
        }
    }

    /// <summary>A made part of another prefab (log, stub), kept and registered like the listed ones.</summary>
    private static GameObject Part(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder.transform, false);
        Model(go, "model", name);
        All.Add(go);
        return Net(go);
    }

    /// <summary>
    /// A tree: TreeBase with its log, which breaks into two half logs at its ends (each half gives three of each wood),
    /// and its stub (which gives a little of the main wood), and a crown.
    /// </summary>
    private static void Tree(GameObject go, string arg)
    {
        TreeBase tree = Net(go).AddComponent<TreeBase>();
        tree.m_damageModifiers = ChopOnly;
        TreeLog half = Part((arg ?? go.name) + "_log_half").AddComponent<TreeLog>();
        half.m_damages = ChopOnly;
        half.m_dropWhenDestroyed = WoodTable(go.name, 3, 3);
        TreeLog log = Part((arg ?? go.name) + "_log").AddComponent<TreeLog>();
        log.m_damages = ChopOnly;
        log.m_subLogPrefab = half.gameObject;
        Transform front = Child(log.gameObject, "half_front").transform, back = Child(log.gameObject, "half_back").transform;
        front.localPosition = Vector3.forward * log.m_spawnDistance * 0.5f;
        back.localPosition = Vector3.back * log.m_spawnDistance * 0.5f;
        log.m_subLogPoints = new[] { front, back };
        tree.m_logPrefab = log.gameObject;
        tree.m_stubPrefab = Part(go.name + "_stub");
        Destructible stub = tree.m_stubPrefab.AddComponent<Destructible>();
        stub.m_destructibleType = DestructibleType.Tree;
        stub.m_damages = ChopOnly;
        tree.m_stubPrefab.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = WoodTable(go.name, 1, 2, true);
        Trunk(go, 0.4f, 10f);
        Trunk(tree.m_stubPrefab, 0.4f, 0.5f);
        Lying(log.gameObject, 0.4f, log.m_spawnDistance * 2f);
        Lying(half.gameObject, 0.4f, log.m_spawnDistance);
        Crown(go);
    }

    /// <summary>The body of a log: a capsule lying along its length (forward) on the ground, on the "Default" layer.</summary>
    private static void Lying(GameObject go, float radius, float length)
    {
        CapsuleCollider body = Body<CapsuleCollider>(go, "log", "Default");
        body.radius = radius;
        body.height = length;
        body.direction = 2;
        body.center = new Vector3(0f, radius, 0f);
    }

    /// <summary>A crown: a leaf part in the first detail level.</summary>
    private static void Crown(GameObject go)
    {
        MeshRenderer renderer = Model(go, "crown", "leaf");
        LODGroup lod = go.AddComponent<LODGroup>();
        lod.SetLODs(new[] { new LOD(0.5f, new Renderer[] { renderer }) });
    }
}
